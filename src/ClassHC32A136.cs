/*
 * Holds the fixed settings for the HC32A136 and runs its bootloader sequences. When MainForm
 * raises OnUpload or OnConnect for a target whose MCUName matches, a new thread calls a chain of
 * MainForm methods: ConnectCMD, ReadOutProtectionL006, Decrypt, RAM code download and ExecuteCMD,
 * SetBaudRate. After that it either reads the flash back or erases, programs, verifies and
 * encrypts it. Each step returns 0 on success, and the first nonzero result ends the thread, so
 * ConnectFinish is reached only when every step passed; progress goes through MainForm's shared
 * ProgressBarvalue.
 */
using System;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32A136
    {
        public static string MCUName = "HC32A136";
        public static string[] FrequecyList = new string[] { "1000000", "256000", "128000", "115200", "76800", "38400", "19200", "9600" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static Int32 BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc006";
        public static UInt32 WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC           <--->    串口模块.VCC\r\nMCU.GND           <--->    串口模块.GND\r\nMCU.TXD(PA09/PA14)<--->    串口模块.RXD\r\nMCU.RXD(PA10/PA13)<--->    串口模块.TXD\r\nMCU.MODE          <--->    MCU.VCC\r\n";
        public ClassHC32A136()
       {
            // Every MCU class subscribes to the same two events, so the handlers below filter by
            // name; the instance must exist before the events are raised.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
       }
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The sequence runs on its own thread, so the handler returns at once to the code
                // that raised the event.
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
        private void UploadThread()
        {
            // Cleared first so that only this run's ReadOutProtectionL006 result decides the
            // branch below.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0)
                return;
            // With the flag set, the error is reported and nothing is read.
            if (MainForm.MainForm1.Encrypted)
            {
                MainForm.MainForm1.LogInfo("MCU Flash被加密！");
                MainForm.MainForm1.RunErrorDisplay();
            }
            else
            {
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.Decrypt() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;
                // RAM code goes to 0x20000000 with a crystal value of 0, where the HC32A448
                // sequence passes MainForm.Crystal.
                if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;
                UInt32 CrystalParam = 0;
                if (MainForm.MainForm1.DowanLoadRamCodeDate(CrystalParam) != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;
                if (MainForm.MainForm1.ExecuteCMD() != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue++;
                // The link moves to MainForm.BaudRate only after ExecuteCMD succeeded.
                if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                    return;
                // The six increments leave the bar at 6; it is then set straight to 10.
                MainForm.MainForm1.ProgressBarvalue = 10;
                if (MainForm.MainForm1.UploadReadProcess() != 0)
                    return;
                MainForm.MainForm1.ConnectFinish();
            }
        }
        /// <summary>
        /// Full programming cycle; unlike UploadThread it calls Decrypt without testing Encrypted,
        /// and it times the whole run from d1.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            DateTime d1 = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.Decrypt() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            UInt32 CrystalParam = 0;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(CrystalParam) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Each else-if runs only when the one before returned 0: check RAM at 0x20005000,
            // write the upper RAM code, jump to 0x00000000, check RAM at 0x20000000, then erase.
            if (MainForm.MainForm1.RamCheck(0x20005000) != 0)
                return;
            else if (MainForm.MainForm1.WriteUpperRameCode() != 0)
                return;
            else if (MainForm.MainForm1.RamJump(0x00000000) != 0)
                return;
            else if (MainForm.MainForm1.RamCheck(0x20000000) != 0)
                return;
            else if (MainForm.MainForm1.EraseProcess() != 0)
                return;
            // From here the bar is set to fixed milestones (20, 23, 25, 70, 75, 90, 100) rather
            // than incremented.
            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.BlankCheckProcess() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.AutoNumWrite() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            if (MainForm.MainForm1.AutoNumVerify() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Elapsed seconds are formatted with six decimals in the invariant culture, so the '.'
            // is always present; cutting at n + 3 keeps two decimals by truncation: 12.345678
            // gives "12.34".
            Double d2 = (System.DateTime.Now - d1).TotalMilliseconds / 1000;
            string s = d2.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int n = s.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + s.Substring(0, n + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
