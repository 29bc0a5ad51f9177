/*
 * Runs read-back and programming for the chip named by MCUName, whose flash is divided into 8 KB
 * sectors, on a new thread for each request from the shared main form. RAM code is loaded at
 * 0x1FFF8000, executed, and the link is raised to the user's BaudRate. Connect then erases and
 * blank-checks, writes an eight-byte record built from DisorderEx and clears a stored check value.
 * Only after that does it write, verify and lock with the "M010" mode string. A nonzero return
 * from any step ends the run without ConnectFinish.
 */
using System;
using System.Linq;
using System.Text;

namespace GARLATIX
{
    class ClassHC32D391
    {
        public static string MCUName = "HC32D391";
        /// <summary>
        /// Baud choices go up to 1000000; the pick arrives as BaudRate and is applied by
        /// SetBaudRate after the RAM code runs.
        /// </summary>
        public static string[] FrequecyList = new string[] { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "8192"; /*8KB一个扇区*/
        /// <summary>
        /// 64 sectors of 8192 bytes gives 524288 bytes, the 512K in FlashSize; these units are far
        /// larger than the 512-byte pages of the other families.
        /// </summary>
        public static string PageCount = "64"; /*8KB*64=512KB*/
        public static string FlashSize = "512K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc010";
        public static UInt32 WritePacketSize = 512;
        /// <summary>
        /// Wiring text: TX on PA13 goes to the adapter's RX, RX on PA14 goes to TX, and MODE is
        /// tied to GND.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
            "MCU.MODE          <--->    MCU.GND\r\n";

        public ClassHC32D391()
        {
            // Subscribes once per instance; constructing the class twice would start two threads
            // per request.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32D391.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(UploadThread);
                thread.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32D391.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(ConnectThread);
                thread.Start();
            }
        }

        private void UploadThread()
        {
            // 下载上位机需要的RamCode
            MainForm.MainForm1.ProgressBarvalue = 0;

            // 连接CMD命令
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0) return;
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
            MainForm.MainForm1.Encrypted = false;
            DateTime dt1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            // 连接CMD命令
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0) return;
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
            // Progress shows 10, then 11; erase adds one more to reach 12 before the blank check
            // sets 22.
            MainForm.MainForm1.ProgressBarvalue++;

            //擦除
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //空片检查
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;


            //写入乱序备份区
            //0x40777863,DATA[7:0],DATA[15:8],0xFF,0xFF
            byte[] DisorderBytes = new byte[] { 0x63, 0x78, 0x77, 0x40,
                (byte)(MainForm.MainForm1.DisorderEx & 0xff), (byte)(MainForm.MainForm1.DisorderEx >> 8),0xff, 0xff};
            // The record is least significant byte first: 0x40777863 becomes 63 78 77 40, followed
            // by the low and then high byte of DisorderEx, so 0x1234 gives 34 12 FF FF. The byte
            // casts keep only bits 0 to 15 of DisorderEx. BitConverter.GetBytes(0x418) yields four
            // bytes in host byte order.
            if (MainForm.MainForm1.WriteDisorderProcess(BitConverter.GetBytes(0x418),DisorderBytes) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;

            //清除校验值
            if (MainForm.MainForm1.ClearCheckSumProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 24;

            //自动烧录
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            //写入
            if (MainForm.MainForm1.WriteProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;


            // No step runs between 70 and 75.
            MainForm.MainForm1.ProgressBarvalue = 75;

            //成功写入Flash，进行数据校验
            if (MainForm.MainForm1.VerifyProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //加密
            if (MainForm.MainForm1.EncryptProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;


            //写入完成
            TimeSpan ts = DateTime.Now - dt1;
            // Trims to two decimals; for example, 7.125 gives idex 1, and Substring(0, 4) yields
            // "7.12".
            string interval = (ts.TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int idex = interval.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + interval.Substring(0, Math.Min(idex + 3, interval.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }

    }
}
