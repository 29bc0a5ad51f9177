/*
 * Programs and reads back HC32F4A0xGxx parts by calling MainForm1's serial step methods in a set
 * order. The constructor hooks the instance to MainForm1's OnUpload and OnConnect events. A
 * handler runs only when the event names this class's MCUName, and it then moves the work to a
 * fresh thread. Both threads open with connect, ram-code download and execute, and a switch to
 * MainForm1.BaudRate. Upload then checks encryption and reads back. Connect erases, blank-checks,
 * writes, verifies and encrypts. Any nonzero step result returns from the thread immediately, so
 * ConnectFinish is reached only on full success.
 */
using static GARLATIX.MainForm;
using System;
using System.Threading;

namespace GARLATIX
{
    class Hc32F4A0GxxProgrammer
    {

        /// <summary>
        /// Events are matched on this exact string, so a change here must match the name the target
        /// MCU carries in MCUEventArgs.
        /// </summary>
        public static string MCUName = "HC32F4A0xGxx";

        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };

        public static string StartAddress = "00000000";

        public static string PageSize = "8192";

        /// <summary>
        /// 8192 × 128 = 1,048,576 bytes, matching FlashSize "1M". Hc32F4A0IxxProgrammer has twice
        /// the page count and loads the same RamCodeBinFile.
        /// </summary>
        public static string PageCount = "128";

        public static string FlashSize = "1M";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc020";

        public static UInt32 WritePacketSize = 512;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC            <--->    串口模块.VCC
MCU.GND            <--->    串口模块.GND
MCU.TXD(PA13,PB10) <--->    串口模块.RXD
MCU.RXD(PA14,PB11) <--->    串口模块.TXD
MCU.MODE           <--->    MCU.VCC
";


        public Hc32F4A0GxxProgrammer()
        {
            // Subscription happens per instance, so every instance created adds its own pair of
            // handlers to the static events.
            MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The new thread is never joined, so the event raiser is not held up by the serial
                // exchange.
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

            // MainForm1.Crystal is passed here, where Hc32Iv01J8TaProgrammer passes 0.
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

            // Only the upload path calls UploadCheckEncrypt, after the baud switch and before
            // UploadReadProcess.
            if (MainForm1.UploadCheckEncrypt() != 0)
            {
                return;
            }

            if (MainForm1.UploadReadProcess() != 0)
            {
                return;
            }
            MainForm1.ConnectFinish();
        }

        void ConnectThread()
        {
            // The shared flag is reset before any step, so a value left by an earlier run cannot
            // leak into this one.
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

            // 10 is raised to 11 before the erase and to 12 before the blank check, then set to
            // 22.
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
            if (MainForm1.WriteProcess("Normal") != 0)
            {
                return;
            }

            // 70 is overwritten by 75 with no step between them.
            MainForm1.ProgressBarvalue = 70;

            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 90;

            // The same "M020" argument as in ClassHC32F4A8.
            if (MainForm1.EncryptProcess("M020") != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 100;

            // The two-decimal cut of elapsed seconds relies on F6 and the invariant '.' separator:
            // 12.3456789 s becomes "12.345679", index 2, then "12.34".
            string timespan = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = timespan.IndexOf(".");

            MainForm1.LogInfo("连接时间" + timespan.Substring(0, index + 3) + "秒。");
            MainForm1.ConnectFinish();
        }
    }
}
