/*
 * Runs a flash read-back or an erase-and-program sequence for one chip family, using the MainForm1
 * helpers in a fixed order. The constructor wires both form events to handlers that ignore any
 * target whose name differs from MCUName. On a match, each handler launches its flow on a new
 * thread. The flows share a start-up of handshake, RAM module load at 0x20000000 using
 * MainForm1.Crystal, execute and rate change. Each later step must return zero, and the first
 * failure ends the thread before ConnectFinish.
 */
using static GARLATIX.MainForm;
using System;
using System.Linq;
using System.Threading;

namespace GARLATIX { class ClassHC32F448xCxx
    {
        /// <summary>
        /// Compared as one exact string, slash and both names included, against the event's target
        /// name.
        /// </summary>
        public static string MCUName = "HC32F448xCxx/HC32M441xCxx";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 8192 bytes times the 32 units below gives 262144 bytes, the 256K in FlashSize.
        /// </summary>
        public static string PageSize = "8192";//最小擦除单元大小
        public static string PageCount = "32";//最小擦除单元数
        public static string FlashSize = "256K";//Flash大小
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc032";//下载模块文件名
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Serial module wiring text: crossed TXD/RXD, reset from RTS/DTR, and MODE tied to VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC           <--->    串口模块.VCC\r\nMCU.GND           <--->    串口模块.GND\r\n" +
                                                                                 "MCU.TXD(PA13)     <--->    串口模块.RXD\r\nMCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
                                                                                 "MCU.RESET         <--->    串口模块.RTS/DTR\r\nMCU.MODE          <--->    MCU.VCC\r\n";


        /// <summary>
        /// Every instance adds handlers, so each constructed instance reacts to the same event.
        /// </summary>
        public ClassHC32F448xCxx()//构造函数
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
                // The handler returns immediately; the flow continues on the new thread.
                Thread MCUthread = new Thread(ConnectThread); MCUthread.Start();
            }
        }
        /// <summary>
        /// The read-back flow. Progress goes 0 to 4 across start-up and then straight to 10.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;//进度条清零           

            if (MainForm1.ConnectL032CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            // Passes the form's crystal setting to the RAM module download.
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//GO
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            // The encryption check runs at the rate set just above, before any read.
            if (MainForm1.UploadCheckEncrypt() != 0) { return; }//检查加密状态

            if (MainForm1.UploadReadProcess() != 0) { return; }//读取FLASH数据 4行不可更改

            MainForm1.ConnectFinish();  //结束

        }
        /// <summary>
        /// The program flow. Progress values 11, 12, 22, 25, 70, 75, 90 and 100 mark each finished
        /// step, so the last value shown after a failure locates it.
        /// </summary>
        private void ConnectThread()
        {
            // Cleared up front so a failed run never reports an earlier run's result.
            MainForm1.Encrypted = false;//是否验证通过 
            DateTime dt1 = DateTime.Now;//计时
            MainForm1.ProgressBarvalue = 0;//进度条清零

            if (MainForm1.ConnectL032CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//GO
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            // Progress shows 11 during erase and 12 during the blank check.
            MainForm1.ProgressBarvalue++;
            if (MainForm1.EraseProcess() != 0) { return; }//擦除
            MainForm1.ProgressBarvalue++;

            if (MainForm1.BlankCheckProcess() != 0) { return; }//空白检查
            MainForm1.ProgressBarvalue = 22;

            if (MainForm1.AutoNumWrite() != 0) { return; }// 写入自动编号
            MainForm1.ProgressBarvalue = 25;

            if (MainForm1.WriteProcess("Normal") != 0) { return; }//写入Flash
            MainForm1.ProgressBarvalue = 70;

            MainForm1.ProgressBarvalue = 75;
            // Checked with the same "Normal" mode that the write used.
            if (MainForm1.VerifyProcess("Normal") != 0) { return; }//校验Flash
            MainForm1.ProgressBarvalue = 90;

            // Written only after verification succeeds.
            if (MainForm1.EncryptProcess("M039") != 0) { return; }//写入密文M039 0x3039
            MainForm1.ProgressBarvalue = 100;

            // Seconds as a double, formatted by the current culture.
            String Duration = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString();//计算耗时
            int DurationDot = Duration.IndexOf(".");
            // Cuts to two decimals: "3.14159" gives DurationDot 1, Substring(0, 4) = "3.14". A
            // string without a dot is logged as is.
            MainForm1.LogInfo("连接时间" + (DurationDot < 0 ? Duration : Duration.Substring(0, Math.Min(DurationDot + 3, Duration.Length))) + "秒。");

            // Reached only if no step returned nonzero.
            MainForm1.ConnectFinish();  //结束
        }
    }
}
