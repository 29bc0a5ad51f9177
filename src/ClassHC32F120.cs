/*
 * Holds the fixed parameters for one chip and runs its two serial sessions on worker threads. The
 * constructor hooks both handlers to the shared MainForm.MainForm1 events, and each handler starts
 * a thread only when the event's target name equals MCUName. Both thread bodies call MainForm1
 * steps in a fixed order: connect, load and run the RAM code, and switch the baud rate. After
 * that, one body reads the chip back, and the other erases, blank-checks, writes, verifies and
 * encrypts it. Each step returns an int, and the first nonzero result ends the thread before
 * ConnectFinish is called.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Threading;

namespace GARLATIX
{
    internal class ClassHC32F120
    {
        /// <summary>
        /// Both handlers compare this against MCUArgs.TargetMCU.MCUName with ordinal string
        /// equality. Only an exact match, case included, starts a thread, so the other chip classes
        /// ignore the same event.
        /// </summary>
        public static string MCUName = "HC32F120";
        /// <summary>
        /// Holds a single entry, the same value as BootloaderBaudrate below.
        /// </summary>
        public static string[] FrequecyList = { "1000000" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// Page size and count are kept as decimal strings; 512 × 128 = 65536 bytes, which agrees
        /// with FlashSize "64K".
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static int BootloaderBaudrate = 1000000;
        public static string RamCodeBinFile = "m_flash.hc012";
        public static uint WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与转接板的连接：\r\n" +
                                             "半双工：VCC,GND,TOOL0,NRST\r\n" +
                                             "全双工：VCC,GND,TXD,RXD,TOOL0,NRST\r\n";

        /// <summary>
        /// MainForm.MainForm1 must already exist when this runs, and every instance adds one more
        /// pair of handlers to the shared events.
        /// </summary>
        public ClassHC32F120()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        /// <summary>
        /// Runs on whatever thread raises OnUpload and returns at once, because the serial work
        /// happens on the new thread.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread uploadth = new Thread(UploadThread);
                uploadth.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread connth = new Thread(ConnectThread);
                connth.Start();
            }
        }

        /// <summary>
        /// Read-back path: it runs the same connect, RAM-code and baud-rate steps as ConnectThread,
        /// then an encryption status query and the read itself. Encrypted is not cleared here,
        /// unlike in ConnectThread.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;
            //链接
            if (MainForm.MainForm1.ConnectL012CMD() != 0) { return; }
            // Progress climbs by 1 after each of the first four steps, from 0 to 4.
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //下载Ram代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //写入Ram代码数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //执行Ram代码
            if (MainForm.MainForm1.ExecuteCMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //设置目标波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) { return; }

            // Replaces the 4 reached above with a fixed 10 once the baud switch has returned 0.
            MainForm.MainForm1.ProgressBarvalue = 10;
            //查询加密状态
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) { return; }
            //上传读取
            if (MainForm.MainForm1.UploadReadProcess() != 0) { return; }

            // Reached only when both upload steps return 0; any earlier nonzero result returns
            // without this call.
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Cleared at the start of every connect run, before any serial step.
            MainForm.MainForm1.Encrypted = false;
            // Marks the start of the span logged at the end, so the figure covers connection and
            // RAM-code setup as well as programming.
            DateTime time1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            //链接
            if (MainForm.MainForm1.ConnectL012CMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //下载Ram代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //写入Ram代码数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //执行Ram代码
            if (MainForm.MainForm1.ExecuteCMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //设置目标波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) { return; }

            MainForm.MainForm1.ProgressBarvalue = 10;
            //擦除命令+擦除命令数据
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            // Progress is 11 on entry (10 plus the increment above) and becomes 12 after a
            // successful erase. Erase and blank check both finish before AutoNumWrite and the
            // write.
            if (MainForm.MainForm1.EraseProcess() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //空检查
            if (MainForm.MainForm1.BlankCheckProcess() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 22;
            //自动生成随机密钥
            if (MainForm.MainForm1.AutoNumWrite() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 25;
            //Main区数据写入
            if (MainForm.MainForm1.WriteProcess("M012") != 0) { return; }
            // 70 and 75 are set back to back, with no step between them in this flow.
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            //Main区数据校验
            if (MainForm.MainForm1.VerifyProcess("M012") != 0) { return; }
            // EncryptProcess is reached only after VerifyProcess returned 0, so a failed verify
            // stops the run before it.
            MainForm.MainForm1.ProgressBarvalue = 90;
            //加密
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Formats elapsed seconds with "F6" in the invariant culture, which always uses '.' as
            // the separator, so IndexOf below never returns -1; for example, 12.3456789 s becomes
            // "12.345679".
            string strVaule = ((DateTime.Now - time1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int dotIndex = strVaule.IndexOf(".");
            // Substring cuts to two decimals without rounding: for "12.345679", dotIndex is 2 and
            // length 5 gives "12.34".
            MainForm.MainForm1.LogInfo("连接时间" + strVaule.Substring(0, dotIndex + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();
        }
    }
}
