/*
 * Runs flash read-back or erase-and-program for one chip model by calling the MainForm1 helpers in
 * a set order. Creating an instance subscribes to both form events. A handler acts only when the
 * target name equals MCUName, and then starts its flow on a new thread. Start-up uses the
 * ConnectL020CMD handshake and a RAM module at 0x20000000 loaded with MainForm1.Crystal. The
 * program flow seals with "M020". Any step that returns nonzero ends the thread at once, without
 * ConnectFinish.
 */
using MainForm;
using System;
using System.Linq;
using System.Threading;

namespace GARLATIX { class ClassHC32F467
    {
        /// <summary>
        /// Must match the event's target name exactly, case included.
        /// </summary>
        public static string MCUName = "HC32F467";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 8192 bytes times the 128 units below gives 1048576 bytes, the 1M in FlashSize.
        /// </summary>
        public static string PageSize = "8192";//最小擦除单元大小
        public static string PageCount = "128";//最小擦除单元数
        public static string FlashSize = "1M";//Flash大小
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc467";//下载模块文件名
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Serial module wiring text: each data line lists two pin choices, MODE is tied to VCC,
        /// and no reset line is listed.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC            <--->    串口模块.VCC\r\nMCU.GND            <--->    串口模块.GND\r\n" +
                                                                                 "MCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\nMCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\n" +
                                                                                 "MCU.MODE           <--->    MCU.VCC\r\n";



        /// <summary>
        /// Each instance adds its own handlers, so every instance created responds to the same
        /// event.
        /// </summary>
        public ClassHC32F467()//构造函数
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
                // The handler does not wait; the flow proceeds on the new thread.
                Thread MCUthread = new Thread(ConnectThread); MCUthread.Start();
            }
        }
        /// <summary>
        /// The read-back flow. Progress moves 0 to 4 through start-up, then to 10.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;//进度条清零           

            if (MainForm1.ConnectL020CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            // The form's crystal value is passed on for the RAM module download.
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
        /// The program flow. Progress is set to 11, 12, 22, 25, 70, 75, 90 and 100 as steps finish,
        /// so the value left after a failure locates it.
        /// </summary>
        private void ConnectThread()
        {
            // Cleared first so a failed run cannot carry over an earlier result.
            MainForm1.Encrypted = false;//是否验证通过 
            DateTime dt1 = DateTime.Now;//计时
            MainForm1.ProgressBarvalue = 0;//进度条清零

            if (MainForm1.ConnectL020CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//GO
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            // Progress is 11 during erase and 12 during the blank check.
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
            // Verified in the same "Normal" mode as the write.
            if (MainForm1.VerifyProcess("Normal") != 0) { return; }//校验Flash
            MainForm1.ProgressBarvalue = 90;

            // The seal is applied only after verify succeeds.
            if (MainForm1.EncryptProcess("M020") != 0) { return; }//写入密文M020 0x3020
            MainForm1.ProgressBarvalue = 100;

            // Seconds as a double, formatted by the current culture.
            String Duration = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString();//计算耗时
            int DurationDot = Duration.IndexOf(".");
            // Two decimals at most: "4.5678" gives Substring(0, 4) = "4.56". A string without a
            // dot is logged whole.
            MainForm1.LogInfo("连接时间" + (DurationDot < 0 ? Duration : Duration.Substring(0, Math.Min(DurationDot + 3, Duration.Length))) + "秒。");

            // Reached only after every step returned zero.
            MainForm1.ConnectFinish();  //结束
        }
    }
}
