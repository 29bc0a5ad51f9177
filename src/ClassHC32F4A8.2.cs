/*
 * Programs and reads back an HC32F4A8 over a serial link by calling MainForm1's step methods in a
 * fixed order. The constructor subscribes the instance to MainForm1's static OnUpload and
 * OnConnect events. Each handler ignores events for any other MCU name and starts a new thread for
 * a match. Both threads share the opening calls from ConnectL020CMD to SetBaudRate. Upload then
 * reads flash back, and connect erases, blank-checks, writes, verifies and encrypts. A nonzero
 * result from any step ends the thread at once, leaves the progress bar where it stopped and skips
 * ConnectFinish.
 */
using MainForm;
using System;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32F4A8
    {

        /// <summary>
        /// Both handlers compare this string to MCUArgs.TargetMCU.MCUName, so this exact string
        /// decides which events the class acts on.
        /// </summary>
        public static string MCUName = "HC32F4A8";

        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };

        public static string StartAddress = "00000000";

        /// <summary>
        /// Page geometry is kept as decimal strings: 8192 × 256 = 2,097,152 bytes, which matches
        /// the "2M" in FlashSize, so a change to one of these three needs the others to agree.
        /// </summary>
        public static string PageSize = "8192";

        public static string PageCount = "256";

        public static string FlashSize = "2M";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc037";

        public static UInt32 WritePacketSize = 512;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC            <--->    串口模块.VCC
MCU.GND            <--->    串口模块.GND
MCU.TXD(PA13,PB10) <--->    串口模块.RXD
MCU.RXD(PA14,PB11) <--->    串口模块.TXD
MCU.MODE           <--->    MCU.VCC
";


        public ClassHC32F4A8()
        {
            // Each constructed instance adds another handler to the static events, so two
            // instances would start two threads for one event.
            MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The thread is started and not joined, so the handler returns at once while the
                // serial work runs on its own.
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
            // Unlike ConnectThread, this path does not clear MainForm1.Encrypted before it starts.
            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL020CMD() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0)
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

            // The bar counts 0 to 4 over the opening steps and then jumps to 10 for the read
            // phase.
            MainForm1.ProgressBarvalue = 10;

            if (MainForm1.UploadCheckEncrypt() != 0)
            {
                return;
            }

            if (MainForm1.UploadReadProcess() != 0)
            {
                return;
            }
            // Reached only when every step above returned 0.
            MainForm1.ConnectFinish();
        }

        void ConnectThread()
        {
            // Cleared first so the shared flag does not carry over from an earlier run.
            MainForm1.Encrypted = false;

            DateTime dt1 = DateTime.Now;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL020CMD() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0)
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

            MainForm1.ProgressBarvalue++;
            if (MainForm1.EraseProcess() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;

            if (MainForm1.BlankCheckProcess() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 22;

            if (MainForm1.AutoNumWrite() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 25;
            // WriteProcess and VerifyProcess both get the same mode string, "Normal".
            if (MainForm1.WriteProcess("Normal") != 0)
            {
                return;
            }

            // 70 and 75 are written back to back, so the bar goes straight from the write share to
            // the verify share.
            MainForm1.ProgressBarvalue = 70;

            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 90;

            if (MainForm1.EncryptProcess("M020") != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 100;

            // Elapsed seconds with six decimals. The invariant culture guarantees the '.' that
            // IndexOf looks for, and Substring keeps two decimals by truncation: 3.456789 s gives
            // "3.456789", index 1, then "3.45".
            string timespan = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = timespan.IndexOf(".");

            MainForm1.LogInfo("连接时间" + timespan.Substring(0, index + 3) + "秒。");
            MainForm1.ConnectFinish();
        }
    }
}
