/*
 * Reads back or programs the chip named by MCUName over a serial port. The constructor hooks the
 * main form's OnUpload and OnConnect events, and a matching event starts UploadThread or
 * ConnectThread on a new thread. Both connect, check read-out protection, call Decrypt, send the
 * RAM-code command for 0x20000000 and its data at address 0, run ExecuteCMD and then SetBaudRate.
 * After that they either read the flash or erase, blank-check, write, verify and encrypt, stopping
 * at the first result other than MainForm.SUCCESS.
 */
using System;
using System.Threading;

namespace GARLATIX
{
    class L110x4xxProgrammer
    {
        public static string MCUName = "HC32L110x4xx/HC32F003x4xx";
        /// <summary>
        /// Six choices, from 691200 down to 9600, the same rate as BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = new string[] { "691200", "230400", "115200", "38400", "19200", "9600" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 512-byte pages × 32 pages = 16384 bytes, which agrees with the 16K in FlashSize.
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "32";
        public static string FlashSize = "16K";
        public static int BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc005";
        public static uint WritePacketSize = 64;
        /// <summary>
        /// Wiring prompt giving two pin choices each for TXD (P31/P35) and RXD (P27/P36), with
        /// RESET wired to RTS/DTR.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                       "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                       "MCU.GND           <--->    串口模块.GND\r\n" +
                                       "MCU.TXD(P31/P35)  <--->    串口模块.RXD\r\n" +
                                       "MCU.RXD(P27/P36)  <--->    串口模块.TXD\r\n" +
                                       "MCU.RESET         <--->    串口模块.RTS/DTR\r\n";

        /// <summary>
        /// The shared form instance must exist before this constructor runs; the handlers stay
        /// attached because nothing removes them.
        /// </summary>
        public L110x4xxProgrammer()
        {
            MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(OnConnect);
        }

        /// <summary>
        /// 激活读取Flash流程
        /// </summary>
        /// <param name="source"></param>
        /// <param name="MCUArgs"></param>
        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            // The same event reaches every chip class, and only the one whose name matches starts
            // the upload.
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
        /// 读取Flash线程
        /// </summary>
        private void UploadThread()
        {
            // Encrypted starts out false, so any true value seen later was set by the calls this
            // thread makes.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectL005CMD() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            // Fills in Encrypted, which the upload checks before going further.
            if (MainForm.MainForm1.ReadOutProtectionL006() != MainForm.SUCCESS)
                return;

            //判断是否加，有则停止
            if (MainForm.MainForm1.Encrypted)
            {
                // A protected chip ends the upload here with a log line and an error display;
                // ConnectFinish is not called.
                MainForm.MainForm1.LogInfo("MCU Flash被加密！");
                MainForm.MainForm1.RunErrorDisplay();
            }
            else
            {
                MainForm.MainForm1.ProgressBarvalue++;

                //更改加密字符及判断SYNCH命令字节返回
                if (MainForm.MainForm1.Decrypt() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                // The RAM-code command for 0x20000000 and the data at address 0 must both succeed
                // before ExecuteCMD runs.
                if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                //设置对应的写Flash地址
                UInt32 u32_address = 0x00000000;

                //将数据写入对应的Flash地址
                if (MainForm.MainForm1.DowanLoadRamCodeDate(u32_address) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                if (MainForm.MainForm1.ExecuteCMD() != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;

                // The new rate is applied through the SetBaudRate command rather than by setting
                // the port's BaudRate in this class. Progress then jumps to 10.
                if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != MainForm.SUCCESS)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //读取Flash
                if (MainForm.MainForm1.UploadReadProcess() != MainForm.SUCCESS)
                    return;

                MainForm.MainForm1.ConnectFinish();
            }
        }

        /// <summary>
        /// 烧录校验程线程
        /// </summary>
        private void ConnectThread()
        {
            // Unlike the upload, this path does not test Encrypted after the protection check;
            // Decrypt runs straight away.
            MainForm.MainForm1.Encrypted = false;
            DateTime Time_Start = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //显示版本号
            if (MainForm.MainForm1.ConnectL005CMD() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            if (MainForm.MainForm1.ReadOutProtectionL006() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //更改加密字符及判断SYNCH命令字节返回
            if (MainForm.MainForm1.Decrypt() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //将ramcode下载到Ram中
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //设置对应的写Flash地址
            UInt32 u32_address = 0x00000000;

            //将数据写入对应的Flash地址
            if (MainForm.MainForm1.DowanLoadRamCodeDate(u32_address) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            if (MainForm.MainForm1.ExecuteCMD() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //擦除操作
            if (MainForm.MainForm1.EraseProcess() != MainForm.SUCCESS)
                return;
            // Each fixed progress mark is set only after its step succeeds, so a failure leaves
            // the bar at the previous mark.
            MainForm.MainForm1.ProgressBarvalue = 20;

            if (MainForm.MainForm1.BlankCheckProcess() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 23;

            if (MainForm.MainForm1.AutoNumWrite() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            // The "Normal" tag is passed to both WriteProcess and VerifyProcess, so the two steps
            // use the same variant.
            if (MainForm.MainForm1.WriteProcess("Normal") != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 70;



            if (MainForm.MainForm1.AutoNumVerify() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 75;

            if (MainForm.MainForm1.VerifyProcess("Normal") != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //加密操作
            if (MainForm.MainForm1.EncryptProcess() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            //计算时间
            TimeSpan Elapsed = DateTime.Now - Time_Start;
            double Time = Elapsed.TotalMilliseconds / 1000.0;
            string Time_Str = Time.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = Time_Str.IndexOf(".");
            // Example: 7.5 s formats as "7.500000"; IndexOf gives 1, and Substring(0, 4) logs
            // "7.50", with the time cut to two decimals.
            MainForm.MainForm1.LogInfo("连接时间" + Time_Str.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();
        }
    }
}
