/*
 * Programs one chip family over a serial link by sequencing steps exposed on MainForm.MainForm1,
 * in response to the form's upload and connect events. The handlers start a worker thread only
 * when the event's MCU name matches MCUName. Unlike the other chip classes shown, both sequences
 * set the serial port rate from the form's Frequency before connecting, and they switch to a fixed
 * 230400 afterwards. The connect path adds an encryption check, a reset after erase and a
 * generated-number verify. A nonzero result from any step ends the thread without ConnectFinish.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    class ClassHC32F14xx8
    {
        public static string MCUName = "HC32F146x8/HC32M140x8";
        /// <summary>
        /// This list holds clock labels, not baud rates, including an "Internal CR" entry.
        /// </summary>
        public static string[] FrequecyList = new[] { 
            "Internal CR",  "4MHz", "6MHz", "8MHz", "10MHz", "12MHz", "16MHz","18MHz", "20MHz", "24MHz", "32MHz" 
        };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512 × 128 = 65536 bytes, which matches FlashSize, 64K.
        /// </summary>
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        /// <summary>
        /// This 9600 differs from the 230400 the sequences switch to after ExecuteCMD.
        /// </summary>
        public static int BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc001";
        public static uint WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(P11)      <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(P12)      <--->    串口模块.TXD\r\n" +
                                             "MCU.MODE          <--->    MCU.VCC\r\n";

        public ClassHC32F14xx8()
        {
            // The form instance must exist before construction, and repeated construction stacks
            // handlers.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The sequence runs on its own foreground thread, so closing the form does not cut
                // it short by itself.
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
            // The serial port's rate is set straight from the form's Frequency before the first
            // command, so the connect step runs at that rate.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // A fixed 230400 is used here; the form's BaudRate selection does not reach this
            // chip's sequences.
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Upload ends after the encryption check and read-back; no erase or write happens.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Encrypted is cleared before any step so an earlier session's value does not carry
            // over.
            MainForm.MainForm1.Encrypted = false;
            DateTime start = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Connect runs CheckEncrypt here, not the UploadCheckEncrypt used by the upload path,
            // before erasing.
            if (MainForm.MainForm1.CheckEncrypt() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // Reset comes between erase and blank check; progress is then set to 20, skipping the
            // values between.
            if (MainForm.MainForm1.MCUResetM002() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            // 自动生成CRC校验码和序列号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // The "Normal" mode string is passed to both write and verify.
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            // The generated numbers are verified after the full write and before the full verify.
            if (MainForm.MainForm1.AutoNumVerify() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            // EncryptProcess takes no mode string here, unlike the other chip classes' sequences.
            if (MainForm.MainForm1.EncryptProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // The invariant culture fixes '.' as the separator, which the IndexOf on the next line
            // depends on.
            String ElapsedSeconds = ((DateTime.Now - start).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = ElapsedSeconds.IndexOf(".");
            // Cutting at index + 3 keeps exactly two decimals without rounding, so 7.999999
            // becomes "7.99".
            MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, (index + 3)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
