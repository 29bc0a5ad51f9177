/*
 * Describes the HC32A4A8 chip and runs its ISP jobs. The flow matches the HC32A4A0 profile,
 * differing only in the RAM-code file. A matching OnUpload or OnConnect event starts a thread that
 * connects with ConnectL020CMD, loads and executes RAM code at 0x20000000 and raises the baud
 * rate. Upload then reads flash back. Connect erases, blank-checks, writes a serial number, writes
 * and verifies in "Normal" mode and locks with "M020", all through MainForm.MainForm1.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32A4A8
    {
        public static string MCUName = "HC32A4A8";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };                 //ISP通信频率
        public static string StartAddress = "00000000";     //代码起始地址
        public static string PageSize = "8192";             //Flash扇区字节数
        /// <summary>
        /// 256 × 8192 = 2097152 bytes, matching FlashSize "2M".
        /// </summary>
        public static string PageCount = "256";              //Flash扇区数
        public static string FlashSize = "2M";            //Flash容量
        public static int BootloaderBaudrate = 115200;      //ISP通信波特率
        /// <summary>
        /// The only field that differs from the HC32A4A0 profile; both chips share layout, baud
        /// list and wiring text.
        /// </summary>
        public static string RamCodeBinFile = "m_flash.hc037";                     //RamCode文件名
        public static uint WritePacketSize = 512;           //编程包长度
        public static string IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC            <--->    串口模块.VCC\r\n" +
            "MCU.GND            <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\n" +
            "MCU.MODE           <--->    MCU.VCC\r\n";

        //构造函数
        public ClassHC32A4A8()
        {
            // Every instance subscribes again, so a second instance would double the work per
            // event.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }
        public void OnUpload(Object source, MCUEventArgs MCUArgs)   //上传
        {
            // Events for other chip names are ignored; the comparison is exact and case-sensitive.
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
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Any nonzero result stops the thread at once, with no later step attempted.
            if (MainForm.MainForm1.ConnectL020CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            // The bar goes from 4 to 10 once the baud switch succeeds.
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Flash is read back only after the encryption check returns 0.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
        void ConnectThread()
        {
            // Cleared per connect run, since the flag is stored on the shared form.
            MainForm.MainForm1.Encrypted = false;               //解密标志
            DateTime dt = DateTime.Now;
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL020CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // The bar shows 11 for erase and 12 for blank check, then jumps to 22.
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            // The lock step runs only after verify has returned 0.
            if (MainForm.MainForm1.EncryptProcess("M020") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Two decimal places of seconds are kept: "9.876" gives index 1 and "9.87".
            String strTime = ((DateTime.Now - dt).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = strTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + strTime.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }

    }
}
