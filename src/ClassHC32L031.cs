/*
 * Subscribes one instance to the main form's upload, connect and checksum events and, when the
 * selected chip's name equals MCUName, runs the matching job on a new thread. Every job starts
 * with ConnectL031CMD and then branches on MainForm1.rxtxS into two parallel call chains that
 * differ only in using the S-suffixed MainForm methods. Each step must return FUNCTION_OK to
 * continue; any other result ends the thread at once without ConnectFinish, so every step can rely
 * on the previous one having succeeded. All shared state (progress, Encrypted flag, serial port,
 * checkboxes, page list) lives on MainForm.MainForm1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
 
namespace GARLATIX
{
    /// <summary>
    /// Static fields hold this chip's parameters, mostly as strings: baud choices, flash start,
    /// page size and count, bootloader baud rate, RAM code file name, write packet size and the
    /// wiring help text.
    /// </summary>
    class ClassHC32L031
    {
        /// <summary>
        /// Status value every MainForm step is compared against; any other value aborts the running
        /// job.
        /// </summary>
        private const int FUNCTION_OK = 0;

        // 芯片显示名称
        public static string MCUName = "HC32L031";
 
        // 芯片工作频率设置
        public static string[] FrequecyList = new string[] {
            "2000000", 
            "1000000", 
            "260000", 
            "128000", 
            "115200", 
            "76800", 
            "57600", 
            "38400", 
            "19200", 
            "9600" };
 
        // 芯片Flash起始地址
        public static string StartAddress = "00000000";
 
        // Flash页大小 (Byte)
        public static string PageSize = "512";
        // Flash页数 (取整PageSize)
        public static string PageCount = "128";
        // Flash大小 (KByte)
        public static string FlashSize = "64";
 
        // Bootloader支持最大波特率
        public static int BootloaderBaudrate = 1000000;
 
        // RamCode数据包文件
        public static string RamCodeBinFile = "m_flash.hc050";
        // Write数据包长度(Byte)
        public static UInt32 WritePacketSize = 160;
 
        // Isp引脚连接介绍
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
            "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n" +
            "";
 
        /// <summary>
        /// Needs MainForm.MainForm1 to exist already; building a second instance subscribes again,
        /// so each event would then start two threads.
        /// </summary>
        public ClassHC32L031()
        {
            //订阅事件
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
            MainForm.MainForm1.OnCheckSum += OnCheckSum;
        }
 
        /// <summary>
        /// Every subscribed chip class receives this event, and the name comparison lets only the
        /// class whose MCUName matches the target act. The job runs on its own thread so the code
        /// raising the event isn't blocked for its length.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread UploadThread = new Thread(new ThreadStart(this.UploadThread));
                UploadThread.Start();
            }
        }

        /// <summary>
        /// Same name filter and thread start as OnUpload, for the programming job.
        /// </summary>
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnectThread = new Thread(new ThreadStart(this.ConnectThread));
                ConnectThread.Start();
            }
        }
        /// <summary>
        /// Same name filter and thread start, for the page checksum job.
        /// </summary>
        public void OnCheckSum(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread CheckSumThread = new Thread(new ThreadStart(this.CheckSumThread));
                CheckSumThread.Start();
            }
        }
        /// <summary>
        /// Checksums either the whole flash or each entry of checkSumPages, where an entry is a
        /// single page number or a range written as two numbers joined by a dash.
        /// </summary>
        private void CheckSumThread()
        {
            // Common handshake; when it fails, the job returns before rxtxS is even read.
            if (MainForm.MainForm1.ConnectL031CMD() != FUNCTION_OK) return;
            // rxtxS picks which family of MainForm link methods serves the rest of the job.
            if (!MainForm.MainForm1.rxtxS)
            {
                if (MainForm.MainForm1.Queue(5) != FUNCTION_OK) return;
                // A list holding just one empty string means no pages were entered, so the whole
                // flash is checksummed instead.
                if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                    MainForm.MainForm1.CheckSumAllL048();
                else //多次单个page校验
                {
                    foreach (string S in MainForm.MainForm1.checkSumPages)
                    {
                        UInt32 startpage = 0, endpage = 0;
                        // Empty entries are skipped rather than treated as page 0.
                        if (S == "")
                            continue;
                        if (S.Contains("-"))
                        {
                            // A side that isn't a plain unsigned number, such as an empty side in
                            // "3-", makes Convert throw, and the catch drops just this entry.
                            try
                            {
                                UInt32 A = Convert.ToUInt32(S.Split('-')[0]);
                                UInt32 B = Convert.ToUInt32(S.Split('-')[1]);
                                // The two numbers may come in either order: "9-3" gives A=9, B=3,
                                // so startpage=3 and endpage=9.
                                startpage = A < B ? A : B;
                                endpage = A < B ? B : A;
                                // Pages count from zero: with a PageCount of 128, an endpage of
                                // 127 passes (128 > 128 is false) and 128 is skipped.
                                if (endpage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                    continue;
                                MainForm.MainForm1.CheckSumL048(startpage, endpage);
                            }
                            catch { }
                        }
                        else
                        {
                            if (!UInt32.TryParse(S, out startpage)) continue;
                            // The same zero-based bound as for ranges, applied to a single page.
                            if (startpage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                continue;
                            MainForm.MainForm1.CheckSumL048(startpage);
                        }
                    }
                }
                // Runs once after the whole list has been processed.
                MainForm.MainForm1.ConnectFinish();
            }
            else
            {
                // Same flow as the branch above but through the S-suffixed methods; a change to
                // one branch has to be made in the other as well.
                if (MainForm.MainForm1.QueueS(5) != FUNCTION_OK) return;
                if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                    MainForm.MainForm1.CheckSumAllL048S();
                else //多次单个page校验
                {
                    foreach (string S in MainForm.MainForm1.checkSumPages)
                    {
                        UInt32 startpage = 0, endpage = 0;
                        if (S == "")
                            continue;
                        if (S.Contains("-"))
                        {
                            try
                            {
                                UInt32 A = Convert.ToUInt32(S.Split('-')[0]);
                                UInt32 B = Convert.ToUInt32(S.Split('-')[1]);
                                startpage = A < B ? A : B;
                                endpage = A < B ? B : A;
                                if (endpage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                    continue;
                                MainForm.MainForm1.CheckSumL048S(startpage, endpage);
                            }
                            catch { }
                        }
                        else
                        {
                            if (!UInt32.TryParse(S, out startpage)) continue;
                            if (startpage + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                continue;
                            MainForm.MainForm1.CheckSumL048S(startpage);
                        }
                    }
                }
                MainForm.MainForm1.ConnectFinish();
            }
        }
        /// <summary>
        /// Reads flash back: handshake, queue, RAM code write, jump, speed change and a fixed read,
        /// then UploadReadProcess. It makes no read-protection call before reading.
        /// </summary>
        private void UploadThread()
        {
            // Encrypted and the progress bar are shared form state, reset so values left by an
            // earlier job don't carry into this one.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL031CMD() != FUNCTION_OK) return;
            if (!MainForm.MainForm1.rxtxS)
            {
                if (MainForm.MainForm1.Queue(5) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.WriteRam() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                // BitConverter.GetBytes on the int literal gives 4 bytes in host order, on
                // little-endian Windows 04 00 00 20.
                if (MainForm.MainForm1.JumpCMD(BitConverter.GetBytes(0x20000004)) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL050() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                // The port takes the user-chosen BaudRate only after PPSL050 succeeds, so all
                // earlier exchanges run at the rate the port already had.
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                // A fixed 4-byte request read with length 16 right after the speed change; a
                // failure stops the job before UploadReadProcess.
                byte[] ReadAddr = { 0x40, 0x07, 0x10, 0 };
                if (MainForm.MainForm1.ReadData(ReadAddr, 16) !=  FUNCTION_OK) return;
                // Sets the bar to 10 after the four single-step increments (0 to 4) of the setup
                // stage.
                MainForm.MainForm1.ProgressBarvalue = 10;
                if (MainForm.MainForm1.UploadReadProcess() !=  FUNCTION_OK) return;
                MainForm.MainForm1.ConnectFinish();
            }
            else 
            {
                // Same sequence through the S-suffixed methods.
                if (MainForm.MainForm1.QueueS(5) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.WriteRamS() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.JumpCMDS(BitConverter.GetBytes(0x20000004)) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL050S() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                byte[] ReadAddr = { 0x40, 0x07, 0x10, 0 };
                if (MainForm.MainForm1.ReadDataS(ReadAddr, 16) !=  FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 10;
                if (MainForm.MainForm1.UploadReadProcessS() !=  FUNCTION_OK) return;
                MainForm.MainForm1.ConnectFinish();
            }
        }
 
        /// <summary>
        /// Full programming job: handshake, queue and ReadOutProtectionL048, then either only the
        /// protection step when erase, blank check and program are all unchecked, or RAM code,
        /// erase, blank check, write, verify and protection, ending with an RTS/DTR pulse and a
        /// timing log.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            // Taken before the handshake so the logged time covers the whole job.
            DateTime StartTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL031CMD() !=  FUNCTION_OK) return;
            if (!MainForm.MainForm1.rxtxS)
            {
                if (MainForm.MainForm1.Queue(5) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                // A failure here returns before the checkboxes are looked at.
                if (MainForm.MainForm1.ReadOutProtectionL048() != FUNCTION_OK) return;
                // With all three operations unchecked, only EncryptProcessL050(false) runs, no RAM
                // code is loaded and the job ends at 100%.
                if (!MainForm.MainForm1.CheckBox_Erase.Checked && !MainForm.MainForm1.CheckBox_BlankCheck.Checked && !MainForm.MainForm1.CheckBox_Program.Checked)
                {
                    if (MainForm.MainForm1.EncryptProcessL050(false) != FUNCTION_OK) return;
                    MainForm.MainForm1.ProgressBarvalue = 100;
                    // Seconds are shortened by cutting the text two characters after the dot:
                    // "1.234560" gives num=1, Min(4, 8)=4, so "1.23" is logged.
                    string result = ((DateTime.Now - StartTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                    int num = result.IndexOf(".");
                    MainForm.MainForm1.LogInfo("连接时间" + result.Substring(0, Math.Min(num + 3, result.Length)) + "秒。");
                    MainForm.MainForm1.ConnectFinish();
                    return;
                }
                // Reached only when at least one of erase, blank check or program is checked.
                if (MainForm.MainForm1.WriteRam() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //PC=0x20000004
                if (MainForm.MainForm1.JumpCMD(BitConverter.GetBytes(0x20000004)) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //CMD_PPS->Response=OK
                if (MainForm.MainForm1.PPSL050() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                // As in UploadThread, the chosen BaudRate is applied only after PPSL050 succeeds.
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                byte[] ReadAddr = { 0x40, 0x07, 0x10, 0 };
                if (MainForm.MainForm1.ReadData(ReadAddr, 16) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 10;
                // Fixed progress marks 10, 20, 23, 25, 70, 75 and 90 follow each stage whatever
                // its length.
                if (MainForm.MainForm1.EraseProcessL022() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 20;
                if (MainForm.MainForm1.BlankCheckProcessL022() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 23;
                if (MainForm.MainForm1.AutoNumWriteL022() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 25;
                if (MainForm.MainForm1.WriteProcess("L022") != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 70;
                if (MainForm.MainForm1.AutoNumVerifyL022() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 75;
                if (MainForm.MainForm1.VerifyProcess("L022") != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 90;
                // The same protection step as the early exit, here called with true.
                if (MainForm.MainForm1.EncryptProcessL050(true) != FUNCTION_OK) return;
            }
            else 
            {
                // Same sequence through the S-suffixed methods, with the same early exit when no
                // operation is checked.
                if (MainForm.MainForm1.QueueS(5) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.ReadOutProtectionL048S() != FUNCTION_OK) return;
                if (!MainForm.MainForm1.CheckBox_Erase.Checked && !MainForm.MainForm1.CheckBox_BlankCheck.Checked && !MainForm.MainForm1.CheckBox_Program.Checked)
                {
                    if (MainForm.MainForm1.EncryptProcessL050S (false) != FUNCTION_OK) return;
                    MainForm.MainForm1.ProgressBarvalue = 100;
                    string result = ((DateTime.Now - StartTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                    int num = result.IndexOf(".");
                    MainForm.MainForm1.LogInfo("连接时间" + result.Substring(0, Math.Min(num + 3, result.Length)) + "秒。");
                    MainForm.MainForm1.ConnectFinish();
                    return;
                }
                if (MainForm.MainForm1.WriteRamS() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //PC=0x20000004
                if (MainForm.MainForm1.JumpCMDS(BitConverter.GetBytes(0x20000004)) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL050S() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue++;
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                byte[] ReadAddr = { 0x40, 0x07, 0x10, 0 };
                if (MainForm.MainForm1.ReadDataS(ReadAddr, 16) != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 10;
                if (MainForm.MainForm1.EraseProcessL022S() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 20;
                if (MainForm.MainForm1.BlankCheckProcessL022S() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 23;
                if (MainForm.MainForm1.AutoNumWriteL022S() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 25;
                if (MainForm.MainForm1.WriteProcessS("L022") != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 70;
                if (MainForm.MainForm1.AutoNumVerifyL022S() != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 75;
                if (MainForm.MainForm1.VerifyProcessS("L022") != FUNCTION_OK) return;
                MainForm.MainForm1.ProgressBarvalue = 90;
                if (MainForm.MainForm1.EncryptProcessL050S(true) != FUNCTION_OK) return;
            }
            // Both link modes join here after a full run: RTS and DTR are held for Delay(10) and
            // then dropped, a pulse on the lines the wiring text ties to the chip's reset pin.
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = true;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = true;
            MainForm.MainForm1.Delay(10);
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = false;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = false;
            MainForm.MainForm1.ProgressBarvalue = 100;
 
            // Same seconds formatting as the early exit: "0.5" gives i=1, Min(4, 3)=3, so the
            // whole "0.5" is kept.
            TimeSpan timeSpan = DateTime.Now - StartTime;
            string result1 = ((timeSpan.TotalMilliseconds) / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int i = result1.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + result1.Substring(0, Math.Min(i + 3, result1.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
