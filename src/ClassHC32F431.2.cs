/*
 * Drives one chip model through two serial flows by calling the shared MainForm1 helpers in a
 * fixed order: one reads flash back, the other erases and programs it. Creating an instance hooks
 * both MainForm1 events. Each handler acts only when the event's target name equals MCUName, and
 * then runs its flow on a new thread. Both flows share the same five start-up steps and report
 * progress through MainForm1.ProgressBarvalue. Every step returns zero on success, and the first
 * nonzero result ends the thread at once, so MainForm1.ConnectFinish runs only after a full
 * success.
 */
using MainForm;
using System;
using System.Linq;
using System.Threading;

namespace GARLATIX { class ClassHC32F431
    {
        /// <summary>
        /// Matched by exact, case-sensitive string equality against the name carried in each event,
        /// so it must agree character for character with the name the form sends.
        /// </summary>
        public static string MCUName = "HC32F431";
        /// <summary>
        /// Five rate choices kept as strings, from 1000000 down to 115200.
        /// </summary>
        public static string[] FrequecyList = { "1000000", "500000", "256000","128000","115200"};

        public static string StartAddress = "00000000";
        /// <summary>
        /// These are strings, so any reader must parse them; 512 bytes times the 256 units below
        /// gives 131072 bytes, the 128K in FlashSize.
        /// </summary>
        public static string PageSize = "512";//最小擦除单元大小
        public static string PageCount = "256";//最小擦除单元数
        public static string FlashSize = "128K";//Flash大小
        public static int BootloaderBaudrate = 500000;
        public static string RamCodeBinFile = "m_flash.hc036";//下载模块文件名
        /// <summary>
        /// At 512 bytes per packet, a full 128K image spans 256 packets.
        /// </summary>
        public static uint WritePacketSize = 512;//每包数据 bytes
        /// <summary>
        /// Operator wiring text with CRLF line breaks. It covers the adapter's own jumpers and then
        /// gives a half-duplex and a full-duplex hookup to the chip.
        /// </summary>
        public static string IspConnection = "请确认XHLink的连接：\r\nJ6.ISP            <--->    J6.GND\r\nJ6.3V3            <--->    J6.VCC\r\n" +
                                             "请确认目标芯片与XHLink的连接：\r\n"+
                                             "半双工：\r\nMCU.VCC           <--->    XHLink.3V3\r\nMCU.GND           <--->    XHLink.GND\r\n" +
                                             "MCU.RST           <--->    XHLink.RST\r\nMCU.TOOL0/MD(P50) <--->    XHLink.DIO\r\n" +

                                            "全双工：\r\nMCU.VCC                      <--->    XHLink.3V3\r\nMCU.GND                      <--->    XHLink.GND\r\n" +
                                            "MCU.RST                      <--->    XHLink.RST\r\nMCU.TOOL0/MD(P50)            <--->    XHLink.DIO\r\n" +
                                            "MCU.TOOLTxD(PB6)/SWDIO(PB2)  <--->    XHLink.RX\r\nMCU.TOOLRxD(PB7)/SWCLK(PB1)  <--->    XHLink.TX\r\n";

        /// <summary>
        /// Each instance adds its own pair of handlers, so every instance constructed answers each
        /// matching event.
        /// </summary>
        public ClassHC32F431()//构造函数
        {
            MainForm1.OnUpload += OnUpload;//订阅事件
            MainForm1.OnConnect += OnConnect;//订阅事件
        }
        public void OnUpload(object source, MCUEventArgs MCUArgs)//下载
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The flow runs off the event's thread, and the handler returns as soon as the
                // thread starts.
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
        /// Progress climbs 0 through 4, one per start-up step, then jumps to 10 once the link rate
        /// is set.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;//进度条清零

            if (MainForm1.ConnectF155CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的起始地址
            MainForm1.ProgressBarvalue++;

            // This chip gets a fixed 10000000 here, not the MainForm1.Crystal setting.
            if (MainForm1.DowanLoadRamCodeDate(10000000) != 0) { return; }//下载RamCode
            MainForm1.ProgressBarvalue++;

            if (MainForm1.ExecuteCMD() != 0) { return; }//执行Bootloader
            MainForm1.ProgressBarvalue++;

            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != 0) { return; }//设置通讯波特率
            MainForm1.ProgressBarvalue = 10;

            // Only reached after SetBaudRate succeeds, so the read runs at the newly set rate.
            if (MainForm1.UploadCheckEncrypt() != 0) { return; }//检查加密状态

            if (MainForm1.UploadReadProcess() != 0) { return; }//读取FLASH数据

            MainForm1.ConnectFinish();  //结束

        }
        /// <summary>
        /// Erases, blank-checks, numbers, writes, verifies and seals flash, then logs the elapsed
        /// time. If a step fails, the progress value left behind shows how far the run got.
        /// </summary>
        private void ConnectThread()
        {
            // Cleared before any step, so a run that fails early leaves it false instead of
            // keeping a previous result.
            MainForm1.Encrypted = false;//是否验证通过 
            DateTime dt1 = DateTime.Now;//计时
            MainForm1.ProgressBarvalue = 0;//进度条清零

            if (MainForm1.ConnectF155CMD() != 0) { return; }//握手
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }//下载RamCode到RAM的地址
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(10000000) != 0) { return; }//下载RamCode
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

            if (MainForm1.AutoNumWrite() != 0) { return; }// 写入自动编号
            MainForm1.ProgressBarvalue = 25;

            if (MainForm1.WriteProcess("Normal") != 0) { return; }//写入Flash
            MainForm1.ProgressBarvalue = 70;
           
            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != 0) { return; }//校验Flash
            MainForm1.ProgressBarvalue = 90;

            // The seal is written only after verification passes, so a bad write is never sealed.
            if (MainForm1.EncryptProcess("M036") != 0) { return; }//写入密文M036 0x3036
            MainForm1.ProgressBarvalue = 100;

            // Seconds as a double, formatted by the current culture.
            String Duration = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString();//计算耗时
            int DurationDot = Duration.IndexOf(".");
            // Keeps at most two digits after the dot. For "12.3456", DurationDot is 2, so
            // Substring(0, 5) gives "12.34". For "12.3", the length 4 caps the cut. "12", or any
            // value printed with a comma separator, has no dot and is kept whole.
            MainForm1.LogInfo("连接时间" + (DurationDot < 0 ? Duration : Duration.Substring(0, Math.Min(DurationDot + 3, Duration.Length))) + "秒。");

            // Reached only when every step above returned zero.
            MainForm1.ConnectFinish();  //结束
        }
    }
}
