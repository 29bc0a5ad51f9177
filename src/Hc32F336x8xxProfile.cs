/*
 * Holds one chip profile and runs its two serial-link sessions. On construction it subscribes to
 * MainForm1's OnUpload and OnConnect events, and each handler starts a worker thread only when the
 * event's TargetMCU.MCUName equals this profile's name. Both threads call MainForm1's steps in a
 * fixed order: baud sync, send the RAM loader, run it, then switch to the session baud rate. After
 * that they either check the lock and read flash, or erase, blank-check, write, verify and lock.
 * Each step returns 0 on success; any other value makes the thread return at once, leaving the
 * progress bar where it stopped and skipping ConnectFinish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    /// <summary>
    /// The static fields are the profile data. PageSize times PageCount gives the flash size: 4096
    /// × 16 = 65536 bytes, the 64K stated in FlashSize.
    /// </summary>
    class Hc32F336x8xxProfile
    {
        //编程器能识别的芯片名称
        public static string MCUName = "HC32F336x8xx";
        //编程器支持的频率 
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        //监控程序起始地址
        public static string StartAddress = "00000000";
        //监控程序页擦除的大小 (4096字节)
        public static string PageSize = "4096";
        //最大页擦除个数 (16)
        public static string PageCount = "16";
        //芯片的FLASH大小 由这两个参数确定
        public static string FlashSize = "64K";
        //监控程序默认的通讯波特率
        public static int BootloaderBaudrate = 115200;
        //监控程序的名称
        public static string RamCodeBinFile = "m_flash.hc039";
        //写Flash时数据包的大小(即存储器缓冲区的大小)
        public static uint WritePacketSize = 512;

        //ISP连接时电路图
        public static string IspConnection =
            /*****************************************************************/
            @"请确认目标芯片与串口模块的连接："+"\r\n"+
            @"MCU.VCC                <--->  串口模块.VCC" + "\r\n" +
            @"MCU.GND                <--->  串口模块.GND" + "\r\n" +
            @"MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD" + "\r\n" +
            @"MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD" + "\r\n" +
            @"MCU.MODE               <--->  MCU.VCC" + "\r\n";
            /*****************************************************************/
        //上位机事件、数据定义及代码实现
        public Hc32F336x8xxProfile()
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
            // Every profile subscribed to the event gets the call, so this ordinal, case-sensitive
            // name comparison decides which single profile acts; a name that differs only in case
            // starts nothing.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The session runs on its own thread, so the handler returns at once and the code
                // raising the event is not held up for the whole serial exchange.
                Thread MCUThread = new Thread(new ThreadStart(UploadThread));
                // A new Thread is a foreground thread by default, so the process stays alive until
                // the session returns; no reference is kept, so nothing here can join or stop it.
                MCUThread.Start();
            }
        }
        //一键编程功能，执行该功能的线程
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            // Same name filter as OnUpload, but a match starts the full programming sequence
            // instead of the read-only one.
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
            // Progress restarts at 0 and each handshake step adds 1, so after a failure the bar
            // shows how far the handshake got: 2 means the loader command passed but sending its
            // data failed.
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1.同步波特率
            if (MainForm.MainForm1.ConnectM021CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2.下载RAM代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The loader data goes out with the user's Crystal value, and only after
            // DowanloadRamCodeCMD(0x20000000) has returned 0.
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
            // A fixed 10 marks the end of the handshake, whatever the increments before it
            // reached.
            MainForm.MainForm1.ProgressBarvalue = 10;

            //5.检查是否加密
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0)
                return;

            //6.读取数据、判断读取长度、计算校验和
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;
            // Reached only when both the lock check and the read return 0.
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
            // Clears MainForm1.Encrypted so a value left by an earlier session does not carry into
            // this run.
            MainForm.MainForm1.Encrypted = false;
            // Start time for the elapsed-time log; the measured span covers the handshake as well
            // as the programming.
            DateTime StartTime = DateTime.Now;

            //会同步波特率，同时检测处于哪一阶段，如果不是初始态，会通过几次复位让芯片(目标code)进入初始态，再进行同步波特率，然后Flash代码并运行、设置波特率、同步波特率
            //1.同步波特率
            //2.下载RAM代码，返回AF59A55A CGR  
            //3.运行RAM代码
            //4.同步波特率
            MainForm.MainForm1.ProgressBarvalue = 0;
            // The handshake matches UploadThread's first four steps and uses the same progress
            // increments.
            if (MainForm.MainForm1.ConnectM021CMD() != 0)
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
            // Erase runs before the blank check and the write. The bar goes from 10 to 11 before
            // it and to 12 after it, then jumps to 22 once the blank check passes.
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
            // The auto-increment setting is made before the first write.
            MainForm.MainForm1.ProgressBarvalue = 25;

            //8.写FLASH
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;
            // The "Normal" string selects the write variant inside WriteProcess; 70 is set only
            // after WriteProcess returns 0.
            MainForm.MainForm1.ProgressBarvalue = 70;

            //9.读FLASH，计算校验和，默认非分区读取
            MainForm.MainForm1.ProgressBarvalue = 75;
            // The 70 is overwritten with 75 at once. Verification gets the same "Normal" string as
            // the write, and the bar moves to 90 only after it returns 0 and the lock step
            // follows.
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
            // Elapsed milliseconds become seconds as text: 12345.678 ms gives "12.345678".
            string HaoShiStr = (HaoShi / 1000).ToString();
            int dotIndex = HaoShiStr.IndexOf(".");
            // The text is cut to two digits after the point. For "12.345678" the dot is at 2, so
            // len = min(5, 9) = 5 and the log shows "12.34". "12" has no dot and is kept whole.
            // double.ToString follows the current culture, so where the decimal separator is a
            // comma no dot is found and the full text is logged.
            int len = dotIndex < 0 ? HaoShiStr.Length : Math.Min(dotIndex + 3, HaoShiStr.Length);
            // Logged only on full success, because every failing step returns before this point.
            MainForm.MainForm1.LogInfo("连接时间" + HaoShiStr.Substring(0, len) + "秒。");
            // ConnectFinish comes last, after the timing line is in the log.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
