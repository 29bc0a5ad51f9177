/*
 * Defines the HC32IV01J8TA chip profile: static memory layout, baud list, bootloader rate,
 * RAM-code file name and a wiring prompt, plus two worker sequences. The constructor hooks the
 * main form's shared upload and connect events. Every profile hooks the same events, so each
 * handler compares the selected chip name and starts its own thread only on a match. Both
 * sequences call main-form steps in a fixed order, each returning 0 on success, and stop at the
 * first nonzero result. Progress and results go out through the shared ProgressBarvalue, LogInfo
 * and ConnectFinish.
 */
using System;
using System.Threading;

namespace GARLATIX
{
    class Hc32Iv01J8taProfile
    {
        /// <summary>
        /// Both handlers compare this against the selected chip's MCUName, so it must equal the
        /// name the main form passes exactly.
        /// </summary>
        public static string MCUName = "HC32IV01J8TA";
        public static string[] FrequecyList = { "1000000", "256000", "128000", "115200", "76800", "38400", "19200", "9600" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512-byte pages times 128 pages gives 65536 bytes, which is the 64K in FlashSize;
        /// changing one of these three without the others leaves them inconsistent.
        /// </summary>
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static int BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc006";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Wiring prompt pairing each chip pin with a serial-module pin; the MODE pin is tied to
        /// the chip's own VCC rather than to the module.
        /// </summary>
        public static string IspConnection =
                "请确认目标芯片与串口模块的连接：\r\n" +
                "MCU.VCC           <--->    串口模块.VCC\r\n" +
                "MCU.GND           <--->    串口模块.GND\r\n" +
                "MCU.TXD(PA09/PA14)<--->    串口模块.RXD\r\n" +
                "MCU.RXD(PA10/PA13)<--->    串口模块.TXD\r\n" +
                "MCU.MODE          <--->    MCU.VCC\r\n";

        /// <summary>
        /// Subscribes to MainForm.MainForm1's events, so that instance must already exist; each new
        /// instance adds another subscription and would start the sequence once more per event.
        /// </summary>
        public Hc32Iv01J8taProfile()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        /// <summary>
        /// Starts the read-back sequence on a new thread so the handler returns at once and the
        /// serial traffic runs off the raising thread.
        /// </summary>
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

        /// <summary>
        /// Reads flash back: connect, read protection state, unlock, load and start the RAM code,
        /// switch to the user's baud rate, then read. Any step returning nonzero ends the thread
        /// without calling ConnectFinish.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectCMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0)
                return;
            // Encrypted is cleared at the start and tested right after the protection read; when
            // set, the read stops with an error display instead of continuing.
            if (MainForm.MainForm1.Encrypted)
            {
                MainForm.MainForm1.LogInfo("MCU Flash被加密！");
                MainForm.MainForm1.RunErrorDisplay();
                return;
            }

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.Decrypt() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(0) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 10;
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;

            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            DateTime ConnectStartTime;
            ConnectStartTime = DateTime.Now;

            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectCMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.Decrypt() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(0) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 10;

            // The sequence runs the RAM checks and jump, then erase, blank check, program, verify
            // and protect. Protection is applied only after verify returned 0, and each AutoNum
            // call runs just before the pass it pairs with.
            if (MainForm.MainForm1.RamCheck(0x20001000) != 0)
                return;

            if (MainForm.MainForm1.WriteUpperRameCode() != 0)
                return;

            if (MainForm.MainForm1.RamJump(0) != 0)
                return;

            if (MainForm.MainForm1.RamCheck(0x20000000) != 0)
                return;

            if (MainForm.MainForm1.EraseProcess() != 0)
                return;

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

            string temp;
            // Elapsed seconds are cut, not rounded, to two decimals: "3.14159" has the dot at
            // index 1 and 1+3 < 7, so Substring(0, 4) gives "3.14"; "2.5" is left as is because 4
            // is not below its length 3.
            TimeSpan timeCost = DateTime.Now - ConnectStartTime;
            temp = (timeCost.TotalMilliseconds / 1000).ToString();
            int dotIndex = temp.IndexOf(".");
            if (dotIndex >= 0 && dotIndex + 3 < temp.Length)
                temp = temp.Substring(0, dotIndex + 3);
            MainForm.MainForm1.LogInfo("连接时间" + temp + "秒。");

            MainForm.MainForm1.ConnectFinish();
        }
    }
}
