/*
 * Holds a chip profile whose handshake, as these threads run it, has no RAM-loader download. It
 * sends Queue and PPSL018(3000000), switches the host port's baud rate directly, then sets a base
 * address, reads a fixed 12-length block and sets the base address again. Programming then uses
 * the L022 variants of erase, blank check, auto-increment, write, verify and lock. As in the other
 * profiles, a name match on the MainForm1 events starts a worker thread. Any nonzero step result
 * ends that thread without ConnectFinish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GARLATIX
{
    /// <summary>
    /// PageSize times PageCount gives 512 × 256 = 131072 bytes, the 128K in FlashSize. The write
    /// packet is 240 bytes here.
    /// </summary>
    class ClassHC32F420
    {
        //编程器能识别的芯片名称
        public static string MCUName = "HC32F420";
        //编程器支持的频率 
        public static string[] FrequecyList = { "1000000", "500000", "250000", "115200", "76800", "38400", "19200" };
        //监控程序起始地址
        public static string StartAddress = "00000000";
        //监控程序页擦除的大小 (512字节)
        public static string PageSize = "512";
        //最大页擦除个数 (256)
        public static string PageCount = "256";
        //芯片的FLASH大小 由这两个参数确定
        public static string FlashSize = "128K";
        //监控程序默认的通讯波特率
        public static int BootloaderBaudrate = 115200;
        //监控程序的名称
        public static string RamCodeBinFile = "m_flash.hc008";
        //写Flash时数据包的大小(即存储器缓冲区的大小)
        public static uint WritePacketSize = 240;

        //ISP连接时电路图
        public static string IspConnection =
            /*****************************************************************/
            @"请确认目标芯片与串口模块的连接：" + "\r\n" +
            @"MCU.VCC           <--->    串口模块.VCC" + "\r\n" +
            @"MCU.GND           <--->    串口模块.GND" + "\r\n" +
            @"MCU.TXD(PA14)     <--->    串口模块.RXD" + "\r\n" +
            @"MCU.RXD(PA13)     <--->    串口模块.TXD" + "\r\n" +
            @"MCU.BOOT0         <--->    MCU.VCC" + "\r\n";
            /*****************************************************************/
        //上位机事件、数据定义及代码实现
        public ClassHC32F420()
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
            // Only the profile whose name equals TargetMCU.MCUName exactly, case included, starts
            // a session.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // Runs the read on a worker thread so the event raiser is not blocked.
                Thread MCUThread = new Thread(new ThreadStart(UploadThread));
                // The thread is foreground by default and unreferenced, so exiting the app waits
                // for it.
                MCUThread.Start();
            }
        }
        //一键编程功能，执行该功能的线程
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            // Same exact-name filter, starting the programming sequence.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread MCUThread = new Thread(new ThreadStart(ConnectThread));
                MCUThread.Start();
            }
        }

        //----------------------------------------------------------------------------------
        //连接芯片（只读）功能
        //1.发送一串数据0x0A0AFF80,使得MCU本身串口波特率校准
        //2.通知MCU进入下载模式
        //3.修改编程器波特率
        //4.设置基地址
        //5.读取
        //6.重新设置模式
        //7.读取数据、判断读取长度、计算校验和
        private void UploadThread()
        {
            // This read-only session also clears the lock flag before it starts.
            MainForm.MainForm1.Encrypted = false;
            // Progress counts 1 per handshake exchange, from 0 up to 5 after the second
            // SetBaseAddr.
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1.发送一串数据0x0A0AFF80,使得MCU本身串口波特率校准
            if (MainForm.MainForm1.Queue() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2.通知MCU进入下载模式
            if (MainForm.MainForm1.PPSL018(3000000) != 0)
                return;
            // Once PPSL018 returns 0, only the host side changes speed. This must happen before
            // SetBaseAddr, or that command would go out at the old rate.
            MainForm.MainForm1.ProgressBarvalue++;

            //3.由于波特率发生变化，编程器需要修改波特率。
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            //4.芯片响应入下载模式，输出0x01，连接外部时钟模式，对RCH进行分频
            byte[] SetBaseAddrCMD = { 0x00, 0x00, 0x00, 0x01 };
            // SetBaseAddr and ReadData take raw four-byte command arrays.
            if (MainForm.MainForm1.SetBaseAddr(SetBaseAddrCMD) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //5.读取
            byte[] ReadCMD = { 0x40, 0x11, 0x00, 0x00 };
            // Only the return code of this fixed read of length 12 is checked; the data read is
            // not used in this method.
            if (MainForm.MainForm1.ReadData(ReadCMD, 12) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //6.重新设置模式  
            byte[] SetBaseAddrCMD1 = new byte[4];
            // new byte[4] is zero-filled, so this sends four zero bytes before the flash read
            // starts.
            if (MainForm.MainForm1.SetBaseAddr(SetBaseAddrCMD1) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //7.读取数据、判断读取长度、计算校验和
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;

            // Reached only after UploadReadProcess returns 0.
            MainForm.MainForm1.ConnectFinish();
        }

        //----------------------------------------------------------------------------------
        //一键编程功能
        //1.发送一串数据0x0A0AFF80,使得MCU本身串口波特率校准
        //2.通知MCU进入下载模式
        //3.修改编程器波特率
        //4.设置基地址
        //5.读取ROM的基本信息
        //6.重新设置基地址
        //7.执行擦除命令
        //8.执行空白校验命令
        //9.设置写地址自增
        //10.写FLASH
        //11.读FLASH，计算校验和
        //12.执行加密命令
        //13.复位
        private void ConnectThread()
        {
            // Cleared so a lock flag from an earlier session does not carry over.
            MainForm.MainForm1.Encrypted = false;
            // Timing starts before the handshake.
            DateTime StartTime = DateTime.Now;

            //1.发送一串数据0x0A0AFF80,使得MCU本身串口波特率校准
            //2.通知MCU进入下载模式
            //3.由于波特率发生变化，编程器需要修改波特率。
            //4.芯片响应入下载模式，输出0x01，连接外部时钟模式，对RCH进行分频
            //5.读取ROM的基本信息
            //6.由于只读取ROM的基本信息(读其他的数据仍然会产生响应)，所以需要重新设置基地址
            MainForm.MainForm1.ProgressBarvalue = 0;
            // The same six-step handshake as UploadThread, with progress ending at 5.
            if (MainForm.MainForm1.Queue() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.PPSL018(3000000) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The host port speed change has to come before the first SetBaseAddr of this session.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] SetBaseAddrCMD = { 0x00, 0x00, 0x00, 0x01 };
            if (MainForm.MainForm1.SetBaseAddr(SetBaseAddrCMD) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] ReadCMD = { 0x40, 0x11, 0x00, 0x00 };
            if (MainForm.MainForm1.ReadData(ReadCMD, 12) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // All-zero base address, set before the L022 erase.
            byte[] SetBaseAddrCMD1 = new byte[4];
            if (MainForm.MainForm1.SetBaseAddr(SetBaseAddrCMD1) != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //可以执行擦除、空白校验、写、读、加密、复位操作
            //7.执行擦除命令
            if (MainForm.MainForm1.EraseProcessL022() != 0)
                return;
            // Progress jumps from 5 to 20 once the erase returns 0.
            MainForm.MainForm1.ProgressBarvalue = 20;

            //8.执行空白检查命令
            if (MainForm.MainForm1.BlankCheckProcessL022() != 0)
                return;
            // 23 after the blank check, then 25 once the auto-increment is set.
            MainForm.MainForm1.ProgressBarvalue = 23;

            //9.设置写地址自增
            if (MainForm.MainForm1.AutoNumWriteL022() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            //10.写FLASH
            if (MainForm.MainForm1.WriteProcess("L022") != 0)
                return;
            // The "L022" string selects the write variant inside WriteProcess.
            MainForm.MainForm1.ProgressBarvalue = 70;

            //11.读FLASH，计算校验和
            if (MainForm.MainForm1.AutoNumVerifyL022() != 0)
                return;
            // AutoNumVerifyL022 must return 0 before VerifyProcess("L022") runs; the bar goes from
            // 70 to 75 between the two.
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("L022") != 0)
                return;
            // 90 after verification, 91 after the lock step, and 100 at the end.
            MainForm.MainForm1.ProgressBarvalue = 90;

            //12.执行加密命令
            if (MainForm.MainForm1.EncryptProcessL022() != 0)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //13.复位
            MainForm.MainForm1.ProgressBarvalue = 100;

            // 获取响应结束的时间
            double HaoShi = (DateTime.Now - StartTime).TotalMilliseconds;
            // Elapsed seconds as text: 4375 ms gives "4.375".
            string HaoShiStr = (HaoShi / 1000).ToString();
            int dotIndex = HaoShiStr.IndexOf(".");
            // At most two decimals: the dot is at 1, so len = min(4, 5) = 4 and "4.37" is logged.
            // Text with no dot, including text using a comma from the current culture, is logged
            // whole.
            int len = dotIndex < 0 ? HaoShiStr.Length : Math.Min(dotIndex + 3, HaoShiStr.Length);
            // Only fully successful runs log a time.
            MainForm.MainForm1.LogInfo("连接时间" + HaoShiStr.Substring(0, len) + "秒。");
            // Ends the session after the log line.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
