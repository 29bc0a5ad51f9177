/*
 * Runs the bootloader sequences for the HC32M120 target. It is keyed off the main form's upload
 * and connect events and acts only on an exact MCUName match. Each accepted event starts a thread
 * that calls step methods on MainForm.MainForm1 in order and stops at the first nonzero result.
 * Upload does its own connect, downloads and starts RAM code, changes the baud rate, checks
 * protection and reads flash. Connect repeats the setup, then erases, blank-checks, writes,
 * verifies and protects using the "M012" tag before logging the elapsed time.
 */
using System;

namespace GARLATIX
{
    class ClassHC32M120
    {
        public static string MCUName = "HC32M120";
        public static string[] FrequecyList = new string[] { "1000000" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 64 pages × 512 bytes = 32768 bytes, the 32K in FlashSize.
        /// </summary>
        public static string PageCount = "64";
        public static string FlashSize = "32K";
        /// <summary>
        /// The bootloader rate equals the list's only entry, 1000000.
        /// </summary>
        public static int BootloaderBaudrate = 1000000;
        public static String RamCodeBinFile = "m_flash.hc013";
        public static uint WritePacketSize = 512;

        public static string IspConnection = "请确认目标芯片与转接板的连接：\r\n" +
                                             "半双工：VCC,GND,TOOL0,NRST\r\n" +
                                             "全双工：VCC,GND,TXD,RXD,TOOL0,NRST\r\n";

        /// <summary>
        /// The handlers stay attached with no removal here; MainForm.MainForm1 must exist before
        /// this runs.
        /// </summary>
        public ClassHC32M120()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            // Only an exact, case-sensitive match on "HC32M120" starts a thread; events for other
            // targets pass through.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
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
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL012CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The form's Crystal value is handed to the RAM-code data step, where the other HC32M
            // targets pass a constant.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // UploadCheckEncrypt runs before any flash is read; a nonzero result ends the upload
            // there.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        void ConnectThread()
        {
            // Cleared at the start of connect so only steps of this run can set it.
            MainForm.MainForm1.Encrypted = false;
            System.DateTime ConnectTime = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL012CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Progress goes 10, then 11 before erase and 12 before blank check, then fixed
            // milestones 22, 25, 70 and 75, 90 and 100.
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Invariant "F6" text is cut two digits after the point without rounding, e.g.
            // 12.3456789 s logs "12.34".
            string costTime = ((System.DateTime.Now - ConnectTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = costTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + costTime.Substring(0, index + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
