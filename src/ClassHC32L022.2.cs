/*
 * Holds the profile for the part named HC32F002x4xx and runs its upload and connect jobs on worker
 * threads started from MainForm1's static OnUpload and OnConnect events. Both jobs start with
 * ConnectL022CMD and Queue, send PPS(6000000), set the host port to MainForm1.BaudRate, and set a
 * base address. They then do one ReadData and, before any flash step, reset the base to zero
 * bytes. Only the connect job adds ReadOutProtectionL022 before that reset. It then erases,
 * blank-checks, writes and checks the auto number, writes and verifies in L022 mode, and encrypts.
 * Any non-success result ends the job without ConnectFinish.
 */
using MainForm;
using System;
using System.Collections.Generic;
using System.Threading;



namespace GARLATIX
{
    class ClassHC32L022
    {
        /// <summary>
        /// The event's target name must equal this exact string.
        /// </summary>
        static public String MCUName = "HC32F002x4xx";
        static public String[] FrequecyList = { "1000000", "256000", "128000", "115200" , "76800", "38400" };
        static public String StartAddress = "00000000";
        static public String PageSize = "512";
        /// <summary>
        /// 512 bytes × 36 pages = 18432 bytes, the 18K in FlashSize.
        /// </summary>
        static public String PageCount = "36";
        static public String FlashSize = "18K";
        static public int BootloaderBaudrate = 115200;
        static public String RamCodeBinFile = "m_flash.hc008";
        static public uint WritePacketSize = 240;
        /// <summary>
        /// Reset goes through RSTB to the adapter's RTS/DTR; this list has no mode-pin line.
        /// </summary>
        static public String IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PD01)     <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PC07)     <--->    串口模块.TXD\r\n" +
                                             "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n";

        //构造函数-初始化函数
        public ClassHC32L022()
        {
            // Adds handlers to static events, so a second instance would make each event start two
            // threads.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }


        /// <summary>
        /// On a match, spawns a foreground thread and returns without waiting.
        /// </summary>
        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread m_Thread = new Thread(UploadThread);
                m_Thread.Start();
            }
        }


        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread m_Thread = new Thread(ConnectThread);
                m_Thread.Start();
            }
        }

        /// <summary>
        /// The bar goes 1 after connect and queue, 2 after PPS, then 3, 4 and 5; the upload path
        /// has no read-out protection step.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.Encrypted = false;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectL022CMD() != Error.E_SUCCESS) return;
            if (MainForm1.Queue() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            // The device is sent the PPS command first, and only afterwards is the host port's
            // BaudRate changed.
            if (MainForm1.PPS(6000000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;

            byte[] BaseAddr = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            // A two-byte argument here, against four bytes in the HC32F052 profile; ReadData still
            // gets a count of 12.
            byte[] temp = new byte[2] { 0x90, 0x0d };
            if (MainForm1.ReadData(temp, 12) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            byte[] BaseAddr1 = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr1) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //上传MCU Flash数据
            if (MainForm1.UploadReadProcess() != Error.E_SUCCESS) return;            

            // Not reached after any failure.
            MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Encrypted is cleared and timing starts before any serial traffic.
        /// </summary>
        private void ConnectThread()
        {
            MainForm1.Encrypted = false;
            DateTime beforDT = System.DateTime.Now;

            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectL022CMD() != Error.E_SUCCESS) return;
            if (MainForm1.Queue() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.PPS(6000000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;

            byte[] BaseAddr = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            byte[] temp = new byte[2] { 0x90, 0x0d };
            if (MainForm1.ReadData(temp, 12) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            // Runs between ReadData and the base reset. It sets the bar to 10, which becomes 11
            // after the reset and 20 after erase.
            if (MainForm1.ReadOutProtectionL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 10;

            byte[] BaseAddr1 = new byte[4]{0x00,0x00,0x00,0x00};
            if (MainForm1.SetBaseAddr(BaseAddr1) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //擦除Flash
            if (MainForm1.EraseProcessL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 20;

            //空检查
            if (MainForm1.BlankCheckProcessL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 23;

            //自增号烧录
            if (MainForm1.AutoNumWriteL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 25;

            //写数据
            if (MainForm1.WriteProcess("L022") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 70;

            // Checks the auto number after the full write, before the read-back verification.
            if (MainForm1.AutoNumVerifyL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 75;

            //读校验
            if (MainForm1.VerifyProcess("L022") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 90;

            if (MainForm1.EncryptProcessL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 100;

            DateTime afterDT = System.DateTime.Now;

            // Example: 4.5 → "4.5", '.' at 1, 1 + 3 = 4 is not < 3, so the text is unchanged.
            String tempStr = ((afterDT - beforDT).TotalMilliseconds / 1000).ToString();
            int index = tempStr.IndexOf(".");
            if (index >= 0 && index + 3 < tempStr.Length) tempStr = tempStr.Substring(0, index + 3);
            MainForm1.LogInfo("连接时间" + tempStr + "秒。");
            // Log and finish run only on a fully successful pass.
            MainForm1.ConnectFinish();
        }
    }
}
