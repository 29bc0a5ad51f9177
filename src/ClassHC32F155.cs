/*
 * Hooks the chip named by MCUName into the main form's read-back and programming events, starting
 * a thread for each. The link is opened with ConnectF155CMD and RAM code is loaded at 0x20000000,
 * with a fixed 10000000 passed where other families pass Crystal. The RAM code is then executed
 * and the speed raised to BaudRate. Upload checks the lock state and reads the flash back, while
 * Connect erases, blank-checks, writes and verifies with "Normal" and locks with "M012". Every
 * step must return 0 or the thread ends, so ConnectFinish and the timing log only follow success.
 */
using System;
using System.Linq;

namespace GARLATIX
{
    class ClassHC32F155
    {
        public static string MCUName = "HC32F155";
        /// <summary>
        /// Only one rate is offered, the same as BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = new string[] { "500000" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512 pages of 512 bytes gives 262144 bytes, the 256K in FlashSize.
        /// </summary>
        public static string PageCount = "512";
        public static string FlashSize = "256K";
        public static int BootloaderBaudrate = 500000;
        public static string RamCodeBinFile = "m_flash.hc042";
        public static UInt32 WritePacketSize = 512;
        /// <summary>
        /// In the full-duplex layout each data line lists two pin names: P12 or P51 goes to the
        /// adapter's RX, and P11 or P50 goes to TX.
        /// </summary>
        public static string IspConnection = "请确认XHLink的连接：\r\n" +
            "J6.ISP            <--->    J6.GND\r\n" +
            "J2.3V3            <--->    J2.VCC\r\n" +
            "请确认目标芯片与XHLink的连接：\r\n" +
            "半双工：\r\n" +
            "MCU.VCC           <--->    XHLink.3V3\r\n" +
            "MCU.GND           <--->    XHLink.GND\r\n" +
            "MCU.RST           <--->    XHLink.RST\r\n" +
            "MCU.TOOL0(P40)    <--->    XHLink.DIO\r\n" +
            "全双工：\r\n" +
            "MCU.VCC                      <--->    XHLink.3V3\r\n" +
            "MCU.GND                      <--->    XHLink.GND\r\n" +
            "MCU.RST                      <--->    XHLink.RST\r\n" +
            "MCU.TOOL0(P40)               <--->    XHLink.DIO\r\n" +
            "MCU.TOOLTxD(P12)/SWDIO(P51)  <--->    XHLink.RX\r\n" +
            "MCU.TOOLRxD(P11)/SWCLK(P50)  <--->    XHLink.TX\r\n";

        public ClassHC32F155()
        {
            // Each instance adds its own subscriptions, so there should be one instance per chip
            // class.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F155.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(UploadThread);
                thread.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F155.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(ConnectThread);
                thread.Start();
            }
        }

        private void UploadThread()
        {
            // 下载上位机需要的RamCode
            MainForm.MainForm1.ProgressBarvalue = 0;
            // 连接F155的CMD命令
            if (MainForm.MainForm1.ConnectF155CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  下载RamCode 数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;

            MainForm.MainForm1.ProgressBarvalue++;

            //执行RamCode!!!!
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //设置波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // 上传数据
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;

            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        



        private void ConnectThread()
        {
            // Clears Encrypted and records the start time for the final log.
            MainForm.MainForm1.Encrypted = false;
            DateTime dt1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            // 连接F155的CMD命令
            if (MainForm.MainForm1.ConnectF155CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  下载RamCode 数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;

            MainForm.MainForm1.ProgressBarvalue++;

            //执行RamCode!!!!
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //设置波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Progress shows 10, 11, then 12 after erase, and is set to 22 after the blank check.
            MainForm.MainForm1.ProgressBarvalue++;

            //擦除
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //空片检查
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;

            //自动烧录
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            //写入
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;


            // No step runs between these marks; progress goes straight from 70 to 75.
            MainForm.MainForm1.ProgressBarvalue = 75;

            //成功写入Flash，进行数据校验
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //加密
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            //写入完成
            TimeSpan ts = DateTime.Now - dt1;
            // Trims to two decimals; for example, 0.5 is written "0.500000", gives idex 1, and
            // Math.Min(4, 8) keeps "0.50".
            string interval = (ts.TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int idex = interval.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + interval.Substring(0, Math.Min(idex + 3, interval.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
