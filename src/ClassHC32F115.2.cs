/*
 * Handles the upload and connect events for one chip type and runs its programming sequence on a
 * worker thread through the shared MainForm.MainForm1 instance. The constructor registers both
 * handlers, and each handler starts a thread only when the event's TargetMCU.MCUName equals
 * MCUName. Both sequences begin with the chip-specific ConnectF115CMD step, then call the RAM-code
 * download and execute steps and switch baud rate. Upload then checks encryption and reads back,
 * while connect erases, blank-checks, writes generated numbers, programs, verifies and encrypts in
 * "M012" mode. Each step's nonzero result ends the thread without ConnectFinish.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    class ClassHC32F115
    {
        public static string MCUName = "HC32F115";
        /// <summary>
        /// Only one rate is offered, and it equals BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = new[] { "500000" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 512 × 128 = 65536 bytes, which equals FlashSize, 64K.
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static int BootloaderBaudrate = 500000;
        public static string RamCodeBinFile = "m_flash.hc041";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// The wiring text has two variants: a single-wire layout using the DIO line, and a
        /// full-duplex layout that adds separate TX and RX lines.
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
                                             "MCU.VCC           <--->    XHLink.3V3\r\n" +
                                             "MCU.GND           <--->    XHLink.GND\r\n" +
                                             "MCU.RST           <--->    XHLink.RST\r\n" +
                                             "MCU.TOOL0(P40)    <--->    XHLink.DIO\r\n" +
                                             "MCU.TOOLTxD(P12)  <--->    XHLink.RX\r\n" +
                                             "MCU.TOOLRxD(P11)  <--->    XHLink.TX\r\n";

        public ClassHC32F115()
        {
            // Each construction adds another pair of handlers on MainForm.MainForm1, which must
            // already exist.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The work runs off the event's calling thread; the handler does not wait for it.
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
            // Both sequences use this connect variant instead of ConnectCMD. On failure the thread
            // returns with progress still at 0.
            if (MainForm.MainForm1.ConnectF115CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The constant 0x20000000 is passed to the download command; the first file passes a
            // different value here.
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The user-selected BaudRate is applied only after the executed code is running;
            // progress is then forced to 10, whatever count it had reached.
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // The upload path stops after reading; nothing is erased or written.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Clearing Encrypted first makes each connect start from a known state.
            MainForm.MainForm1.Encrypted = false;
            DateTime start = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectF115CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // Blank check follows erase directly; there is no eight-byte block write in this
            // sequence.
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            // 自动生成CRC校验码和序列号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // The write, verify and encrypt steps all take the same mode string, so changing it in
            // one place alone would mix modes within one session.
            if (MainForm.MainForm1.WriteProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            // Progress moves from 70 to 75 with no step between.
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // TotalMilliseconds / 1000 gives seconds as a double, formatted with six decimals and
            // a '.' separator whatever the system culture.
            String ElapsedSeconds = ((DateTime.Now-start).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = ElapsedSeconds.IndexOf(".");
            // Cutting at index + 3 truncates to two decimals: 45.129999 is shown as "45.12".
            MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, (index + 3)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
