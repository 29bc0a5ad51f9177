/*
 * Holds a chip profile whose handshake starts with ConnectF155CMD and sends the RAM loader with a
 * fixed 10000000 instead of the user's Crystal setting. As elsewhere, the constructor hooks
 * MainForm1's OnUpload and OnConnect, and a name match starts a worker thread. The read-only
 * thread syncs, loads and runs the RAM code, sets the session baud rate, checks the lock and
 * reads. The programming thread does the same handshake, then erases, blank-checks, writes,
 * verifies and locks with the "M036" variant. A nonzero result from any step ends the thread
 * without ConnectFinish.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    /// <summary>
    /// 512 × 256 = 131072 bytes, the 128K in FlashSize. The loader's default link speed is 500000
    /// here, and IspConnection gives both half-duplex and full-duplex wiring.
    /// </summary>
    class ClassHC32F431
    {
        //编程器能识别的芯片名称
        public static string MCUName = "HC32F431";
        //编程器支持的频率 
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        //监控程序起始地址
        public static string StartAddress = "00000000";
        //监控程序页擦除的大小 (512字节)
        public static string PageSize = "512";
        //最大页擦除个数 (256)
        public static string PageCount = "256";
        //芯片的FLASH大小 由这两个参数确定
        public static string FlashSize = "128K";
        //监控程序默认的通讯波特率
        public static int BootloaderBaudrate = 500000;
        //监控程序的名称
        public static string RamCodeBinFile = "m_flash.hc036";
        //写Flash时数据包的大小(即存储器缓冲区的大小)
        public static uint WritePacketSize = 512;

        //ISP连接时电路图
        public static string IspConnection =
            /*****************************************************************/
            @"请确认XHLink的连接：" + "\r\n" +
            @"J6.ISP            <--->    J6.GND" + "\r\n" +
            @"J6.3V3            <--->    J6.VCC" + "\r\n" +
            @"请确认目标芯片与XHLink的连接：" + "\r\n" +
            @"半双工：" + "\r\n" +
            @"MCU.VCC           <--->    XHLink.3V3" + "\r\n" +
            @"MCU.GND           <--->    XHLink.GND" + "\r\n" +
            @"MCU.RST           <--->    XHLink.RST" + "\r\n" +
            @"MCU.TOOL0/MD(P50) <--->    XHLink.DIO" + "\r\n" +
            @"全双工：" + "\r\n" +
            @"MCU.VCC                      <--->    XHLink.3V3" + "\r\n" +
            @"MCU.GND                      <--->    XHLink.GND" + "\r\n" +
            @"MCU.RST                      <--->    XHLink.RST" + "\r\n" +
            @"MCU.TOOL0/MD(P50)            <--->    XHLink.DIO" + "\r\n" +
            @"MCU.TOOLTxD(PB6)/SWDIO(PB2)  <--->    XHLink.RX" + "\r\n" +
            @"MCU.TOOLRxD(PB7)/SWCLK(PB1)  <--->    XHLink.TX" + "\r\n";
        /*****************************************************************/
        //上位机事件、数据定义及代码实现
        public ClassHC32F431()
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
            // Starts a session only for an exact, case-sensitive match with MCUName.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The read runs on a worker thread so the handler returns immediately.
                Thread MCUThread = new Thread(new ThreadStart(UploadThread));
                // The thread is foreground by default, so the process waits for it to finish.
                MCUThread.Start();
            }
        }
        //一键编程功能，执行该功能的线程
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            // Same filter, for the programming sequence.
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
            // Each handshake step adds 1 from 0, so the bar shows which step failed: 1 means
            // ConnectF155CMD passed and the download command did not.
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1.同步波特率
            if (MainForm.MainForm1.ConnectF155CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2.下载RAM代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // A fixed 10000000 is passed here, so the user's Crystal setting has no effect on this
            // step.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //3.运行RAM代码
            if (MainForm.MainForm1.ExecuteCMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //4.同步波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0)
                return;
            // Fixed at 10 once the session baud rate is set.
            MainForm.MainForm1.ProgressBarvalue = 10;

            //5.检查是否加密
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0)
                return;

            //6.读取数据、判断读取长度、计算校验和
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;
            // Runs only after the lock check and the read both return 0.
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
            // Resets the lock flag at the start of programming.
            MainForm.MainForm1.Encrypted = false;
            // Start time for the final log line, measured from before the handshake.
            DateTime StartTime = DateTime.Now;

            //会同步波特率，同时检测处于哪一阶段，如果不是初始态，会通过几次复位让芯片(目标code)进入初始态，再进行同步波特率，然后Flash代码并运行、设置波特率、同步波特率
            //1.同步波特率
            //2.下载RAM代码，返回AF59A55A CGR  
            //3.运行RAM代码
            //4.同步波特率
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Same handshake and fixed 10000000 argument as the read-only thread.
            if (MainForm.MainForm1.ConnectF155CMD() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0)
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
            // Progress is 11 before the erase and 12 after, then 22 after the blank check.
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
            // Auto-increment is set before any write packet.
            MainForm.MainForm1.ProgressBarvalue = 25;

            //8.写FLASH
            if (MainForm.MainForm1.WriteProcess("Normal") != 0)
                return;
            // 70 once WriteProcess("Normal") returns 0.
            MainForm.MainForm1.ProgressBarvalue = 70;

            //9.读FLASH，计算校验和，默认非分区读取
            MainForm.MainForm1.ProgressBarvalue = 75;
            // 75 replaces 70 at once. Verification must pass before the bar reaches 90 and the
            // "M036" lock step runs.
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0)
                return;

            //10.模拟软件设置写保护
            MainForm.MainForm1.ProgressBarvalue = 90;

            //11.执行加密命令
            if (MainForm.MainForm1.EncryptProcess("M036") != 0)
                return;

            //12.复位
            MainForm.MainForm1.ProgressBarvalue = 100;

            // 获取响应结束的时间
            double HaoShi = (DateTime.Now - StartTime).TotalMilliseconds;
            // Seconds as text: 15030 ms gives "15.03".
            string HaoShiStr = (HaoShi / 1000).ToString();
            int dotIndex = HaoShiStr.IndexOf(".");
            // Two-decimal cut: the dot is at 2, so len = min(5, 5) = 5 and "15.03" stays as is.
            // Text with no dot is logged whole, including a comma separator produced by the
            // current culture.
            int len = dotIndex < 0 ? HaoShiStr.Length : Math.Min(dotIndex + 3, HaoShiStr.Length);
            // Logged only when every earlier step returned 0.
            MainForm.MainForm1.LogInfo("连接时间" + HaoShiStr.Substring(0, len) + "秒。");
            // Final call, made after the timing is logged.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
