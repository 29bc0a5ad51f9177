/*
 * Runs the HC32F460xCxx sequences through the shared MainForm.MainForm1 instance, which owns the
 * serial link and every protocol step; this class only supplies chip settings and the order of
 * calls. The constructor hooks the form's OnUpload and OnConnect events, and each handler starts a
 * worker thread only when the event names this chip. Both threads begin with the same handshake:
 * connect, load and execute the RAM helper, then change baud rate. UploadThread then checks the
 * lock state and reads flash back, while ConnectThread erases, blank-checks, writes, verifies and
 * locks. Every step returns zero on success; any other value ends the thread at once, skipping
 * ConnectFinish.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GARLATIX

{
    /// <summary>
    /// Settings are public static fields, so they are shared by all instances and readable without
    /// one. The geometry agrees: PageSize 8192 times PageCount 32 is 262144 bytes, the 256K given
    /// in FlashSize.
    /// </summary>
    class Hc32F460xCxxProgrammer
    {
        //系统名称
        public static string MCUName = "HC32F460xCxx";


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
        public static String PageCount = "32";
      
        //芯片型号
        public static string FlashSize = "256K";

        // BootLoader波特率
          public static int  BootloaderBaudrate = 115200;

        //RAM程序
        public static string RamCodeBinFile = "m_flash.hc010";



         /// <summary>
         /// One 8192-byte page divides evenly into 16 packets of 512 bytes.
         /// </summary>
         public static uint  WritePacketSize = 512;

        /// <summary>
        /// Wiring text for this family: TXD on PA13 and RXD on PA14 cross to the module, RESET goes
        /// to RTS/DTR, and MODE is tied to GND.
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
        public Hc32F460xCxxProgrammer()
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
            // Every chip programmer subscribes to the same form events, so this exact,
            // case-sensitive name match decides which one acts; the rest return without work.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                //升级线程//
                System.Threading.Thread TheadUpload = new System.Threading.Thread(UploadThread);
                // The thread is started and never joined, so the handler returns at once and the
                // UI stays responsive. Each constructed instance adds its own handlers, so two
                // instances would start two threads.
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

            // The four handshake steps each add one, so the bar reads 1 to 4 before being forced
            // to 10; a failing step leaves it where it stopped. The RAM helper command here gets
            // 0x1FFF8000, where the HC32F467, HC32F4A0 and HC32F4A8 programmers pass 0x20000000.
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

            // SetBaudRate uses the form's BaudRate, not FrequecyList or BootloaderBaudrate from
            // this class.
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

            // After being forced to 10 the bar moves to 11 before the erase and 12 before the
            // blank check, then jumps to 22.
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




            // Builds the 8-byte record for WriteDisorderProcess: four fixed ASCII bytes,
            // DisorderEx low byte first, then two 0xFF. For DisorderEx 0x1234 the tail is 0x34,
            // 0x12, 0xFF, 0xFF; the byte cast keeps only bits 8 to 15 after the shift. The address
            // 0x418 is an int, so BitConverter gives four bytes in host order, 18 04 00 00 on
            // little-endian machines.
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
            // TimeBegin was taken before the handshake, so the logged time includes connecting.
            // The text is cut two characters past the first '.', truncating rather than rounding:
            // 12.3456 is written "12.345600", which gives index 2 and Min(5, 9) = 5, logging 12.34.
            MainForm.MainForm1.LogInfo("连接时间" + TimesOder.Substring(0, Math.Min(PointPlac + 3, TimesOder.Length)) + "秒。");

            //连接完成//
            //Connection is complete//
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
