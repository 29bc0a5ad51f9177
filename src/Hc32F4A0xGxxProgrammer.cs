/*
 * Runs the HC32F4A0xGxx sequences, keeping chip settings here and calling every protocol step on
 * the shared MainForm.MainForm1. The constructor subscribes to the form's OnUpload and OnConnect
 * events, and a worker thread starts only when the event's chip name equals MCUName. Each thread
 * connects with ConnectL020CMD, loads and runs the RAM helper at 0x20000000 and switches baud
 * rate. UploadThread then checks lock state and reads flash back; ConnectThread erases,
 * blank-checks, runs AutoNumWrite, writes, verifies and locks. A nonzero return from any step ends
 * the thread before ConnectFinish.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace GARLATIX

{
    /// <summary>
    /// Static settings shared by every instance. 8192-byte pages times 128 give 1048576 bytes, the
    /// 1M FlashSize. RamCodeBinFile is the same file the HC32F4A0xIxx programmer uses.
    /// </summary>
    class Hc32F4A0xGxxProgrammer
    {
        //系统名称
        public static string MCUName = "HC32F4A0xGxx";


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
        public static string RamCodeBinFile = "m_flash.hc020";



         /// <summary>
         /// 16 packets of 512 bytes fill one 8192-byte page.
         /// </summary>
         public static uint  WritePacketSize = 512;

        /// <summary>
        /// Wiring text: TXD on PA13 or PB10, RXD on PA14 or PB11, MODE to VCC, with no reset
        /// connection listed.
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
        public Hc32F4A0xGxxProgrammer()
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
            // All programmers share this event, so the exact, case-sensitive name test picks which
            // one handles it.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                //升级线程//
                System.Threading.Thread TheadUpload = new System.Threading.Thread(UploadThread);
                // The thread is not joined, so the handler returns immediately; a second instance
                // would add a second handler and start a second thread.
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

            // Each handshake step adds one to the bar, giving 1 to 4 before it is set to 10. The
            // RAM helper goes to 0x20000000, as in the HC32F467 and HC32F4A8 programmers.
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

            // The baud rate comes from the form's BaudRate, not from this class's FrequecyList or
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

            // The bar reads 11 before erase and 12 before blank check, then jumps to 22; no
            // disorder record or checksum clear runs for this chip.
            MainForm.MainForm1.ProgressBarvalue++;

            //擦除程序存储区//
            //Erase the program memory area//
            if (MainForm.MainForm1.EraseProcess() != 0)
                return;


            // Blank checking comes straight after the erase, so a failure stops the run before
            // programming.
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
            // Duration is measured from before connecting and truncated two digits after the first
            // '.': 9.2049 gives index 1, Min(4, 8) = 4, logging 9.20. Programming and verify use
            // the "Normal" mode string, the lock step "M020".
            MainForm.MainForm1.LogInfo("连接时间" + TimesOder.Substring(0, Math.Min(PointPlac + 3, TimesOder.Length)) + "秒。");

            //连接完成//
            //Connection is complete//
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
