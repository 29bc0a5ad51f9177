/*
 * Reads back or programs one chip family by calling the MainForm1 helpers in sequence.
 * Constructing the class subscribes it to the form's upload and connect events. Each handler
 * filters on MCUName and runs its flow on a new thread. Start-up loads the RAM module at
 * 0x1FFF8000. Between the blank check and the flash write, the program flow also writes an option
 * word built from MainForm1.DisorderEx and clears a checksum and counter. Write, verify and seal
 * all take "M010". As in every step, a nonzero result ends the thread without ConnectFinish.
 */
using static GARLATIX.MainForm;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace GARLATIX { class ClassHC32F460xCxx
    {
        /// <summary>
        /// Must equal the event's target name exactly for either handler to act.
        /// </summary>
        public static string MCUName = "HC32F460xCxx";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 8192 bytes times the 32 units below gives 262144 bytes, the 256K in FlashSize.
        /// </summary>
        public static string PageSize = "8192";//最小擦除单元大小
        public static string PageCount = "32";//最小擦除单元数
        public static string FlashSize = "256K";//Flash大小
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc010";//下载模块文件名
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Serial module wiring text; unlike the VCC hookup, MODE is tied to GND here.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC           <--->    串口模块.VCC\r\nMCU.GND           <--->    串口模块.GND\r\n" +
                                                                                 "MCU.TXD(PA13)     <--->    串口模块.RXD\r\nMCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
                                                                                 "MCU.RESET         <--->    串口模块.RTS/DTR\r\nMCU.MODE          <--->    MCU.GND\r\n";


        /// <summary>
        /// Each instance subscribes anew, so several instances would each start a thread per
        /// matching event.
        /// </summary>
        public ClassHC32F460xCxx()//构造函数
        {
            MainForm1.OnUpload += OnUpload;//订阅事件
            MainForm1.OnConnect += OnConnect;//订阅事件

        }
        public void OnUpload(object source, MCUEventArgs MCUArgs)//下载
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread MCUthread = new Thread(UploadThread); MCUthread.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs)//连接
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The flow runs on its own thread; the handler does not wait for it.
                Thread MCUthread = new Thread(ConnectThread); MCUthread.Start();
            }
        }
        /// <summary>
        /// The read-back flow. Progress runs 0 to 4 over start-up, then is set to 10.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;//进度条清零           

            if (MainForm1.ConnectL010CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            // The RAM module is placed at 0x1FFF8000 for this chip.
            if (MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//GO
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            if (MainForm1.UploadCheckEncrypt() != 0) { return; }//检查加密状态

            if (MainForm1.UploadReadProcess() != 0) { return; }//读取FLASH数据 4行不可更改

            MainForm1.ConnectFinish();  //结束

        }
        /// <summary>
        /// The program flow. Progress stops at 11, 12, 22, 23, 24, 25, 70, 75, 90 and 100, so the
        /// value shown after a failure identifies the failed step.
        /// </summary>
        private void ConnectThread()
        {
            // Cleared first so an early exit cannot leave a previous run's true.
            MainForm1.Encrypted = false;//是否验证通过 
            DateTime dt1 = DateTime.Now;//计时
            MainForm1.ProgressBarvalue = 0;//进度条清零

            if (MainForm1.ConnectL010CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//GO
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            // Progress reads 11 during erase and 12 during the blank check.
            MainForm1.ProgressBarvalue++;
            if (MainForm1.EraseProcess() != 0) { return; }//擦除
            MainForm1.ProgressBarvalue++;

            if (MainForm1.BlankCheckProcess() != 0) { return; }//空白检查
            MainForm1.ProgressBarvalue = 22;

            //写入乱序选项字
            byte[] OptionByte = { 0x63, 0x78, 0x77, 0x40, (byte)(MainForm1.DisorderEx & 0xFF), (byte)(MainForm1.DisorderEx >> 8), 0xFF, 0xFF };
            // BitConverter.GetBytes on the int 0x00000418 yields four bytes in the machine's byte
            // order, which is 18 04 00 00 on little-endian hosts. The eight option bytes are four
            // fixed bytes, then the low and next byte of DisorderEx, then two 0xFF. For DisorderEx
            // 0x1234, bytes five and six are 0x34 and 0x12. This write follows the blank check and
            // precedes the checksum clear.
            if (MainForm1.WriteDisorderProcess(BitConverter.GetBytes(0x00000418), OptionByte) != 0) { return; } //写入乱序选项字

            // 清除Check_Sum和Counter
            MainForm1.ProgressBarvalue = 23;
            if (MainForm1.ClearCheckSumProcess() != 0) { return; }//清除Check_Sum和Counter

            MainForm1.ProgressBarvalue = 24;
            if (MainForm1.AutoNumWrite() != 0) { return; }// 写入自动编号

            MainForm1.ProgressBarvalue = 25;
            // "M010" selects the write mode, and the verify below uses the same mode.
            if (MainForm1.WriteProcess("M010") != 0) { return; }//写入Flash
            MainForm1.ProgressBarvalue = 70;

            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("M010") != 0) { return; }//校验Flash
            MainForm1.ProgressBarvalue = 90;

            // Sealing runs only after a successful verify.
            if (MainForm1.EncryptProcess("M010") != 0) { return; }//写入密文M010 0x3010
            MainForm1.ProgressBarvalue = 100;

            // Seconds as a double, formatted by the current culture.
            String Duration = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString();//计算耗时
            int DurationDot = Duration.IndexOf(".");
            // Trims to two decimals: "9.876" gives DurationDot 1, Substring(0, 4) = "9.87". A
            // string without a dot is logged whole.
            MainForm1.LogInfo("连接时间" + (DurationDot < 0 ? Duration : Duration.Substring(0, Math.Min(DurationDot + 3, Duration.Length))) + "秒。");

            // Reached only when every step returned zero.
            MainForm1.ConnectFinish();  //结束
        }
    }
}
