/*
 * Registers the HC32F334xAxx profile on the form's shared Connect and Upload events, and starts a
 * new thread only when the event's target name equals MCUName. Both threads share a preamble:
 * ConnectM021CMD, RAM code download and execute, then SetBaudRate. During the preamble, progress
 * rises from 0 to 4 and is then set to 10. After that, Connect erases, blank-checks, writes,
 * verifies and protects the flash, while Upload checks protection and reads the flash back. A
 * nonzero return from any MainForm1 step ends the thread without ConnectFinish.
 */
using System;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX {
    internal class Hc32F334xAProfile {
        public static string MCUName = "HC32F334xAxx";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "4096";
        /// <summary>
        /// Page size times page count gives the flash size: 4096 × 32 = 131072 bytes, which matches
        /// FlashSize "128K". Each page holds 4096 / 512 = 8 write packets.
        /// </summary>
        public static string PageCount = "32";
        public static string FlashSize = "128K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc039";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Help text for a serial-module hookup. Unlike the HC32F160 and HC32F175 text, it lists no
        /// reset line, and MODE is tied to VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC                <--->  串口模块.VCC\r\n" +
            "MCU.GND                <--->  串口模块.GND\r\n" +
            "MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD\r\n" +
            "MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD\r\n" +
            "MCU.MODE               <--->  MCU.VCC\r\n";

        public Hc32F334xAProfile() {
            // Each instance adds its own handlers to static events, so constructing this profile
            // twice would start two threads for each matching event.
            MainForm.MainForm1.OnUpload += this.OnUpload;
            MainForm.MainForm1.OnConnect += this.OnConnect;
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            // Every subscribed profile receives every raised event, so this name comparison is the
            // only thing that picks the chip.
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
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
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectM021CMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            // Passes MainForm1.Crystal rather than the fixed 10000000 that the HC32F160 profiles
            // use.
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.ExecuteCMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0)
                return;
            MainForm1.ProgressBarvalue = 10;
            // Encrypted is not cleared in this path before the protection check.
            if (MainForm1.UploadCheckEncrypt() != 0)
                return;
            if (MainForm1.UploadReadProcess() != 0)
                return;
            MainForm1.ConnectFinish();
        }

        private void ConnectThread() {
            // Cleared at the start so that a value from an earlier run cannot carry into this one.
            MainForm1.Encrypted = false;
            DateTime starttime = DateTime.Now;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectM021CMD() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0)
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
            // "Normal" is passed to write and verify, while "M039" is passed to the protect step,
            // so the tags differ within one run.
            if (MainForm1.WriteProcess("Normal") != 0)
                return;
            MainForm1.ProgressBarvalue = 70;
            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != 0)
                return;
            MainForm1.ProgressBarvalue = 90;
            if (MainForm1.EncryptProcess("M039") != 0)
                return;
            MainForm1.ProgressBarvalue = 100;
            // Elapsed seconds are cut to at most two decimals. For "3.14159", dotIndex is 1, so 4
            // characters are kept, giving "3.14".
            string strtime = ((DateTime.Now - starttime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int dotIndex = strtime.IndexOf(".");
            MainForm1.LogInfo("连接时间" + strtime.Substring(0, Math.Min(dotIndex + 3, strtime.Length)) + "秒。");
            MainForm1.ConnectFinish();
        }
    }
}
