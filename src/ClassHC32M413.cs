/*
 * Runs the bootloader sequences for the HC32M413 target. It subscribes to the main form's upload
 * and connect events and acts only when the event's target name equals MCUName exactly. Each
 * accepted event starts a thread that calls step methods on MainForm.MainForm1 in a fixed order,
 * advancing the progress value and stopping at the first nonzero result without calling
 * ConnectFinish. Both paths open with ConnectF155CMD and download RAM code with a fixed 10000000
 * argument before switching the baud rate. Upload then checks protection and reads flash; connect
 * erases, blank-checks, writes and verifies with "Normal", protects with "M036" and logs the
 * elapsed time.
 */
using System;

namespace GARLATIX
{
    class ClassHC32M413
    {
        public static string MCUName = "HC32M413";
        public static string[] FrequecyList = new string[] { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 256 pages × 512 bytes = 131072 bytes, matching the 128K in FlashSize.
        /// </summary>
        public static string PageCount = "256";
        public static string FlashSize = "128K";
        /// <summary>
        /// 500000 is the second entry of FrequecyList.
        /// </summary>
        public static int BootloaderBaudrate = 500000;
        public static String RamCodeBinFile = "m_flash.hc036";
        public static uint WritePacketSize = 512;

        /// <summary>
        /// Wiring text listing pin pairs for a half-duplex link and for a full-duplex link.
        /// </summary>
        public static string IspConnection = "请确认XHLink的连接：\r\n" +
                                     "J6.ISP            <--->    J6.GND\r\n" +
                                     "J6.3V3            <--->    J6.VCC\r\n" +
                                     "请确认目标芯片与XHLink的连接：\r\n" +
                                     "半双工：\r\n" +
                                     "MCU.VCC           <--->    XHLink.3V3\r\n" +
                                     "MCU.GND           <--->    XHLink.GND\r\n" +
                                     "MCU.RST           <--->    XHLink.RST\r\n" +
                                     "MCU.TOOL0/MD(P50) <--->    XHLink.DIO\r\n" +
                                     "全双工：\r\n" +
                                     "MCU.VCC                      <--->    XHLink.3V3\r\n" +
                                     "MCU.GND                      <--->    XHLink.GND\r\n" +
                                     "MCU.RST                      <--->    XHLink.RST\r\n" +
                                     "MCU.TOOL0/MD(P50)            <--->    XHLink.DIO\r\n" +
                                     "MCU.TOOLTxD(PB6)/SWDIO(PB2)  <--->    XHLink.RX\r\n" +
                                     "MCU.TOOLRxD(PB7)/SWCLK(PB1)  <--->    XHLink.TX\r\n";

        /// <summary>
        /// MainForm.MainForm1 must be assigned before construction; the handlers stay attached with
        /// no removal here.
        /// </summary>
        public ClassHC32M413()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // Runs off the event's thread so the handler returns immediately; the new thread
                // is not tracked or joined.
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
            if (MainForm.MainForm1.ConnectF155CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // A fixed 10000000 is passed here rather than the form's Crystal value.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // UploadCheckEncrypt must return zero before UploadReadProcess reads any flash.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        void ConnectThread()
        {
            // Cleared at the start of connect so a value left by an earlier run does not carry
            // into this one.
            MainForm.MainForm1.Encrypted = false;
            System.DateTime ConnectTime = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectF155CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Progress: 11 before erase, 12 before blank check, then 22, 25, 70 and 75, 90 and
            // 100.
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // Write and verify use the "Normal" tag while protection uses "M036"; each tag is
            // passed through to MainForm.
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M036") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Invariant culture keeps "." as the separator for IndexOf; index + 3 keeps two
            // decimals without rounding, e.g. 0.987654 s logs "0.98".
            string costTime = ((System.DateTime.Now - ConnectTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = costTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + costTime.Substring(0, index + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
