/*
 * Handles one chip family by running either a flash read-back or a full erase-and-program sequence
 * through the MainForm1 helpers. Constructing the class subscribes to the form's upload and
 * connect events. A handler reacts only to a matching target name and starts the chosen flow on
 * its own thread. Both flows handshake, load a RAM module at 0x20000000 with the MainForm1.Crystal
 * value, start it and set the link rate before any flash work. Any nonzero step result stops the
 * thread without calling ConnectFinish.
 */
using static GARLATIX.MainForm;
using System;
using System.Linq;
using System.Threading;

namespace GARLATIX { class ClassHC32F448xAxx
    {
        /// <summary>
        /// The whole string, slash included, must equal the event's target name; the two names are
        /// not matched separately.
        /// </summary>
        public static string MCUName = "HC32F448xAxx/HC32M441xAxx";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 8192 bytes times the 16 units below gives 131072 bytes, the 128K in FlashSize.
        /// </summary>
        public static string PageSize = "8192";//最小擦除单元大小
        public static string PageCount = "16";//最小擦除单元数
        public static string FlashSize = "128K";//Flash大小
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc032";//下载模块文件名
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Wiring text for a plain serial module: TXD and RXD cross over, reset is driven from
        /// RTS/DTR, and MODE is tied to VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC           <--->    串口模块.VCC\r\nMCU.GND           <--->    串口模块.GND\r\n" +
                                                                                 "MCU.TXD(PA13)     <--->    串口模块.RXD\r\nMCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
                                                                                 "MCU.RESET         <--->    串口模块.RTS/DTR\r\nMCU.MODE          <--->    MCU.VCC\r\n";


        /// <summary>
        /// Each instance subscribes again, so constructing more than one makes a matching event
        /// start more than one thread.
        /// </summary>
        public ClassHC32F448xAxx()//构造函数
        {
            MainForm1.OnUpload += OnUpload;//订阅事件
            MainForm1.OnConnect += OnConnect;//订阅事件

        }
        public void OnUpload(object source, MCUEventArgs MCUArgs)//下载
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // Started and not awaited, so the event raiser continues while the flow runs.
                Thread MCUthread = new Thread(UploadThread); MCUthread.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs)//连接
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread MCUthread = new Thread(ConnectThread); MCUthread.Start();
            }
        }
        /// <summary>
        /// The read-back flow. Progress advances once per start-up step (0 to 4), then is set to
        /// 10.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;//进度条清零           

            if (MainForm1.ConnectL032CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            // The crystal value chosen on the form is passed through unchanged to the RAM module
            // download.
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//GO
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            // Runs at the rate set just above, before any flash data is read.
            if (MainForm1.UploadCheckEncrypt() != 0) { return; }//检查加密状态

            if (MainForm1.UploadReadProcess() != 0) { return; }//读取FLASH数据 4行不可更改

            MainForm1.ConnectFinish();  //结束

        }
        /// <summary>
        /// The program flow. After start-up, progress moves 11, 12, 22, 25, 70, 75, 90 and 100, so
        /// a stalled bar shows which step failed.
        /// </summary>
        private void ConnectThread()
        {
            // Reset first, so an early failure cannot leave a stale true from an earlier run.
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

            // Progress is bumped to 11 before the erase and 12 after it.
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
            // Verification uses the same "Normal" mode as the write just above.
            if (MainForm1.VerifyProcess("Normal") != 0) { return; }//校验Flash
            MainForm1.ProgressBarvalue = 90;

            // Sealing comes last, after a successful verify.
            if (MainForm1.EncryptProcess("M039") != 0) { return; }//写入密文M039 0x3039
            MainForm1.ProgressBarvalue = 100;

            // Elapsed seconds as a double, formatted by the current culture.
            String Duration = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString();//计算耗时
            int DurationDot = Duration.IndexOf(".");
            // Trims to two decimals: "7.891" gives DurationDot 1 and Substring(0, 4) = "7.89". A
            // string without a dot, such as "7" or one using a comma separator, is logged whole.
            MainForm1.LogInfo("连接时间" + (DurationDot < 0 ? Duration : Duration.Substring(0, Math.Min(DurationDot + 3, Duration.Length))) + "秒。");

            // Only a run where every step returned zero gets here.
            MainForm1.ConnectFinish();  //结束
        }
    }
}
