/*
 * Ties the chip named by MCUName to the shared main form's read-back and programming events,
 * running each on its own thread. Both runs connect with ConnectF115CMD, announce RAM code at
 * 0x20000000, send it with the form's Crystal value, execute it and then raise the link to the
 * user's BaudRate. Upload checks the lock state and reads the flash back. Connect erases,
 * blank-checks, writes, verifies and locks using the "M012" mode string. A nonzero return from any
 * step ends the thread immediately, so ConnectFinish and the timing log happen only after full
 * success.
 */
using System;
using System.Linq;

namespace GARLATIX
{
    class ClassHC32F115
    {
        public static string MCUName = "HC32F115";
        /// <summary>
        /// Only one rate is offered, equal to BootloaderBaudrate, so the user has nothing else to
        /// choose.
        /// </summary>
        public static string[] FrequecyList = new string[] { "500000" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 128 pages of 512 bytes gives 65536 bytes, the 64K in FlashSize.
        /// </summary>
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static int BootloaderBaudrate = 500000;
        public static string RamCodeBinFile = "m_flash.hc041";
        /// <summary>
        /// Write packets are the same size as one page.
        /// </summary>
        public static UInt32 WritePacketSize = 512;
        /// <summary>
        /// Wiring text covers the adapter's own jumpers first, then two layouts. The half-duplex
        /// layout uses a single data line, and the full-duplex layout adds crossed TX and RX lines.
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
            "MCU.VCC           <--->    XHLink.3V3\r\n" +
            "MCU.GND           <--->    XHLink.GND\r\n" +
            "MCU.RST           <--->    XHLink.RST\r\n" +
            "MCU.TOOL0(P40)    <--->    XHLink.DIO\r\n" +
            "MCU.TOOLTxD(P12)  <--->    XHLink.RX\r\n" +
            "MCU.TOOLRxD(P11)  <--->    XHLink.TX\r\n";

        public ClassHC32F115()
        {
            // Each construction adds another subscription, so a single instance per chip class
            // keeps one thread per request.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            // The name check filters out events meant for other chip classes, since all of them
            // subscribe.
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F115.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(UploadThread);
                thread.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F115.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(ConnectThread);
                thread.Start();
            }
        }

        private void UploadThread()
        {
            // 下载上位机需要的RamCode
            MainForm.MainForm1.ProgressBarvalue = 0;
            // 连接F115的CMD命令
            if (MainForm.MainForm1.ConnectF115CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  下载RamCode 数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;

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
            // Connect starts every run with Encrypted cleared and records the start time for the
            // final log.
            MainForm.MainForm1.Encrypted = false;
            DateTime dt1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            // 连接F115的CMD命令
            if (MainForm.MainForm1.ConnectF115CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  下载RamCode 数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;

            MainForm.MainForm1.ProgressBarvalue++;

            //执行RamCode!!!!
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //设置波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Progress shows 10, then 11, then 12 after erase, and is set to 22 after the blank
            // check.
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
            if (MainForm.MainForm1.WriteProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;


            // No step runs between these two marks; progress moves straight from 70 to 75.
            MainForm.MainForm1.ProgressBarvalue = 75;

            //成功写入Flash，进行数据校验
            if (MainForm.MainForm1.VerifyProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //加密
            if (MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            //写入完成
            TimeSpan ts = DateTime.Now - dt1;
            // Trims to two decimals; for example, 3.14159 gives idex 1, and Substring(0, 4) yields
            // "3.14".
            string interval = (ts.TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int idex = interval.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + interval.Substring(0, Math.Min(idex + 3, interval.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }

    }
}
