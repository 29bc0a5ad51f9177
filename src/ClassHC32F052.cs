/*
 * Registers handlers with the shared main form so that, when the user picks the chip named by
 * MCUName, either a read-back or a full programming run starts on a new thread. Both runs open the
 * link with ConnectL022CMD, Queue and PPSL018. They then switch the host port to the selected
 * BaudRate, set a base address, read from one address there and set the base back to zero. Upload
 * then reads the flash back, while Connect goes on through erase, blank check, write, verify and
 * lock. Each step returns nonzero on failure and the thread stops at once, so ConnectFinish runs
 * only when every step has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARLATIX
{
    class ClassHC32F052
    {
        public static string MCUName = "HC32F052/HC32A052";
        /// <summary>
        /// Rates offered to the user; the chosen one reaches this code as BaudRate and is applied
        /// to the host port after PPSL018 succeeds.
        /// </summary>
        public static string[] FrequecyList = new string[] { "500000", "250000", "115200", "76800", "38400", "19200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// The flash has PageCount pages of PageSize bytes, so 512 × 256 = 131072 bytes, the 128K
        /// in FlashSize. All three are strings and must be kept consistent by hand.
        /// </summary>
        public static string PageCount = "256";
        public static string FlashSize = "128K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc008";
        public static UInt32 WritePacketSize = 240;
        /// <summary>
        /// Wiring text shown to the user: the chip's TX goes to the adapter's RX and its RX to TX,
        /// and BOOT0 is tied to VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
            "MCU.BOOT0         <--->    MCU.VCC\r\n";

        public ClassHC32F052()
        {
            // Every chip class subscribes to the same two events, so constructing this class twice
            // would add a second handler and start two threads per request.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            // Every chip class receives every event; this name comparison makes sure only the
            // class for the selected chip acts.
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F052.MCUName)
            {
                // The whole serial exchange runs on its own thread so that the code raising the
                // event returns at once; progress and logging go through the shared form object.
                System.Threading.Thread thread = new System.Threading.Thread(UploadThread);
                thread.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F052.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(ConnectThread);
                thread.Start();
            }
        }



        private void UploadThread()
        {
            MainForm.MainForm1.Encrypted = false;
            // During setup, progress rises by one per successful step, reaching 5 before the
            // read-back starts.
            MainForm.MainForm1.ProgressBarvalue = 0;

            //连接L022的CMD命令
            if (MainForm.MainForm1.ConnectL022CMD() != 0) return;

            //队列命令
            if (MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //1.5M进行通讯
            if (MainForm.MainForm1.PPSL018(1.5 * 1000 * 1000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //更改为所选波特率
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            //设置基地址为0x00001000
            byte[] BaseAddr = { 0x00, 0x00, 0x10, 0x00 };
            // Read most significant byte first, these bytes form 0x00001000, which matches the
            // comment. The ReadData address below matches its comment only when read least
            // significant byte first, so the two calls take opposite byte orders.
            if (MainForm.MainForm1.SetBaseAddr(BaseAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;


            // 读取地址0x0000_1B40的值
            byte[] ReadAddr = { 0x40, 0x1B, 0x00, 0x00 };
            // Any nonzero return leaves the thread right away, so the steps below and
            // ConnectFinish are skipped.
            if (MainForm.MainForm1.ReadData(ReadAddr, 12) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //设置基地址为0
            byte[] BaseAddr1 = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(BaseAddr1) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //上传数据
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            // Reached only when every step above returned 0.
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;

            // Start time for the elapsed-time message logged after the lock step.
            DateTime dt1 = DateTime.Now;

            MainForm.MainForm1.ProgressBarvalue = 0;


            //连接L022的CMD命令
            if (MainForm.MainForm1.ConnectL022CMD() != 0) return;

            //队列命令
            if (MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //1.5M进行通讯
            if (MainForm.MainForm1.PPSL018(1.5 * 1000 * 1000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //更改为所选波特率
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            //设置基地址为0x00001000
            byte[] BaseAddr = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(BaseAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;


            // 读取地址0x0000_1B40的值
            byte[] ReadAddr = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm.MainForm1.ReadData(ReadAddr, 12) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //设置基地址为0
            byte[] BaseAddr1 = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(BaseAddr1) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            

            //擦除
            if (MainForm.MainForm1.EraseProcessL022() != 0) return;
            // After setup ends at 5, progress jumps to fixed marks: 20 after erase, 23 after blank
            // check, then 25, 70, 75 and 90 around writing and verifying.
            MainForm.MainForm1.ProgressBarvalue = 20;

            //空片检查
            if (MainForm.MainForm1.BlankCheckProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;


            //自动烧录
            if (MainForm.MainForm1.AutoNumWriteL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            //写入
            if (MainForm.MainForm1.WriteProcess("L022") != 0) return;
            // Writing and verifying both pass "L022", and each is preceded by its matching AutoNum
            // L022 call.
            MainForm.MainForm1.ProgressBarvalue = 70;

            //自动校验
            if (MainForm.MainForm1.AutoNumVerifyL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;

            //成功写入Flash，进行数据校验
            if (MainForm.MainForm1.VerifyProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //加密
            if (MainForm.MainForm1.EncryptProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.ProgressBarvalue = 100;

            //写入完成
            TimeSpan ts = DateTime.Now - dt1;
            // Seconds are turned into text and cut to two decimals. For example, 12.3456 gives
            // idex 2 and Substring(0, 5) yields "12.34".
            string interval = (ts.TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int idex = interval.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + interval.Substring(0, Math.Min(idex + 3, interval.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }

       

    }
}
