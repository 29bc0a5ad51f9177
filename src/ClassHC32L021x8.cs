/*
 * Defines the HC32L021x8xx profile with its layout, rates and wiring prompt, and hooks the main
 * form's upload and connect events. Each handler starts a thread only when the selected chip name
 * equals MCUName. Both sequences open with the SY-prefixed handshake: connect, SYQueue, SYPPS at
 * 6000000, then move the port to the user's baud rate. Upload then sets a zero base address and
 * reads flash back. Connect checks protection, erases, blank-checks, programs, verifies and
 * protects, stopping at the first nonzero result.
 */
using System;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32L021x8
    {
        public static string MCUName = "HC32L021x8xx";
        public static string[] FrequecyList = { "1500000", "1000000", "128000", "115200", "76800", "38400" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        /// <summary>
        /// This class never writes this value to the port; only the user's BaudRate is applied,
        /// after SYPPS.
        /// </summary>
        public static int BootloaderBaudrate = 100000;
        public static string RamCodeBinFile = "m_flash.hc008";
        public static uint WritePacketSize = 240;
        public static string IspConnection =
                "请确认目标芯片与串口模块的连接：\r\n" +
                "MCU.VCC           <--->    串口模块.VCC\r\n" +
                "MCU.GND           <--->    串口模块.GND\r\n" +
                "MCU.TXD(PD01)     <--->    串口模块.RXD\r\n" +
                "MCU.RXD(PC07)     <--->    串口模块.TXD\r\n" +
                "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n";

        public ClassHC32L021x8()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread UploadThread1 = new Thread(UploadThread);
                UploadThread1.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnectThread1 = new Thread(ConnectThread);
                ConnectThread1.Start();
            }
        }

        private void UploadThread()
        {
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectL021CMD() != 0)
                return;

            if (MainForm.MainForm1.SYQueue() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.SYPPS(6000000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            // The port switches to the user's rate only after SYPPS(6000000) returned 0, so every
            // later command, the base address included, runs at the new speed.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            // Four zero bytes are sent as the base address before the read.
            byte[] _addr = new byte[4];
            if (MainForm.MainForm1.SYSetBaseAddr(_addr) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;

            MainForm.MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Full programming run; progress steps by one during the handshake, then jumps to fixed
        /// marks 10, 20, 23, 25, 70, 75, 90 and 100 around each phase.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            DateTime ConnectStartTime;
            ConnectStartTime = DateTime.Now;

            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectL021CMD() != 0)
                return;

            if (MainForm.MainForm1.SYQueue() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.SYPPS(6000000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            // Here protection is read after the rate switch, while the HC32L021 sequence reads it
            // before loading RAM code.
            if (MainForm.MainForm1.SYReadOutProtection() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 10;
            byte[] _addr = new byte[4];
            if (MainForm.MainForm1.SYSetBaseAddr(_addr) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.SYEraseProcess() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.SYBlankCheckProcess() != 0)
                return;


            MainForm.MainForm1.ProgressBarvalue = 23;
            // RAM code is loaded only now, after erase and blank check have passed and just before
            // numbering and writing, not during the handshake.
            if (MainForm.MainForm1.WriteRamL021() != 0)
                return;

            if (MainForm.MainForm1.AutoNumWriteL021() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("L021") != 0)
                return;


            MainForm.MainForm1.ProgressBarvalue = 70;
            if (MainForm.MainForm1.AutoNumVerifyL021() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("L021") != 0)
                return;

            // EncryptProcessL021 runs last and only after VerifyProcess("L021") returned 0, so
            // protection is never applied after a failed verify.
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcessL021() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 100;

            // Truncates elapsed seconds to two decimals, so "0.9876" becomes "0.98".
            string temp;
            TimeSpan timeCost = DateTime.Now - ConnectStartTime;
            temp = (timeCost.TotalMilliseconds / 1000).ToString();
            int dotIndex = temp.IndexOf(".");
            if (dotIndex >= 0 && dotIndex + 3 < temp.Length)
                temp = temp.Substring(0, dotIndex + 3);
            MainForm.MainForm1.LogInfo("连接时间" + temp + "秒。");

            MainForm.MainForm1.ConnectFinish();
        }
    }
}
