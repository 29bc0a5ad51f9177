/*
 * Drives the connect (erase, blank check, program, verify, encrypt) and upload (read-back)
 * sequences for the HC32F4A0 target. Creating an instance adds its two handlers to MainForm1's
 * OnUpload and OnConnect events. A handler reacts only when the event names this chip, and it runs
 * the work on a new thread. Each thread calls MainForm1 in a fixed order, updates
 * ProgressBarvalue, and returns as soon as a step gives anything other than Error.NOERROR. The
 * public static fields carry this chip's settings.
 */
using System;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX
{
    class ClassHC32F4A0
    {
        /// <summary>
        /// Load address handed to DowanloadRamCodeCMD in both sequences.
        /// </summary>
        private const uint BASE_RAM_START = 0x20000000;

        public static string MCUName = "HC32F4A0";
        public static string[] FrequecyList = new string[] { "1000000", "500000", "256000", "128000", "115200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "8192";
        /// <summary>
        /// 256 pages of 8192 bytes gives 2097152 bytes, matching FlashSize "2M".
        /// </summary>
        public static string PageCount = "256";
        public static string FlashSize = "2M";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc020";
        public static uint WritePacketSize = 512;
        /// <summary>
        /// Wiring hint with two pin choices each for TXD and RXD, no RESET line, and MODE tied to
        /// VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\nMCU.VCC            <--->    串口模块.VCC\r\nMCU.GND            <--->    串口模块.GND\r\nMCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\nMCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\nMCU.MODE           <--->    MCU.VCC\r\n";

        /// <summary>
        /// Attaches to the shared MainForm1 events, which the HC32F448 class also handles and
        /// filters by name.
        /// </summary>
        public ClassHC32F4A0()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        /// <summary>
        /// The name test keeps another chip's event from starting this chip's upload.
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
        /// Connect, RAM code load and start, and baud rate switch come first. The encryption check
        /// and read-back follow, and ConnectFinish runs only if all of them return NOERROR.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;
            //开始上传

            if (MainForm1.ConnectL020CMD() != Error.NOERROR)
                return;
            // Setup progress counts 1 to 4, one per finished step, before it is set to 10.
            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanloadRamCodeCMD(BASE_RAM_START) != Error.NOERROR)       //下载L020的RAM代码
                return;
            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.NOERROR)    //下载L020的RAM代码的数据
                return;
            MainForm1.ProgressBarvalue++;
            if (MainForm1.ExecuteCMD() != Error.NOERROR)                              //执行L020的RAM代码
                return;
            MainForm1.ProgressBarvalue++;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate)!=Error.NOERROR)            //设置芯片的波特率          
                return;

            MainForm1.ProgressBarvalue = 10;

            // On failure the read is skipped and ConnectFinish is not called.
            if (MainForm1.UploadCheckEncrypt() != Error.NOERROR)
            {
                return;
            }                               //检查目标芯片是否加密
            if (MainForm1.UploadReadProcess() != Error.NOERROR)                      //开始上传
                return;

            MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Programs the chip from connect through encrypt, then logs how long it took.
        /// </summary>
        private void ConnectThread()
        {
            // Reset before each connect so a flag left from an earlier run is not reused.
            MainForm1.Encrypted = false;

            //开始连接
            DateTime _t1 = System.DateTime.Now;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectL020CMD() != Error.NOERROR)
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanloadRamCodeCMD(BASE_RAM_START) != Error.NOERROR)     //下载L020的RAM代码
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.NOERROR)     //下载L020的RAM代码的数据
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.ExecuteCMD() != Error.NOERROR)                           //执行L020的RAM代码
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.SetBaudRate(MainForm1.BaudRate)!=Error.NOERROR)         //设置芯片的波特率          
                return;

            MainForm1.ProgressBarvalue = 10;

            // Progress 11 and 12 mark erase and blank check.
            MainForm1.ProgressBarvalue++;
            if (MainForm1.EraseProcess() != Error.NOERROR)                         //开始擦除全片
                return;

            MainForm1.ProgressBarvalue++;
            if (MainForm1.BlankCheckProcess() != Error.NOERROR)                    //开始全片空白检查
                return;

            MainForm1.ProgressBarvalue = 22;

            if (MainForm1.AutoNumWrite() != Error.NOERROR)                         //自动上电计数
                return;

            MainForm1.ProgressBarvalue = 25;
            // The write runs only after erase and blank check have both succeeded.
            if (MainForm1.WriteProcess("Normal") != Error.NOERROR)                             //开始写入文件
                return;

            MainForm1.ProgressBarvalue = 70;        

            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("Normal") != Error.NOERROR)                            //开始校验
                return;

            MainForm1.ProgressBarvalue = 90;
                
            if (MainForm1.EncryptProcess("M020") != Error.NOERROR)                            //加密片内Flash
                return;
            MainForm1.ProgressBarvalue = 100;

            // Text truncation to two decimals: "12.3456" becomes "12.34", while "0.5" and "7" are
            // kept as they are.
            string shijian = ((DateTime.Now-_t1).TotalMilliseconds/ 1000).ToString();
            int dot = shijian.IndexOf(".");
            if (dot >= 0 && dot + 3 <= shijian.Length)
                shijian = shijian.Substring(0, dot + 3);
            MainForm1.LogInfo("连接时间" + shijian + "秒。");
            // Reached only after every step has succeeded.
            MainForm1.ConnectFinish();
        }
    }
}
