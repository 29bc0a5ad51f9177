/*
 * Describes the HC32L12xxAxx target and runs its upload, program and checksum operations, each on
 * a new thread. The constructor subscribes to the shared main form's OnUpload, OnConnect and
 * OnCheckSum events, and each handler starts work only when the event's target MCU name equals
 * MCUName, so several target classes can listen to the same events. Every worker calls ConnectL045
 * first, then takes one of two command paths chosen by the form's rxtxS flag: QueueL045 with
 * SetBaseAddr and ReadData, or QueueS(9) with the S-suffixed calls. Each checked step returns an
 * int, and any nonzero value ends the thread at once without calling ConnectFinish.
 */
using System;
using System.Linq;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX
{
    /// <summary>
    /// The chip parameters are static, so every instance shares them; an instance itself carries
    /// only its event subscriptions.
    /// </summary>
    class ClassHC32L12x
    {
        //使用唯一的MCUName作为MCU对象名称, GARLATIX, L045, LL, TM123xG

        #region MCU参数
        public static string MCUName = "HC32L12xxAxx";

        /// <summary>
        /// Decimal strings in descending order, from 2000000 down to 19200; a consumer must parse
        /// them before use as numbers.
        /// </summary>
        public static string[] FrequecyList = { "2000000", "1500000", "1000000", "500000", "250000", "115200",
            "19200"};
        public static string StartAddress = "00000000";
        /// <summary>
        /// PageSize times PageCount must match FlashSize: 512 × 256 = 131072 bytes, which is 128K.
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "256";
        public static string FlashSize = "128K";

        /// <summary>
        /// 500000 is also one of the entries in FrequecyList.
        /// </summary>
        public static int BootloaderBaudrate = 500000;
        public static string RamCodeBinFile = "m_flash.hc008";
        public static uint WritePacketSize = 240;

        /// <summary>
        /// A verbatim string, so its line breaks and column spacing are part of the value.
        /// </summary>
        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC           <--->    串口模块.VCC
MCU.GND           <--->    串口模块.GND
MCU.TXD(PA14)     <--->    串口模块.RXD
MCU.RXD(PA13)     <--->    串口模块.TXD
MCU.BOOT0(PD03)   <--->    MCU.VCC
MCU.RSTB          <--->    串口模块.RTS/DTR
";
        #endregion

        #region MCU相关事件响应函数
        /// <summary>
        /// MainForm.MainForm1 must already exist when this runs. Each instance adds one handler to
        /// each of the three events, so two instances would start two threads for every matching
        /// event.
        /// </summary>
        public ClassHC32L12x()
        {
            //注册相关事件
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
            MainForm.MainForm1.OnCheckSum += new EventHandler<MCUEventArgs>(OnCheckSum);
        }

        /// <summary>
        /// The event reaches every subscribed target class, so a name mismatch simply returns. A
        /// new Thread is a foreground thread by default, so it keeps the process alive until the
        /// upload ends.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L011_Upload = new Thread(UploadThread);
                thread_L011_Upload.Start();
            }
        }

        /// <summary>
        /// Same name filter as OnUpload; the whole programming sequence runs off the event's
        /// calling thread.
        /// </summary>
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L011_Connect = new Thread(ConnectThread);
                thread_L011_Connect.Start();
            }
        }

        /// <summary>
        /// Only this target subscribes a checksum handler among these classes; it starts
        /// CheckSumThread on a match.
        /// </summary>
        public void OnCheckSum(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L011_CheckSum = new Thread(CheckSumThread);
                thread_L011_CheckSum.Start();
            }
        }

        /// <summary>
        /// Connects and reads the 12-byte information block the same way the other workers do, then
        /// checksums the pages named in checkSumPages. A list holding one empty string means every
        /// page; otherwise each entry is a page number such as "7" or a range such as "3-5".
        /// </summary>
        private void CheckSumThread()
        {
            //连接芯片
            if (MainForm.MainForm1.ConnectL045() != 0) return;

            if (MainForm.MainForm1.rxtxS == false)
            {
                //L指令集
                if (MainForm.MainForm1.QueueL045() != 0) return;
                if (MainForm.MainForm1.PPSL045(MainForm.MainForm1.rxtxS) != 0) return;

                // The port's rate changes only after PPSL045 succeeds, so the handshake and
                // PPSL045 exchange run at the rate the port had before.
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                //设置地址
                byte[] BaseAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                if (MainForm.MainForm1.SetBaseAddr(BaseAddr) != 0) return;
                //读取信息
                byte[] readAddr = new byte[] { 0x40, 0x1b, 0x00, 0x00 };
                if (MainForm.MainForm1.ReadData(readAddr, 12) != 0) return;
                //读取地址复位
                byte[] BaseAddrInit = new byte[4];
                // new byte[4] is zero-filled, so this sets the base address back to zero before
                // any page is checked.
                if (MainForm.MainForm1.SetBaseAddr(BaseAddrInit) != 0) return;

                //选择待校验页
                if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                    MainForm.MainForm1.CheckSumAll();
                else
                {
                    //逐页校验
                    foreach (string item in MainForm.MainForm1.checkSumPages)
                    {
                        // Reset for every entry so values from a previous entry never carry over.
                        uint checkPageStart = 0;
                        uint checkPageEnd = 0;
                        //string转换
                        if (item == "")
                        {
                            // Empty entries are skipped when the list holds more than one item.
                            continue;
                        }
                        // Only the parts before and after the first dash are used. "9-4" is
                        // reordered to start 4, end 9. A part that is not a number, such as in
                        // "5-" or "-3", makes Convert.ToUInt32 throw, and the catch drops that
                        // entry while the loop continues.
                        if (item.Contains("-"))
                        {
                            try
                            {
                                uint start = Convert.ToUInt32(item.Split('-')[0]);
                                uint end = Convert.ToUInt32(item.Split('-')[1]);
                                checkPageStart = start < end ? start : end;
                                checkPageEnd = start < end ? end : start;

                                // Rejects the whole range when its last page is at or past
                                // PageCount; with 256 pages "250-255" is checked but "250-256" is
                                // skipped, not clipped.
                                if (checkPageEnd + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                {
                                    continue;
                                }
                                //校验

                                MainForm.MainForm1.CheckSum(checkPageStart, checkPageEnd);
                            }
                            catch { }
                        }
                        else
                        {
                            // TryParse returns false for text, negative or oversized numbers, and
                            // that entry is skipped without an exception.
                            if (!uint.TryParse(item, out checkPageStart)) continue;
                            // Same bound as for ranges: with 256 pages, page 255 passes and page
                            // 256 is skipped.
                            if (checkPageStart + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            {
                                continue;
                            }
                            //校验
                            MainForm.MainForm1.CheckSum(checkPageStart);
                        }
                    }
                }
                // The CheckSum results are not examined, so every entry is tried before
                // ConnectFinish runs.
                MainForm.MainForm1.ConnectFinish();


            }
            else
            { //SL指令集
                // Mirrors the L branch step for step with the S-suffixed calls; the page-list
                // rules and bounds are the same.
                if (MainForm.MainForm1.QueueS(9) != 0) return;
                if (MainForm.MainForm1.PPSL045(MainForm.MainForm1.rxtxS) != 0) return;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                //设置地址
                byte[] BaseAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                if (MainForm.MainForm1.SetBaseAddrS(BaseAddr) != 0) return;
                //读取信息
                byte[] readAddr = new byte[] { 0x40, 0x1b, 0x00, 0x00 };
                if (MainForm.MainForm1.ReadDataS(readAddr, 12) != 0) return;

                //读取地址复位
                byte[] BaseAddrInit = new byte[4];
                if (MainForm.MainForm1.SetBaseAddrS(BaseAddrInit) != 0) return;

                //选择待校验页
                if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                    MainForm.MainForm1.CheckSumAllS();
                else
                {
                    //逐页校验
                    foreach (string item in MainForm.MainForm1.checkSumPages)
                    {
                        uint checkPageStart = 0;
                        uint checkPageEnd = 0;
                        //string转换
                        if (item == "")
                        {
                            continue;
                        }
                        if (item.Contains("-"))
                        {
                            try
                            {
                                uint start = Convert.ToUInt32(item.Split('-')[0]);
                                uint end = Convert.ToUInt32(item.Split('-')[1]);
                                checkPageStart = start < end ? start : end;
                                checkPageEnd = start < end ? end : start;

                                if (checkPageEnd + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                {
                                    continue;
                                }
                                //校验

                                MainForm.MainForm1.CheckSumS(checkPageStart, checkPageEnd);
                            }
                            catch { }
                        }
                        else
                        {
                            if (!uint.TryParse(item, out checkPageStart)) continue;
                            if (checkPageStart + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            {
                                continue;
                            }
                            //校验
                            MainForm.MainForm1.CheckSumS(checkPageStart);
                        }
                    }
                }
                // Reached regardless of individual CheckSumS results, as in the L branch.
                MainForm.MainForm1.ConnectFinish();
            }

        }

        /// <summary>
        /// Runs the same connection prefix as CheckSumThread, then UploadReadProcess or
        /// UploadReadProcessS. Progress advances by one after each of five steps, so it reads 5
        /// when the read starts.
        /// </summary>
        private void UploadThread()
        {
            // Cleared first so a flag left on the shared form by an earlier run does not carry
            // into this one.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //连接芯片
            if (MainForm.MainForm1.ConnectL045() != 0) return;

            if (MainForm.MainForm1.rxtxS == false)
            {
                //L指令集
                if (MainForm.MainForm1.QueueL045() != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL045(MainForm.MainForm1.rxtxS) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                //设置地址
                byte[] BaseAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                if (MainForm.MainForm1.SetBaseAddr(BaseAddr) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //读取信息
                byte[] readAddr = new byte[] { 0x40, 0x1b, 0x00, 0x00 };
                if (MainForm.MainForm1.ReadData(readAddr, 12) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //读取地址复位
                byte[] BaseAddrInit = new byte[4];
                if (MainForm.MainForm1.SetBaseAddr(BaseAddrInit) != 0) return;

                // This is the fifth increment from zero, giving 5 before UploadReadProcess.
                MainForm.MainForm1.ProgressBarvalue++;
                //读取数据并写入文件
                if (MainForm.MainForm1.UploadReadProcess() != 0) return;

                // Called only when every earlier step returned zero.
                MainForm.MainForm1.ConnectFinish();
            }
            else
            {
                //LS指令集
                if (MainForm.MainForm1.QueueS(9) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL045(MainForm.MainForm1.rxtxS) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                //设置地址
                byte[] BaseAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                if (MainForm.MainForm1.SetBaseAddrS(BaseAddr) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //读取信息
                byte[] readAddr = new byte[] { 0x40, 0x1b, 0x00, 0x00 };
                if (MainForm.MainForm1.ReadDataS(readAddr, 12) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                //读取地址复位
                byte[] BaseAddrInit = new byte[4];
                if (MainForm.MainForm1.SetBaseAddrS(BaseAddrInit) != 0) return;

                MainForm.MainForm1.ProgressBarvalue++;

                //读取数据并写入文件
                if (MainForm.MainForm1.UploadReadProcessS() != 0) return;

                MainForm.MainForm1.ConnectFinish();
            }
        }

        /// <summary>
        /// Runs the full programming sequence and logs how long it took. After the information read
        /// it reads the protection state, resets the base address, erases, blank-checks, writes the
        /// auto number, writes the file, checks the auto number, verifies, and finally updates
        /// protection. Progress rises by one for each of four setup steps, then is set to fixed
        /// values 10, 11, 20, 23, 25, 70, 75, 90 and finally 100.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;

            // Taken before ConnectL045, so the logged time includes the connection handshake.
            DateTime connectStart = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1 连接芯片
            if (MainForm.MainForm1.ConnectL045() != 0) return;

            // Declared outside the branches because the timing log after them uses them for either
            // path.
            int pos;
            string connectTotalTime;

            if (MainForm.MainForm1.rxtxS == false)
            {
                //L指令集
                if (MainForm.MainForm1.QueueL045() != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL045(MainForm.MainForm1.rxtxS) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                //设置地址
                byte[] BaseAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                if (MainForm.MainForm1.SetBaseAddr(BaseAddr) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //读取信息
                byte[] readAddr = new byte[] { 0x40, 0x1b, 0x00, 0x00 };
                if (MainForm.MainForm1.ReadData(readAddr, 12) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                //读取OP状态并提供用户选择
                if (MainForm.MainForm1.ReadOutProtectionL022() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //读取地址复位
                byte[] BaseAddrInit = new byte[4];
                // The erase and every later step use the zero base address set here.
                if (MainForm.MainForm1.SetBaseAddr(BaseAddrInit) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                //擦除目标地址(继续上一条命令 执行过程)
                if (MainForm.MainForm1.EraseProcessL022() != 0) return;
                MainForm.MainForm1.ProgressBarvalue = 20;

                //检查擦除是否成功
                if (MainForm.MainForm1.BlankCheckProcessL022() != 0) return;
                MainForm.MainForm1.ProgressBarvalue = 23;
                //写自动编号
                if (MainForm.MainForm1.AutoNumWriteL022() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 25;

                //读取HEX文件并写入MCU
                if (MainForm.MainForm1.WriteProcess("L022") != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 70;

                //读自动编号
                if (MainForm.MainForm1.AutoNumVerifyL022() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 75;

                //读取MCU内容作一致性对比
                if (MainForm.MainForm1.VerifyProcess("L022") != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 90;
                //更新OP
                if (MainForm.MainForm1.EncryptProcessL022() != 0)
                    return;
            }
            else
            {
                //LS指令集
                //根据设置的超时进行握手
                if (MainForm.MainForm1.QueueS(9) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.PPSL045(MainForm.MainForm1.rxtxS) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

                //设置地址
                byte[] BaseAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                if (MainForm.MainForm1.SetBaseAddrS(BaseAddr) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //读取信息
                byte[] readAddr = new byte[] { 0x40, 0x1b, 0x00, 0x00 };
                if (MainForm.MainForm1.ReadDataS(readAddr, 12) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //读取OP状态并提供用户选择
                if (MainForm.MainForm1.ReadOutProtectionL022S() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //读取地址复位
                byte[] BaseAddrInit = new byte[4];
                if (MainForm.MainForm1.SetBaseAddrS(BaseAddrInit) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                //擦除目标地址(继续上一条命令 执行过程)
                if (MainForm.MainForm1.EraseProcessL022S() != 0) return;
                MainForm.MainForm1.ProgressBarvalue = 20;

                //检查擦除是否成功
                if (MainForm.MainForm1.BlankCheckProcessL022S() != 0) return;
                MainForm.MainForm1.ProgressBarvalue = 23;

                //写自动编号
                if (MainForm.MainForm1.AutoNumWriteL022S() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 25;

                //读取HEX文件并写入MCU
                if (MainForm.MainForm1.WriteProcessS("L022") != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 70;

                //读自动编号
                if (MainForm.MainForm1.AutoNumVerifyL022S() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 75;

                //读取MCU内容作一致性对比
                if (MainForm.MainForm1.VerifyProcessS("L022") != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 90;

                //更新OP
                if (MainForm.MainForm1.EncryptProcessL022S() != 0)
                    return;
            }

            MainForm.MainForm1.ProgressBarvalue++;

            // Reached only when every step of the chosen branch returned zero, so 100 always means
            // full success.
            MainForm.MainForm1.ProgressBarvalue = 100;

            TimeSpan ts = DateTime.Now - connectStart;
            // Elapsed seconds as text. For example, 12345.6 ms gives "12.345600", and keeping
            // characters up to pos+3 shows "12.34".
            connectTotalTime = (ts.TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            // InvariantCulture makes the separator a period and F6 always writes six decimals, so
            // IndexOf never returns -1 and pos + 3 stays inside the string.
            pos = connectTotalTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + connectTotalTime.Substring(0, pos + 3) + "秒。");
            // Called only on the success path; any earlier failure returned without it.
            MainForm.MainForm1.ConnectFinish();
        }
        #endregion
    }
}
