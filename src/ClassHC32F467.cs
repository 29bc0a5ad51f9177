/*
 * Runs the HC32F467 sequences by calling protocol steps on the shared MainForm.MainForm1 in a
 * fixed order. The constructor hooks the form's OnUpload and OnConnect events; each handler starts
 * a worker thread only for events naming this chip. Both threads first connect with
 * ConnectL020CMD, load and execute the RAM helper at 0x20000000, and change baud rate.
 * UploadThread then checks lock state and reads flash back, while ConnectThread erases,
 * blank-checks, runs AutoNumWrite, writes, verifies and locks. Any nonzero result ends the thread
 * without ConnectFinish.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace GARLATIX

{
    /// <summary>
    /// Settings are static fields shared across instances. PageSize 8192 times PageCount 128 is
    /// 1048576 bytes, the 1M in FlashSize.
    /// </summary>
    class ClassHC32F467
    {
        //系统名称
        public static string MCUName = "HC32F467";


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
        public static String PageCount = "128";
      
        //芯片型号
        public static string FlashSize = "1M";

        // BootLoader波特率
          public static int  BootloaderBaudrate = 115200;

        //RAM程序
        public static string RamCodeBinFile = "m_flash.hc467";



         /// <summary>
         /// A page of 8192 bytes equals 16 packets of 512.
         /// </summary>
         public static uint  WritePacketSize = 512;

        /// <summary>
        /// Wiring text: TXD on PA13 or PB10 and RXD on PA14 or PB11 cross to the module, MODE is
        /// tied to VCC, and no reset line is listed.
        /// </summary>
        public static string  IspConnection = 
             "请确认目标芯片与串口模块的连接：\r\n"+
             "MCU.VCC            <--->    串口模块.VCC\r\n"+
             "MCU.GND            <--->    串口模块.GND\r\n"+
             "MCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\n"+
             "MCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\n"+
             "MCU.MODE           <--->    MCU.VCC\r\n"
           ;


     
     


        //构造控制对象//
        //Construction control object//
        public ClassHC32F467()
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
            // Only an exact, case-sensitive match on MCUName lets this programmer act; the others
            // subscribed to the same event ignore it.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                //升级线程//
                System.Threading.Thread TheadUpload = new System.Threading.Thread(UploadThread);
                // Started without a join so the UI thread returns at once; each instance
                // constructed adds another handler and another thread.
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
            if (MainForm.MainForm1.ConnectL020CMD() != 0)
                return;

            // Bar steps 1 to 4 track the handshake and stop where a step fails. RAM helper address
            // here is 0x20000000, against 0x1FFF8000 in the HC32F460 programmers.
            MainForm.MainForm1.ProgressBarvalue++;

            //下载RAM代码//
            //Download RAM code//
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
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

            // SetBaudRate is given the form's BaudRate, not FrequecyList or BootloaderBaudrate.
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
            if (MainForm.MainForm1.ConnectL020CMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue++;

            //下载RAM代码//
            //Download RAM code//
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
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

            // The bar moves 10, 11, 12 around erase and blank check, then 22; unlike the HC32F460
            // programmers, no disorder record or checksum clear follows, so it goes straight to
            // AutoNumWrite and 25.
            MainForm.MainForm1.ProgressBarvalue++;

            //擦除程序存储区//
            //Erase the program memory area//
            if (MainForm.MainForm1.EraseProcess() != 0)
                return;


            // The blank check follows the erase directly, so a failure stops the run before any
            // write.
            MainForm.MainForm1.ProgressBarvalue++;

            //空校验//
            //Hollow check//
            if (MainForm.MainForm1.BlankCheckProcess() != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 22;

            // 自动加1//
            // Automatically add one//
            if (MainForm.MainForm1.AutoNumWrite() != 0 )
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 25;

            // 烧写程序//
            // Burn program//
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 70;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 75;

            //校验//
            //Check//
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0)
                return;

            //初始化进度条//
            //Initialize progress bar//
            MainForm.MainForm1.ProgressBarvalue = 90;

            // 加密//
            // Encrypt//
            if (MainForm.MainForm1.EncryptProcess("M020") != 0)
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
            // Time runs from before the handshake and is cut two places after the first '.'
            // without rounding: 15.678 gives index 2, Min(5, 9) = 5, logging 15.67. Write and
            // verify pass "Normal" while the lock step passes "M020".
            MainForm.MainForm1.LogInfo("连接时间" + TimesOder.Substring(0, Math.Min(PointPlac + 3, TimesOder.Length)) + "秒。");

            //连接完成//
            //Connection is complete//
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
