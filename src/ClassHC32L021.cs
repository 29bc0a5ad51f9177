/*
 * Defines the HC32L021 profile and three worker sequences: flash read-back, a full
 * connect-and-program run, and page checksums. The constructor hooks the main form's upload,
 * connect and checksum events, and each handler starts a thread only when the selected chip name
 * equals MCUName. The upload and program paths share a start-up order: connect, load code into
 * RAM, jump to it, negotiate at 250000 baud, switch the port to the user's rate and read 16 bytes.
 * Every step returns 0 on success, and the first failure ends the thread.
 */
using System;
using System.Linq;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX
{
    class ClassHC32L021
    {
        public static string MCUName = "HC32L021";
        public static string[] FrequecyList = { "1000000", "250000", "115200", "76800", "57600", "38400", "19200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64";
        /// <summary>
        /// Equals the rate the port is forced to before PPSL021 in both sequences below.
        /// </summary>
        public static int BootloaderBaudrate = 250000;
        public static string RamCodeBinFile = "m_flash.hc048";
        public static uint WritePacketSize = 160;
        /// <summary>
        /// In this wiring prompt the RSTB pin goes to the module's RTS/DTR line rather than to
        /// power.
        /// </summary>
        public static string IspConnection =
                "请确认目标芯片与串口模块的连接：\r\n" +
                "MCU.VCC           <--->    串口模块.VCC\r\n" +
                "MCU.GND           <--->    串口模块.GND\r\n" +
                "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
                "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
                "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n";

        public ClassHC32L021()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
            MainForm.MainForm1.OnCheckSum += OnCheckSum;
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
        public void OnCheckSum(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnectThread1 = new Thread(CheckSumThread);
                ConnectThread1.Start();
            }
        }
        /// <summary>
        /// Connects, then checksums either every page or only the pages named in checkSumPages, and
        /// calls ConnectFinish after the loop.
        /// </summary>
        private void CheckSumThread()
        {
            if (MainForm.MainForm1.ConnectL048CMD() != 0)
                return;

            // A list holding one empty entry takes this branch, and the whole flash is summed in
            // one call.
            if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
            {
                MainForm.MainForm1.CheckSumAllL048();
            }
            else
            {
                foreach (string item in MainForm.MainForm1.checkSumPages)
                {
                    UInt32 startIndex=0, endIndex=0;
                    // Empty entries in a mixed list are skipped.
                    if (item == "")
                        continue;
                    // Ranges use the first two parts around '-': "9-3" yields start 9 and end 3,
                    // which are swapped to startIndex 3 and endIndex 9, so either order works.
                    if (item.Contains("-"))
                    {
                        // A parse failure in a range, such as a non-numeric part or a missing end,
                        // lands in the empty catch and that entry is skipped.
                        try
                        {
                            UInt32 start = Convert.ToUInt32(item.Split('-')[0]);
                            UInt32 end = Convert.ToUInt32(item.Split('-')[1]);
                            startIndex = start < end ? start : end;
                            endIndex = start < end ? end : start;
                            // A range whose last page is past the chip is dropped whole: with
                            // PageCount 128, "120-128" gives 128+1 = 129 > 128 and is skipped,
                            // while "120-127" is summed.
                            if (endIndex + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            {
                                continue;
                            }
                            MainForm.MainForm1.CheckSumL048(startIndex, endIndex);
                            
                        }
                        catch { }
                    }
                    else
                    {
                        // A single page number uses the same bound: with PageCount 128, 127 is
                        // summed and 128 is skipped.
                        if (!UInt32.TryParse(item, out startIndex)) continue;
                        if (startIndex + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                        {
                            continue;
                        }
                        MainForm.MainForm1.CheckSumL048(startIndex);
                    }
                }
            }

            MainForm.MainForm1.ConnectFinish();
        }
        /// <summary>
        /// Read-back sequence: connect, load and start the RAM code, change rate, read 16 bytes at
        /// the fixed address, then read the flash out.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectL048CMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.WriteRam() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            // BitConverter uses the machine's byte order, so on little-endian Windows 0x20000004
            // is sent as the bytes 04 00 00 20.
            if (MainForm.MainForm1.JumpCMD(BitConverter.GetBytes(0x20000004)) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            // The port is set to 250000 and given Delay(10) before PPSL021. The user's rate is
            // applied only after that call returns 0, so the rate change is negotiated at the
            // fixed speed.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = 250000;
            MainForm.MainForm1.Delay(10);
            if (MainForm.MainForm1.PPSL021(4000000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] _addr = { 0x40, 0x07, 0x10, 0};
            if (MainForm.MainForm1.ReadData(_addr, 16) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 10;        
            if (MainForm.MainForm1.UploadReadProcess() != 0)
                return;

            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            DateTime ConnectStartTime;
            ConnectStartTime = DateTime.Now;

            MainForm.MainForm1.ProgressBarvalue = 0;

            if (MainForm.MainForm1.ConnectL048CMD() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.ReadOutProtectionL048() != 0)
                return;

            // When erase, blank check and program are all unticked, only the protection step runs,
            // with false. The run then finishes early with its own timing log and never loads the
            // RAM code.
            if (!MainForm.MainForm1.CheckBox_Erase.Checked &&
                !MainForm.MainForm1.CheckBox_BlankCheck.Checked &&
                !MainForm.MainForm1.CheckBox_Program.Checked)
            {
                if (MainForm.MainForm1.EncryptProcessL048(false) != 0)
                    return;
                MainForm.MainForm1.ProgressBarvalue = 100;
                string temp;
                TimeSpan timeCost = DateTime.Now - ConnectStartTime;
                temp = (timeCost.TotalMilliseconds / 1000).ToString();
                int dotIndex = temp.IndexOf(".");
                if (dotIndex >= 0 && dotIndex + 3 < temp.Length)
                    temp = temp.Substring(0, dotIndex + 3);
                MainForm.MainForm1.LogInfo("连接时间" + temp + "秒。");
                MainForm.MainForm1.ConnectFinish();
                return;
            }

            if (MainForm.MainForm1.WriteRam() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            if (MainForm.MainForm1.JumpCMD(BitConverter.GetBytes(0x20000004)) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = 250000;
            MainForm.MainForm1.Delay(10);
            if (MainForm.MainForm1.PPSL021(4000000) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue += 1;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] _addr = { 0x40, 0x07, 0x10, 0 };
            if (MainForm.MainForm1.ReadData(_addr, 16) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 10;
            // The full path uses the L022-named erase, numbering, write and verify steps, and
            // calls EncryptProcessL048 with true instead of false.
            if (MainForm.MainForm1.EraseProcessL022() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 20;

            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.AutoNumWriteL022() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("L022") != 0)
                return;


            MainForm.MainForm1.ProgressBarvalue = 70;
            if (MainForm.MainForm1.AutoNumVerifyL022() != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("L022") != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcessL048(true) != 0)
                return;

            MainForm.MainForm1.ProgressBarvalue = 100;

            string elapsed;
            TimeSpan elapsedCost = DateTime.Now - ConnectStartTime;
            // Same two-decimal truncation as the early exit: "12.3456" has the dot at index 2 and
            // 2+3 < 7, so it becomes "12.34".
            elapsed = (elapsedCost.TotalMilliseconds / 1000).ToString();
            int elapsedDotIndex = elapsed.IndexOf(".");
            if (elapsedDotIndex >= 0 && elapsedDotIndex + 3 < elapsed.Length)
                elapsed = elapsed.Substring(0, elapsedDotIndex + 3);
            MainForm.MainForm1.LogInfo("连接时间" + elapsed + "秒。");

            MainForm.MainForm1.ConnectFinish();
        }
    }
}
