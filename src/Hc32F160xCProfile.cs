/*
 * Registers a profile for the HC32F160xCxx chip on the form's shared Connect and Upload events.
 * The constructor hooks both static events, and each handler starts a new thread only when the
 * event's target name equals MCUName. Both threads share a preamble through MainForm1: connect,
 * download the RAM code, execute it, then SetBaudRate. After that, Connect erases, blank-checks,
 * writes, verifies and protects the flash, while Upload checks protection and reads the flash
 * back. Each MainForm1 step returns zero on success, and any other value ends the thread at once,
 * so ConnectFinish is never reached.
 */
using System;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX {
    internal class Hc32F160xCProfile {
        public static string MCUName = "HC32F160xCxx";
        public static string[] FrequecyList = { "1000000", "115200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// Page size times page count gives the flash size: 512 × 514 = 263168 bytes, which is 257
        /// × 1024 and matches FlashSize "257K".
        /// </summary>
        public static string PageCount = "514";
        public static string FlashSize = "257K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc023";
        public static uint WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与XHSC DAP的连接：\r\n" +
            "UART单线：                          |        UART双线：\r\n" +
            "MCU.VCC        <---> DAP.VCC        |        MCU.VCC          <---> DAP.VCC\r\n" +
            "MCU.GND        <---> DAP.GND        |        MCU.GND          <---> DAP.GND\r\n" +
            "MCU.TOOL0(P40) <---> DAP.DIO(TOOL0) |        MCU.TOOL0(P40)   <---> DAP.DIO(TOOL0)\r\n" +
            "MCU.RST        <---> DAP.RST        |        MCU.RST          <---> DAP.RST\r\n" +
            "DAP.ISP        <---> DAP.GND        |        MCU.TOOLRxD(P11) <---> DAP.TX\r\n" +
            "                                    |        MCU.TOOLTxD(P12) <---> DAP.RX\r\n" +
            "                                    |        DAP.ISP          <---> DAP.GND";

        /// <summary>
        /// Each instance adds its own handlers to static events, and that subscription also keeps
        /// the instance reachable. Constructing this profile twice would start two threads for each
        /// matching event.
        /// </summary>
        public Hc32F160xCProfile() {
            MainForm.MainForm1.OnUpload += this.OnUpload;
            MainForm.MainForm1.OnConnect += this.OnConnect;
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            // Every subscribed profile receives every raised event, so this name comparison is the
            // only thing that picks the chip.
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                // The new thread is a foreground thread by default. The handler returns at once
                // and nothing waits for the thread to finish.
                Thread thUpload = new Thread(new ThreadStart(UploadThread));
                thUpload.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thConnect = new Thread(new ThreadStart(ConnectThread));
                thConnect.Start();
            }
        }
        private void UploadThread() {
            // Progress rises by one per preamble step, from 0 to 4, and is then set to 10 once
            // SetBaudRate succeeds.
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectF160CMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            // This profile passes the fixed 10000000, where the HC32F334 profiles pass
            // MainForm1.Crystal.
            if (MainForm1.DowanLoadRamCodeDate(10000000) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.ExecuteCMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0)
                return;
            MainForm1.ProgressBarvalue = 10;
            // Unlike ConnectThread, this method does not clear Encrypted before the check. A
            // nonzero result here stops UploadReadProcess from running.
            if (MainForm1.UploadCheckEncrypt() != 0)
                return;
            if (MainForm1.UploadReadProcess() != 0)
                return;
            MainForm1.ConnectFinish();
        }

        private void ConnectThread() {
            // Cleared at the start so that a value left by an earlier run cannot carry into this
            // one.
            MainForm1.Encrypted = false;
            DateTime starttime = DateTime.Now;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectF160CMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.DowanLoadRamCodeDate(10000000) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.ExecuteCMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0)
                return;
            MainForm1.ProgressBarvalue = 10;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.EraseProcess() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.BlankCheckProcess() != 0)
                return;
            MainForm1.ProgressBarvalue = 22;
            if (MainForm1.AutoNumWrite() != 0)
                return;
            MainForm1.ProgressBarvalue = 25;
            // "M012" is the tag passed to the shared write, verify and protect routines. The
            // HC32F334 profiles pass "Normal" and "M039" instead.
            if (MainForm1.WriteProcess("M012") != 0)
                return;
            MainForm1.ProgressBarvalue = 70;
            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("M012") != 0)
                return;
            MainForm1.ProgressBarvalue = 90;
            if (MainForm1.EncryptProcess("M012") != 0)
                return;
            MainForm1.ProgressBarvalue = 100;
            // Elapsed seconds are cut to at most two decimals. For "3.14159", dotIndex is 1, so 4
            // characters are kept, giving "3.14". 0.5 is written "0.500000" and logged as "0.50".
            string strtime = ((DateTime.Now - starttime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int dotIndex = strtime.IndexOf(".");
            MainForm1.LogInfo("连接时间" + strtime.Substring(0, Math.Min(dotIndex + 3, strtime.Length)) + "秒。");
            MainForm1.ConnectFinish();
        }
    }
}
