/*
 * Describes the HC32A472xExx chip and runs its ISP jobs. A matching OnUpload or OnConnect event
 * starts a worker thread. The thread opens with ConnectM021CMD, sends the RAM code to 0x20000000,
 * executes it and switches to the chosen baud rate. Upload then checks encryption and reads flash
 * back. Connect erases, blank-checks, numbers, writes and verifies in "Normal" mode, then locks
 * with "M020". Progress and timing are reported on the shared main form.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace GARLATIX
{
    class Hc32A472xExxTarget
    {
        public static string MCUName = "HC32A472xExx";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };                 //ISP通信频率
        public static string StartAddress = "00000000";     //代码起始地址
        public static string PageSize = "8192";             //Flash扇区字节数
        /// <summary>
        /// 8192 × 64 = 524288 bytes, the 512K given in FlashSize; sizes are strings here.
        /// </summary>
        public static string PageCount = "64";              //Flash扇区数
        public static string FlashSize = "512K";            //Flash容量
        public static int BootloaderBaudrate = 115200;      //ISP通信波特率
        public static string RamCodeBinFile = "m_flash.hc021";                     //RamCode文件名
        public static uint WritePacketSize = 512;           //编程包长度
        /// <summary>
        /// This wiring text lists no reset line, and the TX/RX lines each name three alternative
        /// pins.
        /// </summary>
        public static string IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC                <--->  串口模块.VCC\r\n" +
            "MCU.GND                <--->  串口模块.GND\r\n" +
            "MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD\r\n" +
            "MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD\r\n" +
            "MCU.MODE               <--->  MCU.VCC\r\n";

        //构造函数
        public Hc32A472xExxTarget()
        {
            // Subscriptions are added per instance, so one instance gives one thread per matching
            // event.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }
        public void OnUpload(Object source, MCUEventArgs MCUArgs)   //上传
        {
            // String equality on MCUName decides whether this profile acts; other chips' events
            // pass through untouched.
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
            // A nonzero result from any step returns at once, leaving later steps and the progress
            // updates unrun.
            if (MainForm.MainForm1.ConnectM021CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // The encryption check must return 0 before any flash is read back.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
        void ConnectThread()
        {
            // Reset so this run's lock and read state starts from false, since the flag is shared
            // form state.
            MainForm.MainForm1.Encrypted = false;               //解密标志
            DateTime dt = DateTime.Now;
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectM021CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // The bar shows 11 during erase, then 12 during blank check, then jumps to 22.
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // Writing follows the serial-number step; the bar then moves 25 → 70 → 75 before
            // verify.
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
       
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M020") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Seconds with two decimals: "7.2519" gives index 1, so Substring(0, 4) = "7.25".
            String strTime = ((DateTime.Now - dt).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = strTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + strTime.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
    }
}
