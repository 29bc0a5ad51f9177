/*
 * Drives a serial bootloader for one target device. Per-device constants sit in public static
 * fields, and the constructor hooks the main form's upload and connect events. Each handler starts
 * its sequence on a new thread, which calls step methods on the shared MainForm.MainForm1 in a
 * fixed order, advances its progress value and stops at the first step that returns nonzero
 * without calling ConnectFinish. Upload reads back protection and stops with an error display if
 * the Encrypted flag comes back set. Connect goes on to erase, blank-check, write, verify and
 * protect, then logs the elapsed time.
 */
using System;

namespace GARLATIX
{
    class ClassHC32M112
    {
        public static string MCUName = "HC32M112";
        public static string[] FrequecyList = new string[] { "1000000", "256000", "128000", "115200", "76800", "38400", "19200", "9600" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// PageCount times PageSize gives the flash size: 128 × 512 = 65536 bytes, the 64K in
        /// FlashSize.
        /// </summary>
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static int BootloaderBaudrate = 9600;
        public static String RamCodeBinFile = "m_flash.hc006";
        public static uint WritePacketSize = 512;

        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PA09/PA14)<--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PA10/PA13)<--->    串口模块.TXD\r\n" +
                                             "MCU.MODE          <--->    MCU.VCC\r\n";

        /// <summary>
        /// MainForm.MainForm1 is dereferenced here, so it must be assigned before any instance is
        /// built; the handlers are added once and nothing here removes them.
        /// </summary>
        public ClassHC32M112()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The work runs on its own thread so this handler returns at once; nothing here
                // waits for or tracks the thread.
                System.Threading.Thread thdUpload = new System.Threading.Thread(UploadThread);
                thdUpload.Start();
            }
        }

        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                System.Threading.Thread thdConnect = new System.Threading.Thread(ConnectThread);
                thdConnect.Start();
            }
        }

        void UploadThread()
        {
            // Encrypted is cleared first so only steps of this run can leave it true when it is
            // tested below.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Progress climbs by one after each setup step, reaching 6, and is set to 10 once the
            // baud rate has changed.
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0) return;
            // When the flag is set the run stops here with a log entry and an error display and
            // never reaches ConnectFinish.
            if (MainForm.MainForm1.Encrypted)
            {
                MainForm.MainForm1.LogInfo("MCU Flash被加密！");
                MainForm.MainForm1.RunErrorDisplay();
            }
            else
            {
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.Decrypt() != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                uint msipCLKValue = 0;
                if (MainForm.MainForm1.DowanLoadRamCodeDate(msipCLKValue) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.ExecuteCMD() != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                // This call comes after ExecuteCMD, so the form's BaudRate is requested only once
                // the downloaded code has been started.
                if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
                MainForm.MainForm1.ProgressBarvalue = 10;
                if (MainForm.MainForm1.UploadReadProcess() != 0) return;
                MainForm.MainForm1.ConnectFinish();
            }
        }

        void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            System.DateTime ConnectTime = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // Unlike the upload path, nothing branches on Encrypted after the protection read; the
            // sequence goes straight on to Decrypt.
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.Decrypt() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            uint msipCLKValue = 0;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(msipCLKValue) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Before any erase, RAM is checked at one address, upper RAM code is written, a jump
            // is made and RAM is checked at a second address; each call must return zero to
            // continue.
            if (MainForm.MainForm1.RamCheck(0x20001000) != 0) return;
            if (MainForm.MainForm1.WriteUpperRameCode() != 0) return;
            if (MainForm.MainForm1.RamJump(0x00000000) != 0) return;
            if (MainForm.MainForm1.RamCheck(0x20000000) != 0) return;
            // From here progress moves in fixed milestones: 20 after erase, 23 after blank check,
            // 25 after the auto-number write, 70 after writing, then 75, 90 and 100.
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            if (MainForm.MainForm1.AutoNumVerify() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Invariant culture keeps "." as the separator so IndexOf finds it; keeping index + 3
            // characters truncates to two decimals, e.g. 3456.789 ms gives "3.456789" and logs
            // "3.45".
            string costTime = ((System.DateTime.Now - ConnectTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = costTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + costTime.Substring(0, index + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
