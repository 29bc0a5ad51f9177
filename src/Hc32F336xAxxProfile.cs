/*
 * Holds one chip profile and runs its read-only and programming sessions over the serial link. The
 * constructor adds handlers to MainForm1's OnUpload and OnConnect. A handler starts a worker
 * thread only when TargetMCU.MCUName matches this profile's name. Each thread walks MainForm1's
 * steps in a fixed order: sync, load and run the RAM code, and set the session baud rate. Then it
 * either checks the lock and reads, or erases, blank-checks, writes, verifies and locks. A nonzero
 * return from any step ends the thread on the spot without ConnectFinish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    /// <summary>
    /// PageSize times PageCount gives the flash size: 4096 × 32 = 131072 bytes, the 128K in
    /// FlashSize. Only the page count differs from the 64K profile with the same name stem.
    /// </summary>
    class Hc32F336xAxxProfile
    {
        //编程器能识别的芯片名称
        public static string MCUName = "HC32F336xAxx";
        //编程器支持的频率 
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        //监控程序起始地址
        public static string StartAddress = "00000000";
        //监控程序页擦除的大小 (4096字节)
        public static string PageSize = "4096";
        //最大页擦除个数 (32)
        public static string PageCount = "32";
        //芯片的FLASH大小 由这两个参数确定
        public static string FlashSize = "128K";
        //监控程序默认的通讯波特率
        public static int BootloaderBaudrate = 115200;
        //监控程序的名称
        public static string RamCodeBinFile = "m_flash.hc039";
        //写Flash时数据包的大小(即存储器缓冲区的大小)
        public static uint WritePacketSize = 512;

        //ISP连接时电路图
        public static string IspConnection =
            /*****************************************************************/
            @"请确认目标芯片与串口模块的连接：" + "\r\n" +
            @"MCU.VCC                <--->  串口模块.VCC" + "\r\n" +
            @"MCU.GND                <--->  串口模块.GND" + "\r\n" +
            @"MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD" + "\r\n" +
            @"MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD" + "\r\n" +
            @"MCU.MODE               <--->  MCU.VCC" + "\r\n";
        /*****************************************************************/
        //上位机事件、数据定义及代码实现
        public Hc32F336xAxxProfile()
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
            // Each subscribed profile sees every event, and this exact, case-sensitive string
            // match lets only the named one start a session.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // A separate thread lets the handler return immediately while the serial exchange
                // runs.
                Thread MCUThread = new Thread(new ThreadStart(UploadThread));
                // The thread is foreground by default and is not stored, so the application waits
                // for it on exit and it cannot be joined from here.
                MCUThread.Start();
            }
        }
        //一键编程功能，执行该功能的线程
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            // The same match, here starting the erase-to-lock programming sequence.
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
            // Progress starts at 0 and gains 1 per handshake step, so a stalled bar at 3 means
            // ExecuteCMD was the step that failed.
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1.同步波特率
            if (MainForm.MainForm1.ConnectM021CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2.下载RAM代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The loader data is sent with MainForm1.Crystal, and only after the download command
            // has returned 0.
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
            // Set to a fixed 10 once the session baud rate is in place.
            MainForm.MainForm1.ProgressBarvalue = 10;

            //5.检查是否加密
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0)
                return;

            //6.读取数据、判断读取长度、计算校验和
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;
            // Runs only if the lock check and the read both returned 0.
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
            // Reset so this run does not start with a lock flag left over from a previous session.
            MainForm.MainForm1.Encrypted = false;
            // The timing starts before the handshake, so the logged time includes it.
            DateTime StartTime = DateTime.Now;

            //会同步波特率，同时检测处于哪一阶段，如果不是初始态，会通过几次复位让芯片(目标code)进入初始态，再进行同步波特率，然后Flash代码并运行、设置波特率、同步波特率
            //1.同步波特率
            //2.下载RAM代码，返回AF59A55A CGR  
            //3.运行RAM代码
            //4.同步波特率
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Same four-step handshake and progress counting as the read-only thread.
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
            // Erase must pass before the blank check. Progress is 11 going in, 12 after, and 22
            // after the blank check.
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
            // Write auto-increment is configured before any data is written.
            MainForm.MainForm1.ProgressBarvalue = 25;

            //8.写FLASH
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;
            // 70 is set only after WriteProcess("Normal") returns 0.
            MainForm.MainForm1.ProgressBarvalue = 70;

            //9.读FLASH，计算校验和，默认非分区读取
            MainForm.MainForm1.ProgressBarvalue = 75;
            // 75 replaces 70 straight away. VerifyProcess uses the same "Normal" string as the
            // write, and the lock step runs only if it returns 0.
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
            // Seconds as text, e.g. 8200 ms becomes "8.2".
            string HaoShiStr = (HaoShi / 1000).ToString();
            int dotIndex = HaoShiStr.IndexOf(".");
            // Keeps at most two decimals. For "8.2" the dot is at 1, so len = min(4, 3) = 3 and
            // "8.2" is kept whole. The dot is searched literally, and double.ToString uses the
            // current culture, so a comma separator leaves the text untrimmed.
            int len = dotIndex < 0 ? HaoShiStr.Length : Math.Min(dotIndex + 3, HaoShiStr.Length);
            // Only a run with every step passing reaches the log line.
            MainForm.MainForm1.LogInfo("连接时间" + HaoShiStr.Substring(0, len) + "秒。");
            // Called after the elapsed time is logged.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
