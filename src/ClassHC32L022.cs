/*
 * Describes the chip whose MCUName is "HC32F002x4xx" and runs its ISP jobs, using a different
 * sequence from the RAM-code chips. After connecting, the thread calls Queue and then PPS at
 * 6000000, and the local serial port takes the chosen baud rate. The base address is set, a chip
 * ID is read, and the base address is set again. Upload then reads flash back. Connect also checks
 * read-out protection, erases, blank-checks, writes and verifies the serial number and image in
 * "L022" mode, and locks. A nonzero step result ends the thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32L022
    {
        /// <summary>
        /// Events must carry "HC32F002x4xx" to reach this class; the class name plays no part in
        /// matching.
        /// </summary>
        public static string MCUName = "HC32F002x4xx";
        /// <summary>
        /// Six baud choices from 1000000 down to 38400; 115200, the bootloader rate, is fourth.
        /// </summary>
        public static string[] FrequecyList = { "1000000", "256000", "128000", "115200", "76800", "38400" };
        public static string StartAddress = "00000000";     //代码起始地址
        /// <summary>
        /// 512 × 36 = 18432 bytes, the 18K in FlashSize.
        /// </summary>
        public static string PageSize = "512";              //Flash扇区字节数
        public static string PageCount = "36";              //Flash扇区数
        public static string FlashSize = "18K";             //Flash容量
        public static int BootloaderBaudrate = 115200;      //ISP通信波特率
        public static string RamCodeBinFile = "m_flash.hc008";                     //RamCode文件名
        /// <summary>
        /// Packets are 240 bytes here, against 512 for the larger-sector chips.
        /// </summary>
        public static uint WritePacketSize = 240;           //编程包长度
        public static string IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PD01)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PC07)     <--->    串口模块.TXD\r\n" +
            "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n";

        //构造函数
        public ClassHC32L022()
        {
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }
        public void OnUpload(Object source, MCUEventArgs MCUArgs)   //上传
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thradETUpload = new Thread(UploadThread);
                thradETUpload.Start();
            }
        }
        public void OnConnect(Object source, MCUEventArgs MCUArgs)  //导入设置
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thradETConnect = new Thread(ConnectThread);
                thradETConnect.Start();
            }
        }

        //上传线程
        void UploadThread()
        {
            // Unlike the A-series upload threads, this upload also clears Encrypted and runs no
            // encryption check before reading.
            MainForm.MainForm1.Encrypted = false;               //解密标志
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL022CMD() != 0) return;//连接ISP
            // Queue runs right after the connect and must return 0 before the PPS step.
            if (MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.PPS(6000000) != 0) return; //6M频率
            MainForm.MainForm1.ProgressBarvalue++;
            // The local port switches to the chosen rate only after PPS returns 0, so the PPS
            // command itself goes out at the previous rate.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] SetBaseData = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(SetBaseData) != 0) return;  //设置基地址为BootLoader
            MainForm.MainForm1.ProgressBarvalue++;

            // The two command bytes and the length 12 are passed unchanged to ReadData.
            byte[] ReadAddr = new byte[2] { 0x90, 0x0D };
            if (MainForm.MainForm1.ReadData(ReadAddr, 12) != 0) return;   //读取芯片型号
            MainForm.MainForm1.ProgressBarvalue++;
            // The base address is set back to zero before the read-back, so addresses after this
            // point refer to flash.
            byte[] SetBaseData1= new byte[4] { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(SetBaseData1) != 0) return;  //设置基地址为Flash
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }

        void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;               //解密标志
            DateTime dt = DateTime.Now;
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL022CMD() != 0) return;
            if (MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.PPS(6000000) != 0) return; //6M频率
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] SetBaseData = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(SetBaseData) != 0) return;  //设置基地址为BootLoader
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] ReadAddr = new byte[2] { 0x90, 0x0D };
            if (MainForm.MainForm1.ReadData(ReadAddr,12)!=0 ) return;   //读取芯片型号
            MainForm.MainForm1.ProgressBarvalue++;
            // Read-out protection is handled while the base address still points at the
            // bootloader, before the switch to zero.
            if (MainForm.MainForm1.ReadOutProtectionL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            byte[] SetBaseData1 = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(SetBaseData1) != 0) return;  //设置基地址为Flash
            MainForm.MainForm1.ProgressBarvalue++;
            // Erase, blank check and serial-number write use the L022-specific calls; the bar
            // moves 11 → 20 → 23 → 25.
            if (MainForm.MainForm1.EraseProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.BlankCheckProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.AutoNumWriteL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            if (MainForm.MainForm1.WriteProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            // The serial number is verified between the image write and the image verify, and the
            // bar moves 70 → 75.
            if (MainForm.MainForm1.AutoNumVerifyL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            // Locking uses EncryptProcessL022 and takes no mode string, unlike the other profiles.
            if (MainForm.MainForm1.EncryptProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Seconds with two decimals, e.g. "4.567" gives index 1 and Substring(0, 4) = "4.56".
            String strTime = ((DateTime.Now-dt).TotalMilliseconds/1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = strTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + strTime.Substring(0, index+3)+"秒。");

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }

    }
}
