/*
 * Defines the HC32F052 and HC32A052 profile and runs its upload and connect jobs on new threads
 * when MainForm1 raises OnUpload or OnConnect for this name. Unlike the RAM-code profiles, both
 * jobs open with ConnectL022CMD and Queue, send PPSL018(1500000), and then switch the local port
 * to MainForm1.BaudRate. Next they set a base address, issue one ReadData, and reset the base to
 * zero bytes. Upload then reads flash. Connect erases, blank-checks, writes the auto number,
 * writes and verifies in L022 mode, checks the auto number, and encrypts. A step that fails ends
 * the job without ConnectFinish.
 */
using MainForm;
using System;
using System.Collections.Generic;
using System.Threading;



namespace GARLATIX
{
    class ClassHC32F052
    {
        /// <summary>
        /// One string holding both names with a slash; an event must carry this exact text to
        /// match.
        /// </summary>
        static public String MCUName = "HC32F052/HC32A052";
        static public String[] FrequecyList = { "500000", "250000", "115200", "76800", "38400","19200"};
        static public String StartAddress = "00000000";
        static public String PageSize = "512";
        /// <summary>
        /// 512-byte pages × 256 = 131072 bytes, the 128K in FlashSize.
        /// </summary>
        static public String PageCount = "256";
        static public String FlashSize = "128K";
        static public int BootloaderBaudrate = 115200;
        static public String RamCodeBinFile = "m_flash.hc008";
        /// <summary>
        /// Smaller than the 512 used by the 8192-byte-page profiles.
        /// </summary>
        static public uint WritePacketSize = 240;
        static public String IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
                                             "MCU.BOOT0         <--->    MCU.VCC\r\n";

        //构造函数-初始化函数
        public ClassHC32F052()
        {
            // Static events: every instance built adds another handler to each event.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }


        /// <summary>
        /// Starts a foreground thread on a name match and returns at once.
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
        /// Clears Encrypted as the connect job does. The bar counts 1 after connect and queue, 2
        /// after PPS, then 3, 4 and 5 around the base-address steps.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.Encrypted = false;
            MainForm1.ProgressBarvalue = 0;
            // Both calls must succeed before the first tick; Queue runs only after ConnectL022CMD
            // returns success.
            if (MainForm1.ConnectL022CMD() != Error.E_SUCCESS) return;
            if (MainForm1.Queue() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.PPSL018(1500000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            // Only the host side of the port is changed, after the device has accepted the PPSL018
            // command.
            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;

            byte[] BaseAddr = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            // ReadData takes this four-byte argument and a count of 12; only its return code is
            // checked here.
            byte[] temp = new byte[4] { 0x40, 0x1b, 0x00, 0x00 };
            if (MainForm1.ReadData(temp, 12) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            // Resets the base with four zero bytes, so later flash steps run against that base
            // rather than the one set above.
            byte[] BaseAddr1 = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr1) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //上传MCU Flash数据
            if (MainForm1.UploadReadProcess() != Error.E_SUCCESS) return;

            // Skipped on any failed step.
            MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Encrypted is cleared and the start time taken before the first command, so the logged
        /// time spans every step.
        /// </summary>
        private void ConnectThread()
        {
            MainForm1.Encrypted = false;
            DateTime beforDT = System.DateTime.Now;

            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectL022CMD() != Error.E_SUCCESS) return;
            if (MainForm1.Queue() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.PPSL018(1500000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;

            byte[] BaseAddr = new byte[4] { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            byte[] temp = new byte[4] { 0x40, 0x1b, 0x00, 0x00 };
            if (MainForm1.ReadData(temp, 12) != Error.E_SUCCESS) return;
             MainForm1.ProgressBarvalue++;

            byte[] BaseAddr1 = new byte[4] { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr1) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //擦除Flash
            if (MainForm1.EraseProcessL022() != Error.E_SUCCESS) return;
            // The bar jumps from 5 to 20 after erase, then goes to 23 and 25.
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

            // The auto-number check runs after the full write and before the read verification.
            if (MainForm1.AutoNumVerifyL022() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 75;

            //读校验
            if (MainForm1.VerifyProcess("L022") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 90;

            if (MainForm1.EncryptProcessL022() != Error.E_SUCCESS) return;
            // The increment is replaced at once by 100.
            MainForm1.ProgressBarvalue++;
            MainForm1.ProgressBarvalue = 100;

            DateTime afterDT = System.DateTime.Now;

            // Two-decimal truncation: 9.876 → '.' at 1, 1 + 3 = 4 < 5 → "9.87".
            String tempStr = ((afterDT - beforDT).TotalMilliseconds / 1000).ToString();
            int index = tempStr.IndexOf(".");
            if (index >= 0 && index + 3 < tempStr.Length) tempStr = tempStr.Substring(0, index + 3);
            MainForm1.LogInfo("连接时间" + tempStr + "秒。");
            // Reached only when all steps succeeded.
            MainForm1.ConnectFinish();
        }
    }
}
