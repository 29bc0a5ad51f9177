/*
 * Programs and reads back the HC32F4A0xIxx and HC32F4A2xIxx parts through MainForm1's serial step
 * methods. The constructor attaches the instance to MainForm1's OnUpload and OnConnect. Each
 * handler acts only on events whose target name equals MCUName, and runs the job on a new thread.
 * Both jobs first connect, download and execute the ram code, and switch to MainForm1.BaudRate.
 * Upload then checks encryption and reads flash back. Connect goes on through erase, blank check,
 * write, verify and encrypt. A nonzero return from any step stops the thread there, with no
 * ConnectFinish.
 */
using static GARLATIX.MainForm;
using System;
using System.Threading;

namespace GARLATIX
{
    class Hc32F4A0IxxProgrammer
    {

        /// <summary>
        /// Two part families share one name string, and the handlers compare it whole, so the
        /// event's target name must be this full slash-joined text.
        /// </summary>
        public static string MCUName = "HC32F4A0xIxx/HC32F4A2xIxx";

        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };

        public static string StartAddress = "00000000";

        public static string PageSize = "8192";

        /// <summary>
        /// 8192 × 256 = 2,097,152 bytes, the "2M" of FlashSize.
        /// </summary>
        public static string PageCount = "256";

        public static string FlashSize = "2M";

        public static int BootloaderBaudrate = 115200;

        /// <summary>
        /// Same ram-code file as Hc32F4A0GxxProgrammer; only the page count and flash size differ
        /// between the two classes.
        /// </summary>
        public static string RamCodeBinFile = "m_flash.hc020";

        public static UInt32 WritePacketSize = 512;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC            <--->    串口模块.VCC
MCU.GND            <--->    串口模块.GND
MCU.TXD(PA13,PB10) <--->    串口模块.RXD
MCU.RXD(PA14,PB11) <--->    串口模块.TXD
MCU.MODE           <--->    MCU.VCC
";


        public Hc32F4A0IxxProgrammer()
        {
            MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        /// <summary>
        /// Events naming another MCU fall through with no effect.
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

        void UploadThread()
        {
            // Encrypted is not reset on this path, unlike ConnectThread.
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

            // The bar goes 0 to 4 over the opening calls, then to 10 before the read.
            MainForm1.ProgressBarvalue = 10;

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
            // Reset first so a flag left by a previous run does not affect this one.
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

            // 22 is written after the blank check with no steps counted between 12 and 22.
            MainForm1.ProgressBarvalue = 22;

            if (MainForm1.AutoNumWrite() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue = 25;
            // WriteProcess and VerifyProcess both run with the "Normal" mode string.
            if (MainForm1.WriteProcess("Normal") != 0)
            {
                return;
            }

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

            // Seconds with six decimals in the invariant culture, then cut after two: 0.5 s gives
            // "0.500000", index 1, "0.50".
            string timespan = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = timespan.IndexOf(".");

            MainForm1.LogInfo("连接时间" + timespan.Substring(0, index + 3) + "秒。");
            MainForm1.ConnectFinish();
        }

    }
}
