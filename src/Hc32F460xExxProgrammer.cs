/*
 * Runs the HC32F460xExx/HC32F45xxExx sequences by calling protocol steps on the shared
 * MainForm.MainForm1, with chip settings held in static fields here. The constructor attaches to
 * the form's OnUpload and OnConnect events, and a worker thread starts only when the event's
 * TargetMCU name equals MCUName. Each thread opens with one handshake: connect, send and run the
 * RAM helper, set the baud rate. UploadThread then checks lock state and reads flash back;
 * ConnectThread erases, blank-checks, writes, verifies and locks. A nonzero return from any step
 * stops the thread immediately, so ConnectFinish runs only after full success.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GARLATIX

{
    /// <summary>
    /// All settings are static and shared. PageSize 8192 times PageCount 64 gives 524288 bytes,
    /// matching the 512K FlashSize.
    /// </summary>
    class Hc32F460xExxProgrammer
    {
        //系统名称
        public static string MCUName = "HC32F460xExx/HC32F45xxExx";


        //串口波特率
        public static String[] FrequecyList = 
           {
                "1000000",
                "500000",
                "256000",
                "128000",
                "115200"
            };

        //升级程序目标地址//
        public static String StartAddress = "00000000";
        //PageSize
        public static String PageSize = "8192";
        //PageCount
        public static String PageCount = "64";
      
        //芯片型号
        public static string FlashSize = "512K";

        // BootLoader波特率
          public static int  BootloaderBaudrate = 115200;

        //RAM程序
        public static string RamCodeBinFile = "m_flash.hc010";



        /// <summary>
        /// 8192 / 512 = 16, so a page holds a whole number of these packets.
        /// </summary>
        public static uint  WritePacketSize = 512;

        /// <summary>
        /// Wiring shown to the user: PA13 as TXD and PA14 as RXD crossed to the module, RESET on
        /// RTS/DTR, MODE grounded.
        /// </summary>
        public static string  IspConnection = 
             "请确认目标芯片与串口模块的连接：\r\n"+
             "MCU.VCC           <--->    串口模块.VCC\r\n"+
             "MCU.GND           <--->    串口模块.GND\r\n"+
             "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n"+
             "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n"+
             "MCU.RESET         <--->    串口模块.RTS/DTR\r\n"+
             "MCU.MODE          <--->    MCU.GND\r\n"
           ;


     
     


        //构造控制对象//
        //Construction control object//
        public Hc32F460xExxProgrammer()
        {
            //关联升级事件//
            //Associated upgrade event//
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(this.OnUpload);
            //关联连接事件//
            //Associated connection event//
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(this.OnConnect);
        }

        //升级事件处理//
        //Upgrade event handling//
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            // MCUName contains a slash, and the comparison is exact and case-sensitive, so the
            // event must carry the whole combined string for this class to act.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                //升级线程//
                System.Threading.Thread TheadUpload = new System.Threading.Thread(UploadThread);
                // The worker starts without a join, freeing the UI thread. Constructing more than
                // one instance registers the handlers again and starts one thread per instance.
                TheadUpload.Start();
            }
        }

        //连接事件处理//
        //Connection event handling//
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                //线程连接//
                System.Threading.Thread TheadConnect = new System.Threading.Thread(ConnectThread);
                TheadConnect.Start();
            }
        }

        //线程升级//
        //Threadupdating//
        private  void UploadThread()
        {
            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 0;

            // 连接//
            // 连接设备//
            if (MainForm.MainForm1.ConnectL010CMD() != 0)
                return;

            // Each successful handshake step adds one, taking the bar from 0 to 4 before it is set
            // to 10. This family sends the RAM helper command with 0x1FFF8000; the HC32F467,
            // HC32F4A0 and HC32F4A8 programmers use 0x20000000.
            MainForm.MainForm1.ProgressBarvalue++;

            //下载RAM代码//
            //Download RAM code//
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //发送二进制代码//
            //Send binary code//
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //执行下载//
            //Execute download range//
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;

            // The new rate comes from the form's BaudRate, not from FrequecyList or
            // BootloaderBaudrate.
            MainForm.MainForm1.ProgressBarvalue++;

            //设置波特率//
            //Set the baud rate//
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 10;

            // 检查加密 //
            // Inspection Encrypt //
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0)
                return;

            //读二进制文//
            //Read the binary text//
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;

            // 连接完成//
            //Connection is complete//
            MainForm.MainForm1.ConnectFinish();
        }


        //线程连接//
        //Thread connection//
        private void ConnectThread()
        {
            //加密标志//
            //Encryption flag//
            MainForm.MainForm1.Encrypted = false;

            //时间日志//
            //Time log//
            System.DateTime TimeBegin = System.DateTime.Now;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 0;

            // 连接//
            // 连接设备//
            if (MainForm.MainForm1.ConnectL010CMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //下载RAM代码//
            //Download RAM code//
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x1FFF8000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //发送二进制代码//
            //Send binary code//
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //执行下载//
            //Execute download range//
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //设置波特率//
            //Set the baud rate//
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;


            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 10;

            // The bar goes 10, 11 before erasing, 12 before the blank check, then 22, so a failure
            // is visible from where the bar stops.
            MainForm.MainForm1.ProgressBarvalue++;

            //擦除程序存储区//
            //Erase the program memory area//
            if (MainForm.MainForm1.EraseProcess() != 0)
                return;


            MainForm.MainForm1.ProgressBarvalue++;

            //空校验//
            //Hollow check//
            if (MainForm.MainForm1.BlankCheckProcess() != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 22;




            // Eight bytes for WriteDisorderProcess: four fixed ASCII bytes, DisorderEx as low byte
            // then bits 8 to 15, then 0xFF, 0xFF. With DisorderEx 0x00A5 the tail is 0xA5, 0x00,
            // 0xFF, 0xFF. The 0x418 address is serialised by BitConverter as a four-byte int in
            // host order. Only the HC32F460 programmers write this record and then run
            // ClearCheckSumProcess.
            byte[] disorderData = { (byte)'c', (byte)'x', (byte)'w', (byte)'@', (byte)(MainForm.MainForm1.DisorderEx & 0xff), (byte)(MainForm.MainForm1.DisorderEx >> 8), 0xff, 0xff };

            //乱序矩阵//
            //Disorder matrix//
            if (MainForm.MainForm1.WriteDisorderProcess(BitConverter.GetBytes(0x418), disorderData) != 0)//地址是0x418
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 23;

            //校验和自动清零//
            //Check checksum auto clear//
            if (MainForm.MainForm1.ClearCheckSumProcess() != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 24;

            // 自动加1//
            // Automatically add one//
            if (MainForm.MainForm1.AutoNumWrite() != 0 )
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 25;

            // 烧写程序//
            // Burn program//
            if (MainForm.MainForm1.WriteProcess("M010") != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 70;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 75;

            //校验//
            //Check//
            if (MainForm.MainForm1.VerifyProcess("M010") != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 90;

            // 加密//
            // Encrypt//
            if (MainForm.MainForm1.EncryptProcess("M010") != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 100;

            //计算程序运行的时间//
            //Calculate the program running time//
            string TimesOder = ((System.DateTime.Now - TimeBegin).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);

            //时间日志//
            //Time log//
            int PointPlac = TimesOder.IndexOf(".");
            // Seconds are measured from TimeBegin, set before connecting, and trimmed to two
            // digits after the first '.' without rounding: 7.891 gives index 1 and Min(4, 8) = 4,
            // logging 7.89; 2.5 is written "2.500000" and logged as 2.50.
            MainForm.MainForm1.LogInfo("连接时间" + TimesOder.Substring(0, Math.Min(PointPlac + 3, TimesOder.Length)) + "秒。");

            //连接完成//
            //Connection is complete//
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
