/*
 * Runs bootloader sequences for the HC32L18xxAxx/HC32L16xxAxx target: upload, connect and page
 * checksums, each started on a new thread by a main-form event whose target name equals MCUName
 * exactly. All three threads share one preamble on MainForm.MainForm1. It runs Queue and PPS at
 * 3000000, switches the local serial port to the form's BaudRate, sets a base address, reads 12
 * bytes from a second address and sets a third base address. Any step returning nonzero ends the
 * thread without ConnectFinish. Connect then runs the L022 erase, blank-check, numbering, write,
 * verify and protect steps, and the checksum path parses the form's page list into single pages
 * and ranges.
 */
using System;
using System.Linq;

namespace GARLATIX
{
    class L18xxAxxIspConfig
    {
        public static string MCUName = "HC32L18xxAxx/HC32L16xxAxx";
        public static string[] FrequecyList = new string[] { "1000000", "256000", "128000", "115200", "76800", "38400", "19200" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 256 pages × 512 bytes = 131072 bytes, the 128K in FlashSize; page numbers accepted by
        /// the checksum filter are therefore 0 to 255.
        /// </summary>
        public static string PageCount = "256";
        public static string FlashSize = "128K";
        public static int BootloaderBaudrate = 115200;
        public static String RamCodeBinFile = "m_flash.hc008";
        /// <summary>
        /// Packets of 240 bytes here, against 512 for the HC32M targets.
        /// </summary>
        public static uint WritePacketSize = 240;

        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.SWCLK(PA14)   <--->    串口模块.RXD\r\n" +
                                             "MCU.SWDIO(PA13)   <--->    串口模块.TXD\r\n" +
                                             "MCU.BOOT0         <--->    MCU.VCC\r\n";

        /// <summary>
        /// Adds a third subscription, OnCheckSum; MainForm.MainForm1 must exist before
        /// construction.
        /// </summary>
        public L18xxAxxIspConfig()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
            MainForm.MainForm1.OnCheckSum += OnCheckSum;
        }

        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                System.Threading.Thread thdUpload = new System.Threading.Thread(UploadThread);
                thdUpload.Start();
            }
        }

        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                System.Threading.Thread thdConnect = new System.Threading.Thread(ConnectThread);
                thdConnect.Start();
            }
        }

        public void OnCheckSum(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                System.Threading.Thread thdCheckSum = new System.Threading.Thread(CheckSumThread);
                thdCheckSum.Start();
            }
        }

        void CheckSumThread()
        {
            // Same preamble as the upload and connect threads, minus the progress updates and the
            // Encrypted reset.
            if (MainForm.MainForm1.Queue() != 0) return;
            if (MainForm.MainForm1.PPS(3000000) != 0) return;
            // The local port rate changes only after PPS returns zero; on failure the port keeps
            // its previous rate.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] addr = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            byte[] SrcBaseAddr = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm.MainForm1.ReadData(SrcBaseAddr, 12) != 0) return;
            byte[] DstBaseAddr = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(DstBaseAddr) != 0) return;
            // A list holding exactly one empty string is treated as a request for all pages, so
            // CheckSumAll runs instead of the per-entry loop.
            if ((MainForm.MainForm1.checkSumPages.Count() == 1) && (MainForm.MainForm1.checkSumPages[0] == ""))
                MainForm.MainForm1.CheckSumAll();
            else
            {
                foreach (string str in MainForm.MainForm1.checkSumPages)
                {
                    uint start = 0;
                    uint end = 0;
                    // Empty entries are skipped; a list with no entries runs no checksum but still
                    // reaches ConnectFinish.
                    if (str == "") continue;
                    if (str.Contains("-"))
                    {
                        try
                        {
                            // Only the first two parts after splitting on '-' are used;
                            // non-numeric text, or an entry like "5-" with an empty second part,
                            // throws inside the try and the entry is skipped silently.
                            uint num1 = Convert.ToUInt32(str.Split('-')[0]);
                            uint num2 = Convert.ToUInt32(str.Split('-')[1]);
                            // The pair is ordered so "9-3" and "3-9" both give start 3 and end 9.
                            start = (num1 < num2) ? num1 : num2;
                            end = (num1 < num2) ? num2 : num1;
                            // The range is dropped when its end is past the last page: with
                            // PageCount 256, "250-255" is checked and "250-256" is skipped.
                            if (end + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            {
                                continue;
                            }
                            MainForm.MainForm1.CheckSum(start, end);
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        // A single page must parse as uint and lie below PageCount, e.g. "255"
                        // passes and "256" is skipped with PageCount 256.
                        if (!uint.TryParse(str, out start)) continue;
                        if (start + 1 > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                        {
                            continue;
                        }
                        MainForm.MainForm1.CheckSum(start);
                    }
                }
            }
            // Reached after the loop however many entries were skipped or failed.
            MainForm.MainForm1.ConnectFinish();
        }

        void UploadThread()
        {
            MainForm.MainForm1.Encrypted = false;
            // Progress rises by one after each preamble step, reaching 5 before UploadReadProcess.
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.PPS(3000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] addr = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] SrcBaseAddr = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm.MainForm1.ReadData(SrcBaseAddr, 12) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] DstBaseAddr = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(DstBaseAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        void ConnectThread()
        {
            // Cleared here and in UploadThread at the start of the run; CheckSumThread leaves it
            // alone.
            MainForm.MainForm1.Encrypted = false;
            System.DateTime ConnectTime = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.PPS(3000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
            byte[] addr = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] SrcBaseAddr = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm.MainForm1.ReadData(SrcBaseAddr, 12) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] DstBaseAddr = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm.MainForm1.SetBaseAddr(DstBaseAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // After the preamble leaves progress at 5, it jumps to 20 after erase, then 23, 25,
            // 70, 75, 90, 91 and 100.
            if (MainForm.MainForm1.EraseProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.BlankCheckProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.AutoNumWriteL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            if (MainForm.MainForm1.AutoNumVerifyL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Invariant "F6" keeps "." as the separator for IndexOf; index + 3 truncates to two
            // decimals, e.g. 7.891234 s logs "7.89".
            string costTime = ((System.DateTime.Now - ConnectTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = costTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + costTime.Substring(0, index + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
