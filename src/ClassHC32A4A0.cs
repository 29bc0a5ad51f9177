/*
 * Describes the HC32A4A0 chip and runs its ISP jobs on worker threads started by the main form's
 * OnUpload and OnConnect events. The handshake uses ConnectL020CMD, RAM code at 0x20000000,
 * execute and a baud switch. After that, upload reads flash back. Connect erases, blank-checks,
 * writes a serial number, writes and verifies in "Normal" mode, and locks with "M020". Every step
 * is a call on MainForm.MainForm1 whose nonzero return ends the thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32A4A0
    {
        public static string MCUName = "HC32A4A0";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };                 //ISP通信频率
        public static string StartAddress = "00000000";     //代码起始地址
        public static string PageSize = "8192";             //Flash扇区字节数
        /// <summary>
        /// 256 sectors × 8192 bytes = 2097152 bytes, the 2M in FlashSize.
        /// </summary>
        public static string PageCount = "256";              //Flash扇区数
        public static string FlashSize = "2M";            //Flash容量
        public static int BootloaderBaudrate = 115200;      //ISP通信波特率
        /// <summary>
        /// Names the RAM-code file to send; the HC32A4A8 profile uses the same handshake with a
        /// different file.
        /// </summary>
        public static string RamCodeBinFile = "m_flash.hc020";                     //RamCode文件名
        public static uint WritePacketSize = 512;           //编程包长度
        public static string IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC            <--->    串口模块.VCC\r\n" +
            "MCU.GND            <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\n" +
            "MCU.MODE           <--->    MCU.VCC\r\n";

        //构造函数
        public ClassHC32A4A0()
        {
            // One handler pair per instance; constructing twice would start duplicate threads.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }
        public void OnUpload(Object source, MCUEventArgs MCUArgs)   //上传
        {
            // Exact, case-sensitive match against "HC32A4A0" gates the work.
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
            // Steps run strictly in this order, and each later step is reached only if the
            // previous one returned 0.
            if (MainForm.MainForm1.ConnectL020CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            // Four increments give 4, then the bar is set to 10 once the new baud rate is in
            // effect.
            MainForm.MainForm1.ProgressBarvalue = 10;
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
        void ConnectThread()
        {
            // Cleared at the start of each connect run, because the shared form keeps the flag
            // between runs.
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
            // The bar reads 11 before erase and 12 before blank check.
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
            // Verify runs only after the write has returned 0, in the same "Normal" mode.
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M020") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // TotalMilliseconds / 1000 gives seconds; index + 3 keeps two decimals, e.g. "5.0812"
            // → "5.08".
            String strTime = ((DateTime.Now - dt).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = strTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + strTime.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
    }
}
