/*
 * Follows the HC32A136 pattern for the HC32A448: matching OnUpload or OnConnect events start a
 * thread that walks a chain of MainForm calls and stops at the first nonzero result. Here the
 * chain starts with ConnectL032CMD, has no ReadOutProtectionL006 or Decrypt step, and passes
 * MainForm.Crystal to the RAM code. Upload checks encryption with UploadCheckEncrypt after the
 * baud change, and connect skips the RAM checks and AutoNumVerify and ends with
 * EncryptProcess("M039").
 */
using System;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32A448
    {
        public static string MCUName = "HC32A448";
        public static string[] FrequecyList = new string[] { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "8192";
        public static string PageCount = "32";
        public static string FlashSize = "256K";
        public static Int32 BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc032";
        public static UInt32 WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC           <--->    串口模块.VCC\r\nMCU.GND           <--->    串口模块.GND\r\nMCU.TXD(PA13)     <--->    串口模块.RXD\r\nMCU.RXD(PA14)     <--->    串口模块.TXD\r\nMCU.RESET         <--->    串口模块.RTS/DTR\r\nMCU.MODE          <--->    MCU.VCC\r\n";
        /// <summary>
        /// Subscribes to the shared events; OnUpload and OnConnect ignore targets with another
        /// MCUName.
        /// </summary>
        public ClassHC32A448()
        {
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
       }
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread tid = new Thread(UploadThread);
                tid.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread tid = new Thread(ConnectThread);
                tid.Start();
            }
        }
        /// <summary>
        /// Reads the flash back; UploadCheckEncrypt runs after SetBaudRate, just before
        /// UploadReadProcess.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL032CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The RAM code gets MainForm.Crystal rather than a fixed 0.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;
            // Four increments bring the bar to 4 before it is set straight to 10.
            MainForm.MainForm1.ProgressBarvalue = 10;
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0)
                return;
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;
            MainForm.MainForm1.ConnectFinish();
        }
        private void ConnectThread()
        {
            // d1 marks the start of the timed run that is logged at the end.
            MainForm.MainForm1.Encrypted = false;
            DateTime d1 = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL032CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            // Progress steps to 11 and 12 around erase and blank check, then jumps to 22 and 25.
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 22;
            if (MainForm.MainForm1.AutoNumWrite() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;
            // 70 is overwritten by 75 at once, since no AutoNumVerify step runs between them.
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            // EncryptProcess takes the "M039" argument here, unlike the argument-free call in the
            // HC32A136 sequence.
            if (MainForm.MainForm1.EncryptProcess("M039") != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Elapsed seconds truncated to two decimals, as in the HC32A136 sequence: 3.209871 is
            // logged as "3.20".
            Double d2 = (System.DateTime.Now - d1).TotalMilliseconds / 1000;
            string s = d2.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int n = s.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + s.Substring(0, n + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
