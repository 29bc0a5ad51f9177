/*
 * Holds the larger variant of the slash-named profile pair. It shares the ConnectL032CMD
 * handshake, the Crystal-based loader download and the "M039" lock step, and differs in page
 * count. A match on MainForm1's OnUpload or OnConnect starts a worker thread that runs the steps
 * in order. The read path checks the lock and reads; the programming path erases, blank-checks,
 * writes and verifies before locking. A nonzero return from any step ends the thread without
 * ConnectFinish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    /// <summary>
    /// 8192 × 32 = 262144 bytes, the 256K in FlashSize; the larger page count is what doubles the
    /// size.
    /// </summary>
    class Hc32F448xCxxProfile
    {
        //编程器能识别的芯片名称
        public static string MCUName = "HC32F448xCxx/HC32M441xCxx";
        //编程器支持的频率 
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        //监控程序起始地址
        public static string StartAddress = "00000000";
        //监控程序页擦除的大小 (8192字节)
        public static string PageSize = "8192";
        //最大页擦除个数 (32)
        public static string PageCount = "32";
        //芯片的FLASH大小 由这两个参数确定
        public static string FlashSize = "256K";
        //监控程序默认的通讯波特率
        public static int BootloaderBaudrate = 115200;
        //监控程序的名称
        public static string RamCodeBinFile = "m_flash.hc032";
        //写Flash时数据包的大小(即存储器缓冲区的大小)
        public static uint WritePacketSize = 512;

        //ISP连接时电路图
        public static string IspConnection =
            /*****************************************************************/
            @"请确认目标芯片与串口模块的连接：" + "\r\n" +
            @"MCU.VCC           <--->    串口模块.VCC" + "\r\n" +
            @"MCU.GND           <--->    串口模块.GND" + "\r\n" +
            @"MCU.TXD(PA13)     <--->    串口模块.RXD" + "\r\n" +
            @"MCU.RXD(PA14)     <--->    串口模块.TXD" + "\r\n" +
            @"MCU.RESET         <--->    串口模块.RTS/DTR" + "\r\n" +
            @"MCU.MODE          <--->    MCU.VCC" + "\r\n";
        /*****************************************************************/
        //上位机事件、数据定义及代码实现
        public Hc32F448xCxxProfile()
        {
            //注册OnUpload事件到MainForm1.OnUpload
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);

            //注册OnConnect事件到MainForm1.OnConnect
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        //----------------------------------------------------------------------------------
        //连接芯片（只读）功能，执行该功能的线程
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            // The full slash-joined name is compared exactly, case included.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // A worker thread carries the read so the handler returns right away.
                Thread MCUThread = new Thread(new ThreadStart(UploadThread));
                // Foreground by default and not stored, so it runs to its end even if the form
                // closes.
                MCUThread.Start();
            }
        }
        //一键编程功能，执行该功能的线程
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            // Same exact match, for programming.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread MCUThread = new Thread(new ThreadStart(ConnectThread));
                MCUThread.Start();
            }
        }

        //----------------------------------------------------------------------------------
        //连接芯片（只读）功能
        //1.同步波特率
        //2.下载RAM代码，返回AF59A55A CGR  
        //3.运行RAM代码
        //4.同步波特率
        //5.检查是否加密
        //6.读取数据、判断读取长度、计算校验和
        private void UploadThread()
        {
            // From 0, each handshake step adds 1, so 4 after a failure means SetBaudRate was the
            // step that failed.
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1.同步波特率
            if (MainForm.MainForm1.ConnectL032CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2.下载RAM代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // Passes MainForm1.Crystal, and only after the download command has returned 0.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //3.运行RAM代码
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //4.同步波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;
            // 10 once the handshake is complete.
            MainForm.MainForm1.ProgressBarvalue = 10;

            //5.检查是否加密
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0)
                return;

            //6.读取数据、判断读取长度、计算校验和
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;
            // Called only after a successful lock check and read.
            MainForm.MainForm1.ConnectFinish();
        }

        //----------------------------------------------------------------------------------
        //一键编程功能
        //1.进入ISP
        //2.同步波特率
        //3.下载RAM代码，返回AF59A55A CGR  
        //4.运行RAM代码
        //5.同步波特率
        //6.执行擦除命令
        //7.执行空白校验命令
        //8.设置写地址自增
        //9.写FLASH
        //10.读FLASH，计算校验和
        //11.模拟软件设置写保护
        //12.执行加密命令
        //13.复位
        private void ConnectThread()
        {
            // The lock flag is reset before programming.
            MainForm.MainForm1.Encrypted = false;
            // The timer includes the handshake.
            DateTime StartTime = DateTime.Now;

            //会同步波特率，同时检测处于哪一阶段，如果不是初始态，会通过几次复位让芯片(目标code)进入初始态，再进行同步波特率，然后Flash代码并运行、设置波特率、同步波特率
            //1.同步波特率
            //2.下载RAM代码，返回AF59A55A CGR  
            //3.运行RAM代码
            //4.同步波特率
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Same four handshake steps as the read-only path.
            if (MainForm.MainForm1.ConnectL032CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //可以执行擦除、空白校验、写、读、加密、复位操作
            //5.执行擦除命令
            MainForm.MainForm1.ProgressBarvalue++;
            // Progress is 11 before the erase, 12 after, and 22 after the blank check.
            if (MainForm.MainForm1.EraseProcess() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //6.执行空白检查命令
            if (MainForm.MainForm1.BlankCheckProcess() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 22;

            //7.设置写地址自增
            if (MainForm.MainForm1.AutoNumWrite() != 0)
                return;
            // 25 after auto-increment is set, before writing.
            MainForm.MainForm1.ProgressBarvalue = 25;

            //8.写FLASH
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;
            // 70 once the "Normal" write returns 0.
            MainForm.MainForm1.ProgressBarvalue = 70;

            //9.读FLASH，计算校验和，默认非分区读取
            MainForm.MainForm1.ProgressBarvalue = 75;
            // The bar shows 75 during verification and 90 after it; only then does the "M039" lock
            // step run.
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0)
                return;

            //10.模拟软件设置写保护
            MainForm.MainForm1.ProgressBarvalue = 90;

            //11.执行加密命令
            if (MainForm.MainForm1.EncryptProcess("M039") != 0)
                return;

            //12.复位
            MainForm.MainForm1.ProgressBarvalue = 100;

            // 获取响应结束的时间
            double HaoShi = (DateTime.Now - StartTime).TotalMilliseconds;
            // Seconds as text: 30500 ms gives "30.5".
            string HaoShiStr = (HaoShi / 1000).ToString();
            int dotIndex = HaoShiStr.IndexOf(".");
            // The dot is at 2, so len = min(5, 4) = 4 and "30.5" is kept whole. A longer fraction
            // is cut to two digits. With no dot, as with a comma decimal separator from the
            // current culture, the full text is used.
            int len = dotIndex < 0 ? HaoShiStr.Length : Math.Min(dotIndex + 3, HaoShiStr.Length);
            // Logged only after every step returns 0.
            MainForm.MainForm1.LogInfo("连接时间" + HaoShiStr.Substring(0, len) + "秒。");
            // Ends the session once the time is logged.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
