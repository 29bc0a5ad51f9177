/*
 * Runs an in-system programming session for one chip type by driving the shared MainForm.MainForm1
 * instance, which holds the serial port, the progress value and every protocol step. The
 * constructor subscribes to the form's upload and connect events. Each handler compares the
 * event's target name with MCUName and, on a match, runs the matching sequence on a new thread.
 * Both sequences connect, call the RAM-code download and execute steps, and switch baud rate.
 * Upload then reads the chip back, while connect erases, blank-checks, writes an eight-byte block,
 * programs, verifies and encrypts. Any nonzero step result ends the thread before ConnectFinish.
 */
using System;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace GARLATIX
{
    class ClassHC32D391
    {
        /// <summary>
        /// Every registered chip class receives each event, so this exact string is what selects
        /// this class; it must equal the TargetMCU.MCUName that the form sends.
        /// </summary>
        public static string MCUName = "HC32D391";
        public static string[] FrequecyList = new[] { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// With PageCount this gives 8192 × 64 = 524288 bytes, which equals FlashSize, 512K = 512 ×
        /// 1024; both are strings, so their users must parse them.
        /// </summary>
        public static string PageSize = "8192";
        public static string PageCount = "64";
        public static string FlashSize = "512K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc010";
        public static uint WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
                                             "MCU.MODE          <--->    MCU.GND\r\n";

        /// <summary>
        /// MainForm.MainForm1 must already be assigned. Each instance adds its own pair of
        /// handlers, so constructing this class twice would start two threads for one matching
        /// event.
        /// </summary>
        public ClassHC32D391()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The handler returns at once and leaves the event's caller free. A new Thread is
                // a foreground thread by default, so the process stays alive until the sequence
                // returns.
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
            // Progress rises by one per setup step, from 0 to 4, then jumps to 10 once the
            // baud-rate switch succeeds.
            MainForm.MainForm1.ProgressBarvalue = 0;
            // A nonzero result returns without calling ConnectFinish, so a failed step never
            // reports completion.
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The rate comes from the form's BaudRate setting rather than from BootloaderBaudrate,
            // and it is applied only after ExecuteCMD succeeds.
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Upload only checks the encryption state and reads back; it never erases or writes.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Resetting the flag first keeps a value left by an earlier session out of this one.
            MainForm.MainForm1.Encrypted = false;
            DateTime start = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0) return;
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
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            // The block holds four fixed bytes, then the low and high bytes of DisorderEx, then
            // two 0xFF. The casts keep only its low 16 bits, so DisorderEx 0x1234 puts 0x34 and
            // 0x12 at positions 4 and 5.
            byte[] DisorderBytes = new byte[] { 0x63, 0x78, 0x77, 0x40, (byte)MainForm.MainForm1.DisorderEx, (byte)(MainForm.MainForm1.DisorderEx >> 8), 0xFF, 0xFF };
            // BitConverter.GetBytes(0x418) yields four bytes in the machine's byte order, which is
            // 18 04 00 00 on little-endian hardware.
            if (MainForm.MainForm1.WriteDisorderProcess(BitConverter.GetBytes(0x418), DisorderBytes) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.ClearCheckSumProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 24;
            // 自动生成CRC校验码和序列号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // The same "M010" mode string goes to write, verify and encrypt.
            if (MainForm.MainForm1.WriteProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // The milliseconds divided by 1000 give seconds. F6 with the invariant culture always
            // uses '.' as the separator, so IndexOf finds it.
            String ElapsedSeconds = ((DateTime.Now - start).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = ElapsedSeconds.IndexOf(".");
            // Substring(0, index + 3) keeps two decimals by cutting, not rounding. For 3.456789
            // the index is 1, so the length is 4 and the text is "3.45".
            MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, (index + 3)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
