/*
 * Runs the connect (erase, blank check, program, verify, encrypt) and upload (read-back) sequences
 * for the HC32F448 target. The constructor attaches handlers to MainForm1's OnUpload and OnConnect
 * events. Each handler compares the event's target name with MCUName and, on a match, starts a new
 * thread so the sequence runs off the event-raising thread. Both threads call MainForm1 step by
 * step, raise ProgressBarvalue as they go, and stop at the first step that does not return
 * Error.NOERROR. The public static fields hold this chip's serial, flash and wiring settings.
 */
using System;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX
{
    class ClassHC32F448
    {
        /// <summary>
        /// RAM address passed to DowanloadRamCodeCMD before the RAM code data is sent; both thread
        /// methods use it.
        /// </summary>
        private const uint BASE_RAM_START = 0x20000000;

        public static string MCUName = "HC32F448";
        /// <summary>
        /// Baud rate choices, kept as strings and listed highest first.
        /// </summary>
        public static string[] FrequecyList = new string[] { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// Flash geometry as text: 32 pages of 8192 bytes gives 262144 bytes, which matches the
        /// 256K in FlashSize.
        /// </summary>
        public static string PageSize = "8192";
        public static string PageCount = "32";
        public static string FlashSize = "256K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc032";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Wiring hint listing each MCU pin against the serial module pin, with RESET on RTS/DTR
        /// and MODE tied to VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC           <--->    串口模块.VCC\r\nMCU.GND           <--->    串口模块.GND\r\nMCU.TXD(PA13)     <--->    串口模块.RXD\r\nMCU.RXD(PA14)     <--->    串口模块.TXD\r\nMCU.RESET         <--->    串口模块.RTS/DTR\r\nMCU.MODE          <--->    MCU.VCC\r\n";

        /// <summary>
        /// Both chip classes register on the same two events, and each handler filters by name.
        /// </summary>
        public ClassHC32F448()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        /// <summary>
        /// Runs on the thread that raised the event. Only the name test happens here, so the caller
        /// is not blocked by the upload.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread handle_thread = new Thread(UploadThread);   //创建上传线程
                handle_thread.Start();                            //启动上传线程
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread handle_thread = new Thread(ConnectThread);   //创建下载线程
                handle_thread.Start();                              //启动下载线程
            }
        }

        /// <summary>
        /// Connects, loads and starts the RAM code, switches baud rate, checks encryption, then
        /// reads the flash back. Any non-NOERROR result returns at once and skips ConnectFinish.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;
            //开始上传
            if (MainForm1.ConnectL032CMD() != Error.NOERROR)
                return;
            // Each of the four setup steps adds one, so progress reads 1, 2, 3, 4 before it is set
            // to 10.
            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanloadRamCodeCMD(BASE_RAM_START) != Error.NOERROR)      //下载L032的RAM代码
                return;
            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.NOERROR)   //下载L032的RAM代码的数据
                return;
            MainForm1.ProgressBarvalue++;
            if (MainForm1.ExecuteCMD() != Error.NOERROR)                            //执行L032的RAM代码
                return;
            MainForm1.ProgressBarvalue++;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate)!=Error.NOERROR)          //设置芯片的波特率          
                return;

            MainForm1.ProgressBarvalue = 10;           
            // A failed encryption check ends the upload here, so UploadReadProcess never runs on
            // that result.
            if (MainForm1.UploadCheckEncrypt()!=Error.NOERROR)
            {
                return;
            }                                         
            if (MainForm1.UploadReadProcess() != Error.NOERROR)                      //开始上传
                return;

            MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Same setup as UploadThread, then erase, blank check, AutoNumWrite, write, verify and
        /// encrypt, with the elapsed time logged at the end.
        /// </summary>
        private void ConnectThread()
        {
            // Cleared at the start of every connect so a value from an earlier run does not carry
            // over. UploadThread does not reset it.
            MainForm1.Encrypted = false;
            //开始连接
            DateTime _t1 = System.DateTime.Now;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectL032CMD() != Error.NOERROR)
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanloadRamCodeCMD(BASE_RAM_START) != Error.NOERROR)         //下载L032的RAM代码
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.NOERROR)      //下载L032的RAM代码的数据
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.ExecuteCMD() != Error.NOERROR)                               //执行L032的RAM代码
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate)!=Error.NOERROR)             //设置芯片的波特率          
                return;

            MainForm1.ProgressBarvalue = 10;

            // Erase and blank check each add one, giving 11 and 12 before the jump to 22.
            MainForm1.ProgressBarvalue++;
            if (MainForm1.EraseProcess() != Error.NOERROR)                            //开始擦除全片
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.BlankCheckProcess() != Error.NOERROR)                      //开始全片空白检查
                return;

            MainForm1.ProgressBarvalue = 22;

            if (MainForm1.AutoNumWrite() != Error.NOERROR)                         //自动上电计数
                return;

            MainForm1.ProgressBarvalue = 25;
            if (MainForm1.WriteProcess("Normal") != Error.NOERROR)                    //开始写入文件
                return;

            MainForm1.ProgressBarvalue = 70;          

            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != Error.NOERROR)                            //开始校验
                return;

            MainForm1.ProgressBarvalue = 90;

            if (MainForm1.EncryptProcess("M020") != Error.NOERROR)                            //加密片内Flash
                return;
            MainForm1.ProgressBarvalue = 100;

            // Elapsed seconds are cut to two decimals as text. For example, "3.14159" becomes
            // "3.14". "2.5" stays as it is because dot + 3 is larger than its length, and text
            // without "." is kept whole.
            string shijian = ((DateTime.Now - _t1).TotalMilliseconds / 1000).ToString();
            int dot = shijian.IndexOf(".");
            if (dot >= 0 && dot + 3 <= shijian.Length)
                shijian = shijian.Substring(0, dot + 3);
            MainForm1.LogInfo("连接时间" + shijian + "秒。");
            // Reached only when every step returned NOERROR.
            MainForm1.ConnectFinish();
        }
    }
}
