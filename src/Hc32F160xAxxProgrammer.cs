/*
 * Handles one chip type's upload and connect requests from the shared form by running a fixed
 * chain of MainForm.MainForm1 steps on a worker thread. The constructor subscribes both handlers,
 * and a handler acts only when the event's TargetMCU.MCUName equals MCUName. Setup connects with
 * ConnectF160CMD, calls the download and execute steps with a constant 10000000 for the data step,
 * and switches to the form's BaudRate. Upload then reads back, while connect erases, blank-checks,
 * writes generated numbers, and programs, verifies and encrypts with the "M012" mode string. Any
 * nonzero step result stops the chain before ConnectFinish.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    class Hc32F160xAxxProgrammer
    {
        public static string MCUName = "HC32F160xAxx";
        /// <summary>
        /// Two rates are listed; the second equals BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = new[] { "1000000","115200" };            
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512 × 258 = 132096 bytes = 129 × 1024, which matches FlashSize, 129K; this page count is
        /// not a power of two.
        /// </summary>
        public static string PageCount = "258";
        public static string FlashSize = "129K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc023";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// The wiring text shows single-wire and two-wire layouts side by side in two columns.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与XHSC DAP的连接：\r\n" +
                                             "UART单线：                          |        UART双线：\r\n" +
                                             "MCU.VCC        <---> DAP.VCC        |        MCU.VCC          <---> DAP.VCC\r\n" +
                                             "MCU.GND        <---> DAP.GND        |        MCU.GND          <---> DAP.GND\r\n" +
                                             "MCU.TOOL0(P40) <---> DAP.DIO(TOOL0) |        MCU.TOOL0(P40)   <---> DAP.DIO(TOOL0)\r\n" +
                                             "MCU.RST        <---> DAP.RST        |        MCU.RST          <---> DAP.RST\r\n" +
                                             "DAP.ISP        <---> DAP.GND        |        MCU.TOOLRxD(P11) <---> DAP.TX\r\n"+
                                             "                                    |        MCU.TOOLTxD(P12) <---> DAP.RX\r\n"+
                                             "                                    |        DAP.ISP          <---> DAP.GND";
        public Hc32F160xAxxProgrammer()
        {
            // The handlers are added to the form's events, so MainForm.MainForm1 must exist first;
            // a second instance would add duplicates.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The sequence runs on a new foreground thread, leaving the event's caller
                // unblocked.
                Thread UploadThreadV = new Thread(UploadThread);
                UploadThreadV.Start();
            }
        }

        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnectThreadV = new Thread(ConnectThread);
                ConnectThreadV.Start();
            }
        }

        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Both sequences start with this connect variant; its failure leaves progress at 0.
            if (MainForm.MainForm1.ConnectF160CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // A constant 10000000 is passed here, not the form's Crystal value.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // After the four increments (progress 4), success sets progress straight to 10.
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Upload stops after the encryption check and the read-back.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Encrypted is reset before any step so each connect starts cleared.
            MainForm.MainForm1.Encrypted = false;
            DateTime start = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectF160CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // Blank check runs directly after erase; progress is then fixed at 22.
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            // 自动生成CRC校验码和序列号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // The same "M012" string is passed to write, verify and encrypt.
            if (MainForm.MainForm1.WriteProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            // Verify runs right after write; progress 70 and 75 are set with nothing between them.
            if (MainForm.MainForm1.VerifyProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            // A failed encrypt returns at progress 90, so no time is logged and ConnectFinish is
            // not called.
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // The invariant-culture "F6" format guarantees a '.' in the text for IndexOf to find.
            String ElapsedSeconds = ((DateTime.Now - start).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = ElapsedSeconds.IndexOf(".");
            // Two decimals are kept by truncation: 2.009999 is logged as "2.00".
            MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, (index + 3)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
