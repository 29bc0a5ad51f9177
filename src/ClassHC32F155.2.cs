/*
 * Registers with the shared form and, when an upload or connect event names this chip, runs the
 * matching step sequence on a new thread. Every step is a call on MainForm.MainForm1 whose nonzero
 * result ends the sequence early, and ConnectFinish is reached only if all steps pass. The setup
 * phase uses the ConnectF155CMD connect variant and a constant 10000000 in the RAM-code data step,
 * so the form's Crystal value is not used. Connect then writes and verifies in "Normal" mode but
 * encrypts in "M012" mode.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    class ClassHC32F155
    {
        public static string MCUName = "HC32F155";
        /// <summary>
        /// A single rate is offered, equal to BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = new[] { "500000" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512 × 512 = 262144 bytes, which equals FlashSize, 256K = 256 × 1024.
        /// </summary>
        public static string PageCount = "512";
        public static string FlashSize = "256K";
        public static int BootloaderBaudrate = 500000;
        public static string RamCodeBinFile = "m_flash.hc042";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// The full-duplex wiring lists alternative pin names on the TX and RX lines.
        /// </summary>
        public static string IspConnection = "请确认XHLink的连接：\r\n" +
                                             "J6.ISP            <--->    J6.GND\r\n" +
                                             "J2.3V3            <--->    J2.VCC\r\n" +
                                             "请确认目标芯片与XHLink的连接：\r\n" +
                                             "半双工：\r\n" +
                                             "MCU.VCC           <--->    XHLink.3V3\r\n" +
                                             "MCU.GND           <--->    XHLink.GND\r\n" +
                                             "MCU.RST           <--->    XHLink.RST\r\n" +
                                             "MCU.TOOL0(P40)    <--->    XHLink.DIO\r\n"+
                                             "全双工：\r\n" +
                                             "MCU.VCC                      <--->    XHLink.3V3\r\n" +
                                             "MCU.GND                      <--->    XHLink.GND\r\n" +
                                             "MCU.RST                      <--->    XHLink.RST\r\n" +
                                             "MCU.TOOL0(P40)               <--->    XHLink.DIO\r\n" +
                                             "MCU.TOOLTxD(P12)/SWDIO(P51)  <--->    XHLink.RX\r\n" +
                                             "MCU.TOOLRxD(P11)/SWCLK(P50)  <--->    XHLink.TX\r\n";

        public ClassHC32F155()
        {
            // MainForm.MainForm1 must be assigned first, and each extra instance adds another pair
            // of handlers.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The handler starts the work and returns; the thread is not tracked afterwards,
                // so nothing here can wait for or cancel it.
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
            // This connect variant is used by both sequences of this class.
            if (MainForm.MainForm1.ConnectF155CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // A constant 10000000 is passed instead of MainForm.MainForm1.Crystal, so changing the
            // crystal setting has no effect on this step.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // BaudRate comes from the form, and progress is forced to 10 on success, whatever the
            // count after four increments (4).
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // The upload path reads only, after the encryption check.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Encrypted is cleared at the start of each connect session.
            MainForm.MainForm1.Encrypted = false;
            DateTime start = DateTime.Now;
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
            MainForm.MainForm1.ProgressBarvalue++;
            // Erase must succeed before blank check; a failure leaves progress at 11.
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            // 自动生成CRC校验码和序列号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // Write and verify use "Normal", while the encrypt step below uses "M012"; the two
            // strings are independent arguments.
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            // 70 and 75 are set back to back with no step between.
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            // A failure here returns with progress at 90 and no elapsed-time log.
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Seconds are formatted with six decimals and a '.' separator regardless of the system
            // culture.
            String ElapsedSeconds = ((DateTime.Now - start).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = ElapsedSeconds.IndexOf(".");
            // Substring keeps the integer part and two decimals; 120.5 formats as "120.500000" and
            // is logged as "120.50".
            MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, (index + 3)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
