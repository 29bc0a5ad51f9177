/*
 * Describes the HC32A448 chip and runs its two ISP jobs. Static fields hold the flash layout, baud
 * choices, RAM-code file name and wiring text. An instance subscribes to the main form's OnUpload
 * and OnConnect events and starts a worker thread when the event names this chip. Both threads run
 * the same handshake through MainForm.MainForm1. The upload thread then reads flash back; the
 * connect thread erases, blank-checks, numbers, writes, verifies and locks it. Any step that
 * returns nonzero ends the thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32A448
    {
        public static string MCUName = "HC32A448";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };                 //ISP通信频率
        public static string StartAddress = "00000000";     //代码起始地址
        /// <summary>
        /// PageSize times PageCount matches FlashSize: 8192 × 32 = 262144 bytes, which is 256K; all
        /// three are kept as strings, not numbers.
        /// </summary>
        public static string PageSize = "8192";             //Flash扇区字节数
        public static string PageCount = "32";              //Flash扇区数
        public static string FlashSize = "256K";            //Flash容量
        public static int BootloaderBaudrate = 115200;      //ISP通信波特率
        public static string RamCodeBinFile = "m_flash.hc032";                     //RamCode文件名
        public static uint WritePacketSize = 512;           //编程包长度
        public static string IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
            "MCU.RESET         <--->    串口模块.RTS/DTR\r\n" +
            "MCU.MODE          <--->    MCU.VCC\r\n";

        //构造函数
        public ClassHC32A448()
        {
            // Every constructed instance adds another handler to each event, so constructing the
            // class twice would start two threads for each matching event.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)   //上传
        {
            // Every subscribed chip profile receives each event; this ordinal, case-sensitive name
            // match keeps requests for other chips from starting work here.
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
            //上传过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            // Each step returns 0 on success; any other value ends the thread before the next step
            // runs.
            if (MainForm.MainForm1.ConnectL032CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            // After four successful increments the bar reads 4; it is then set to 10 to mark the
            // end of the handshake.
            MainForm.MainForm1.ProgressBarvalue = 10;
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }

        //连接线程
        void ConnectThread()
        {
            // Encrypted is shared form state, so it is cleared at the start of each connect run
            // rather than keeping the previous run's value.
            MainForm.MainForm1.Encrypted = false;
            DateTime dt = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL032CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Starting from 10, the two increments show 11 before erase and 12 before blank check.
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
            // Write and verify pass "Normal", while the lock step passes "M039".
            if (MainForm.MainForm1.EncryptProcess("M039") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Elapsed time in seconds; keeping index + 3 characters leaves two decimals, so
            // "3.14159" gives index 1 and Substring(0, 4) = "3.14".
            String strTime = ((DateTime.Now - dt).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = strTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + strTime.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }

    }
}
