/*
 * Programs and reads back an HC32IV01J8TA over serial by calling MainForm1's step methods in
 * sequence. Its constructor subscribes to MainForm1's OnUpload and OnConnect, and each handler
 * starts a new thread only when the event's target name equals MCUName. Both threads open with
 * ConnectCMD and ReadOutProtectionL006. Upload refuses to read an encrypted part. Otherwise each
 * thread runs Decrypt, ram-code download and execute, and SetBaudRate. Connect adds a RamCheck,
 * WriteUpperRameCode, RamJump and RamCheck sequence, then erase, blank check, write, verify and
 * encrypt. A nonzero step result returns without ConnectFinish.
 */
using static GARLATIX.MainForm;
using System;
using System.Threading;

namespace GARLATIX
{
    class Hc32Iv01J8TaProgrammer
    {

        public static string MCUName = "HC32IV01J8TA";

        /// <summary>
        /// The longest list of the shown classes; its last entry, 9600, equals BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = { "1000000", "256000", "128000", "115200", "76800", "38400", "19200", "9600" };

        public static string StartAddress = "00000000";

        public static string PageSize = "512";

        public static string PageCount = "128";

        /// <summary>
        /// 512 × 128 = 65,536 bytes, the 64K stated here.
        /// </summary>
        public static string FlashSize = "64K";

        /// <summary>
        /// The lowest bootloader rate of the shown classes.
        /// </summary>
        public static int BootloaderBaudrate = 9600;

        public static string RamCodeBinFile = "m_flash.hc006";

        public static UInt32 WritePacketSize = 512;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC           <--->    串口模块.VCC
MCU.GND           <--->    串口模块.GND
MCU.TXD(PA09/PA14)<--->    串口模块.RXD
MCU.RXD(PA10/PA13)<--->    串口模块.TXD
MCU.MODE          <--->    MCU.VCC
";


        public Hc32Iv01J8TaProgrammer()
        {
            MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread UploadThread1 = new Thread(UploadThread);
                UploadThread1.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnectThread1 = new Thread(ConnectThread);
                ConnectThread1.Start();
            }
        }

        void UploadThread()
        {
            // Cleared before ReadOutProtectionL006, so the check below sees a value set during
            // this run and not a leftover.
            MainForm1.Encrypted = false;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectCMD() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;

            if (MainForm1.ReadOutProtectionL006() != 0)
            {
                return;
            }

            // An encrypted part ends the upload here: the log reads that the MCU flash is
            // encrypted, RunErrorDisplay is called, and ConnectFinish is not.
            if (MainForm1.Encrypted)
            {
                MainForm1.LogInfo("MCU Flash被加密！");            
                MainForm1.RunErrorDisplay();
            }
            else
            {
                MainForm1.ProgressBarvalue++;

                if (MainForm1.Decrypt() != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;

                if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;

                // This chip passes 0 where the HC32F4A classes pass MainForm1.Crystal.
                UInt32 addr = 0;
                if (MainForm1.DowanLoadRamCodeDate(addr) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;
                if (MainForm1.ExecuteCMD() != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;

                if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0)
                {
                    return;
                }

                // The bar reaches 10 only after the five opening steps, each of which added 1.
                MainForm1.ProgressBarvalue = 10;


                if (MainForm1.UploadReadProcess() != 0)
                {
                    return;
                }
                MainForm1.ConnectFinish();
            }
        }

        void ConnectThread()
        {
            MainForm1.Encrypted = false;

            DateTime dt1 = DateTime.Now;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectCMD() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            // ConnectThread does not consult MainForm1.Encrypted after this call; Decrypt runs
            // next either way.
            if (MainForm1.ReadOutProtectionL006() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.Decrypt() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            uint addr = 0;
            if (MainForm1.DowanLoadRamCodeDate(addr) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.ExecuteCMD() != 0)
            {
                return;
            }
            MainForm1.ProgressBarvalue++;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 10;

            // Each of these four calls runs only after the one before returned 0, so the order is
            // RamCheck(0x20000400), WriteUpperRameCode, RamJump(0), then RamCheck(0x20000000).
            if (MainForm1.RamCheck(0x20000400) != 0)
            {
                return;
            }

            if (MainForm1.WriteUpperRameCode() != 0)
            {
                return;
            }

            if (MainForm1.RamJump(0) != 0)
            {
                return;
            }

            if (MainForm1.RamCheck(0x20000000) != 0)
            {
                return;
            }

            if (MainForm1.EraseProcess() != 0)
            {
                return;
            }

            // The bar stays at 10 through the RAM steps and the erase, then moves to 20.
            MainForm1.ProgressBarvalue = 20;

            if (MainForm1.BlankCheckProcess() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 23;

            if (MainForm1.AutoNumWrite() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 25;
            if (MainForm1.WriteProcess("Normal") != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 70;

            // AutoNumVerify sits between write and verify, after the bar reaches 70.
            if (MainForm1.AutoNumVerify() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 90;

            // EncryptProcess is called with no argument here, unlike the "M020" form in the
            // HC32F4A classes.
            if (MainForm1.EncryptProcess() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 100;

            // The timing text keeps two decimals by cutting the F6 string after the invariant '.':
            // 7.25 s gives "7.250000", then "7.25".
            string timespan = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = timespan.IndexOf(".");

            MainForm1.LogInfo("连接时间" + timespan.Substring(0, index + 3) + "秒。");
            MainForm1.ConnectFinish();

        }

    }
}
