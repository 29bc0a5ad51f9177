/*
 * Runs three serial-port jobs for the chip named by MCUName: flash read-back, the full
 * erase-to-encrypt sequence, and page checksums. Each starts on a new thread when the main form
 * raises OnUpload, OnConnect or OnCheckSum for this name. Every job sends ConnectL031CMD first,
 * then branches on MainForm.MainForm1.rxtxS: false uses the plain commands and true the methods
 * ending in S, in the same order. A result other than MainForm.SUCCESS ends the job without
 * ConnectFinish. The job's state, including progress, port and checkbox choices, lives on the
 * shared form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32L031
    {
        public static string MCUName = "HC32L031";
        /// <summary>
        /// Ten baud-rate choices as decimal strings, from 2000000 down to 9600.
        /// </summary>
        public static string[] FrequecyList = new string[] { "2000000", "1000000", "260000", "128000", "115200", "76800", "57600", "38400", "19200", "9600" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 512-byte pages × 128 pages = 65536 bytes of flash.
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64";
        /// <summary>
        /// The starting link rate is 1000000, which is also an entry in FrequecyList.
        /// </summary>
        public static int BootloaderBaudrate = 1000000;
        public static string RamCodeBinFile = "m_flash.hc050";
        public static uint WritePacketSize = 160;
        /// <summary>
        /// Wiring prompt: MCU TXD on PA14 goes to the module's RXD, MCU RXD on PA13 goes to the
        /// module's TXD, and RSTB goes to RTS/DTR, the lines pulsed at the end of ConnectThread.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                       "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                       "MCU.GND           <--->    串口模块.GND\r\n" +
                                       "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
                                       "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
                                       "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n";

        /// <summary>
        /// Hooks three events on the shared form instance, which must already exist; every
        /// constructed object adds its own set of handlers.
        /// </summary>
        public ClassHC32L031()
        {
            MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(OnConnect);
            MainForm.MainForm1.OnCheckSum += new System.EventHandler<MCUEventArgs>(OnCheckSum);
        }

        /// <summary>
        /// 激活读取Flash流程
        /// </summary>
        /// <param name="source"></param>
        /// <param name="MCUArgs"></param>
        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            // Other chip classes receive the same event; a name mismatch makes this handler do
            // nothing.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread = new Thread(new ThreadStart(UploadThread));
                thread.Start();
            }
        }

        /// <summary>
        /// 激活烧录校验流程
        /// </summary>
        /// <param name="source"></param>
        /// <param name="MCUArgs"></param>
        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread = new Thread(new ThreadStart(ConnectThread));
                thread.Start();
            }
        }

        /// <summary>
        /// Uses the same name filter as the other handlers and starts the checksum job on a thread
        /// of its own.
        /// </summary>
        public void OnCheckSum(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread = new Thread(new ThreadStart(CheckSumThread));
                thread.Start();
            }
        }

        private void CheckSumThread()
        {
            // The connect command comes before the rxtxS branch, so both command sets share this
            // first step.
            if (MainForm.MainForm1.ConnectL031CMD() != MainForm.SUCCESS)
                return;
            if (MainForm.MainForm1.rxtxS == false)
            {
                // Queue must succeed before any checksum is read.
                if (MainForm.MainForm1.Queue(5) != MainForm.SUCCESS)
                    return;
                // A list holding only one empty string means no pages were given, so the
                // whole-chip checksum runs instead of per-page calls.
                if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                {
                    MainForm.MainForm1.CheckSumAllL048();
                }
                else
                {
                    // Each entry is either one page number or a range "a-b"; entries that are
                    // empty, unparsable or out of range are skipped without any message.
                    foreach (string tmp in MainForm.MainForm1.checkSumPages)
                    {

                        uint startPage = 0, endPage = 0;
                        if (tmp == "")
                        { continue; }
                        if (tmp.Contains("-"))
                        {
                            try
                            {
                                // Only the first two parts of the split are read, so "1-2-3" acts
                                // as "1-2". A non-numeric part makes Convert.ToUInt32 throw, and
                                // the empty catch drops the entry: "5-" splits into "5" and "" and
                                // is skipped.
                                uint _start = Convert.ToUInt32(tmp.Split('-')[0]);
                                uint _end = Convert.ToUInt32(tmp.Split('-')[1]);
                                // The ends may come in either order: "10-3" gives startPage 3 and
                                // endPage 10.
                                startPage = (_start < _end) ? _start : _end;
                                endPage = (_start < _end) ? _end : _start;
                                // Pages count from 0, so the last page must be below PageCount.
                                // With a PageCount of 128, endPage 127 passes (128 > 128 is false)
                                // and endPage 128 is skipped.
                                if (endPage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                {
                                    continue;
                                }
                                MainForm.MainForm1.CheckSumL048(startPage, endPage);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // A bad single value such as "abc" or "1.5" fails TryParse and is
                            // skipped without raising an exception.
                            if (!UInt32.TryParse(tmp, out startPage))
                            {
                                continue;
                            }
                            // Applies the same bound as for ranges: page 127 passes with a
                            // PageCount of 128, and page 128 is skipped.
                            if (startPage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            {
                                continue;
                            }
                            MainForm.MainForm1.CheckSumL048(startPage);
                        }
                    }
                }
                // Runs once after the loop; the checksum calls' own results are never checked.
                MainForm.MainForm1.ConnectFinish();
            }
            else
            {
                // Mirrors the branch above using the S-suffixed methods, so any change to the
                // parsing rules has to be made in both branches.
                if (MainForm.MainForm1.QueueS(5) != MainForm.SUCCESS)
                    return;
                if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                {
                    MainForm.MainForm1.CheckSumAllL048S();
                }
                else
                {
                    foreach (string tmp in MainForm.MainForm1.checkSumPages)
                    {

                        uint startPage = 0, endPage = 0;
                        if (tmp == "")
                        { continue; }
                        if (tmp.Contains("-"))
                        {
                            try
                            {
                                uint _start = Convert.ToUInt32(tmp.Split('-')[0]);
                                uint _end = Convert.ToUInt32(tmp.Split('-')[1]);
                                startPage = (_start < _end) ? _start : _end;
                                endPage = (_start < _end) ? _end : _start;
                                if (endPage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                {
                                    continue;
                                }
                                MainForm.MainForm1.CheckSumL048S(startPage, endPage);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            if (!UInt32.TryParse(tmp, out startPage))
                            {
                                continue;
                            }
                            if (startPage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            {
                                continue;
                            }
                            MainForm.MainForm1.CheckSumL048S(startPage);
                        }
                    }
                }
                MainForm.MainForm1.ConnectFinish();
            }
        }
        /// <summary>
        /// 读取Flash线程
        /// </summary>
        private void UploadThread()
        {
            // Clears the flag and the progress value left over from an earlier run.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectL031CMD() != MainForm.SUCCESS)
                return;
            //ISPL031
            if (MainForm.MainForm1.rxtxS == false)
            {
                // Queue has to succeed before WriteRam. WriteRam, JumpCMD and PPSL050 must then
                // succeed in that order.
                if (MainForm.MainForm1.Queue(5) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.WriteRam() != MainForm.SUCCESS)
                    return;
                // The jump target is the four bytes BitConverter.GetBytes returns for 0x20000004,
                // in host byte order, which means least significant first on a little-endian
                // machine.
                MainForm.MainForm1.ProgressBarvalue++;

                //设置对应的写Flash地址
                byte[] address = BitConverter.GetBytes(0x20000004);

                //跳转地址命令
                if (MainForm.MainForm1.JumpCMD(address) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.PPSL050() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                // The host port changes to the user's BaudRate only after PPSL050 succeeds, so the
                // ReadData below already uses the new rate.
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                byte[] addr = new byte[4] { 0x40, 0x07, 0x10, 0x00 };
                // Reads 0x10 at the address bytes 40 07 10 00. Only the status is checked here,
                // and it must be SUCCESS before the flash read starts.
                if (MainForm.MainForm1.ReadData(addr, 0x10) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //读取Flash
                if (MainForm.MainForm1.UploadReadProcess() != MainForm.SUCCESS)
                    return;

                MainForm.MainForm1.ConnectFinish();
            }
            //ISPL031S
            else
            {
                // Follows the same sequence as the rxtxS false branch, with JumpCMDS, PPSL050S,
                // ReadDataS and UploadReadProcessS.
                if (MainForm.MainForm1.QueueS(5) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.WriteRamS() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                //设置对应的写Flash地址
                byte[] address = BitConverter.GetBytes(0x20000004);

                //跳转地址命令
                if (MainForm.MainForm1.JumpCMDS(address) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.PPSL050S() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                byte[] addr = new byte[4] { 0x40, 0x07, 0x10, 0x00 };
                if (MainForm.MainForm1.ReadDataS(addr, 0x10) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //读取Flash
                if (MainForm.MainForm1.UploadReadProcessS() != MainForm.SUCCESS)
                    return;

                MainForm.MainForm1.ConnectFinish();
            }
        }

        /// <summary>
        /// 烧录校验程线程
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            // The start time covers the whole job, including the encrypt-only shortcut below.
            DateTime Time_Start = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //显示版本号
            if (MainForm.MainForm1.ConnectL031CMD() != MainForm.SUCCESS)
                return;

            //芯片模式为ISPL031
            if (MainForm.MainForm1.rxtxS == false)
            {
                // Progress reaches only 1 here, because the read-protection check that follows
                // does not step it.
                if (MainForm.MainForm1.Queue(5) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                //判断是否读保护
                if (MainForm.MainForm1.ReadOutProtectionL048() != MainForm.SUCCESS)
                    return;

                //只加密操作
                if (MainForm.MainForm1.CheckBox_Erase.Checked == false && MainForm.MainForm1.CheckBox_BlankCheck.Checked == false
                    && MainForm.MainForm1.CheckBox_Program.Checked == false)
                {
                    // Taken only when Erase, BlankCheck and Program are all unchecked. Encryption
                    // then runs with false, without any RAM or baud-rate setup, and the job logs
                    // its time and ends without the reset pulse the full path gives.
                    if (MainForm.MainForm1.EncryptProcessL050(false) != MainForm.SUCCESS)
                        return;
                    MainForm.MainForm1.ProgressBarvalue = 100;

                    //计算时间
                    TimeSpan EncryptTimeOut = DateTime.Now - Time_Start;
                    double EncryptTime = EncryptTimeOut.TotalMilliseconds / 1000.0;
                    string EncryptTime_Str = EncryptTime.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                    int encryptIndex = EncryptTime_Str.IndexOf(".");
                    // Example: 3.2 s formats as "3.200000"; IndexOf gives 1, and Substring(0, 4)
                    // logs "3.20".
                    MainForm.MainForm1.LogInfo("连接时间" + EncryptTime_Str.Substring(0, encryptIndex + 3) + "秒。");

                    MainForm.MainForm1.ConnectFinish();
                    return;
                }

                // The full path repeats the upload's setup (WriteRam, the jump to 0x20000004,
                // PPSL050, the port rate change, then ReadData) before it erases.
                if (MainForm.MainForm1.WriteRam() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                //设置对应的写Flash地址
                byte[] address = BitConverter.GetBytes(0x20000004);

                //跳转地址命令
                if (MainForm.MainForm1.JumpCMD(address) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.PPSL050() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                byte[] addr = new byte[4] { 0x40, 0x07, 0x10, 0x00 };
                if (MainForm.MainForm1.ReadData(addr, 0x10) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //擦除操作
                if (MainForm.MainForm1.EraseProcessL022() != MainForm.SUCCESS)
                    return;
                // Progress uses fixed marks from here on, 20, 23, 25, 70, 75 and 90, so a step
                // that fails leaves the bar at the last mark it reached.
                MainForm.MainForm1.ProgressBarvalue = 20;

                if (MainForm.MainForm1.BlankCheckProcessL022() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 23;

                // AutoNumWriteL022 runs before WriteProcess, and AutoNumVerifyL022 runs before
                // VerifyProcess; both pairs use the "L022" tag.
                if (MainForm.MainForm1.AutoNumWriteL022() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 25;

                if (MainForm.MainForm1.WriteProcess("L022") != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 70;


                if (MainForm.MainForm1.AutoNumVerifyL022() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 75;

                if (MainForm.MainForm1.VerifyProcess("L022") != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 90;

                //加密操作
                if (MainForm.MainForm1.EncryptProcessL050(true) != MainForm.SUCCESS)
                    return;
            }
            //芯片模式为ISPL031S
            else
            {
                // Mirrors the branch above with the S-suffixed methods, including its own
                // encrypt-only shortcut.
                if (MainForm.MainForm1.QueueS(5) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                //判断是否读保护
                if (MainForm.MainForm1.ReadOutProtectionL048S() != MainForm.SUCCESS)
                    return;

                //只加密操作
                if (MainForm.MainForm1.CheckBox_Erase.Checked == false && MainForm.MainForm1.CheckBox_BlankCheck.Checked == false
                    && MainForm.MainForm1.CheckBox_Program.Checked == false)
                {
                    // Encrypt-only shortcut for this command set: it passes false and returns
                    // before the reset pulse.
                    if (MainForm.MainForm1.EncryptProcessL050S(false) != MainForm.SUCCESS)
                        return;
                    MainForm.MainForm1.ProgressBarvalue = 100;

                    //计算时间
                    TimeSpan EncryptTimeOut = DateTime.Now - Time_Start;
                    double EncryptTime = EncryptTimeOut.TotalMilliseconds / 1000.0;
                    string EncryptTime_Str = EncryptTime.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                    int encryptIndex = EncryptTime_Str.IndexOf(".");
                    MainForm.MainForm1.LogInfo("连接时间" + EncryptTime_Str.Substring(0, encryptIndex + 3) + "秒。");

                    MainForm.MainForm1.ConnectFinish();
                    return;
                }

                if (MainForm.MainForm1.WriteRamS() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                //设置对应的写Flash地址
                byte[] address = BitConverter.GetBytes(0x20000004);

                //跳转地址命令
                if (MainForm.MainForm1.JumpCMDS(address) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.PPSL050S() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                byte[] addr = new byte[4] { 0x40, 0x07, 0x10, 0x00 };
                if (MainForm.MainForm1.ReadDataS(addr, 0x10) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //擦除操作
                if (MainForm.MainForm1.EraseProcessL022S() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 20;

                if (MainForm.MainForm1.BlankCheckProcessL022S() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 23;

                if (MainForm.MainForm1.AutoNumWriteL022S() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 25;

                if (MainForm.MainForm1.WriteProcessS("L022") != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 70;

                if (MainForm.MainForm1.AutoNumVerifyL022S() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 75;

                if (MainForm.MainForm1.VerifyProcessS("L022") != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 90;

                //加密操作
                if (MainForm.MainForm1.EncryptProcessL050S(true) != MainForm.SUCCESS)
                    return;
            }
            // Raises both RTS and DTR, waits Delay(10) and drops them again. The wiring prompt
            // ties these lines to RSTB, so this pulse reaches the target's reset only after
            // encryption has succeeded in either branch.
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = true;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = true;
            MainForm.MainForm1.Delay(10);
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = false;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = false;
            // Progress is set to 100 only after the pulse, which sits outside both branches.
            MainForm.MainForm1.ProgressBarvalue = 100;
            //计算时间
            TimeSpan Elapsed = DateTime.Now - Time_Start;
            double Time = Elapsed.TotalMilliseconds / 1000.0;
            string Time_Str = Time.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = Time_Str.IndexOf(".");
            // The time is logged with two decimals cut rather than rounded, in the same way as the
            // shortcut path.
            MainForm.MainForm1.LogInfo("连接时间" + Time_Str.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();

        }
    }
}
