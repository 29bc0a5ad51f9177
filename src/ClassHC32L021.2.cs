/*
 * Drives programming, flash read-back and page checksums for an HC32L021 through MainForm1's
 * serial step methods. The constructor subscribes to OnUpload, OnConnect and OnCheckSum. Each
 * handler acts only when the event's target MCU name equals MCUName, and runs its work on a new
 * thread. Upload and the full connect share an opening: ConnectL048CMD, WriteRam, JumpCMD, two
 * port-rate changes around PPSL021, and a fixed ReadData. ConnectThread either only encrypts or
 * runs erase, write and verify, depending on three checkboxes. CheckSumThread turns
 * MainForm1.checkSumPages into single pages and ranges. A nonzero step result ends a thread
 * without ConnectFinish.
 */
using MainForm;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32L021
    {

        public static string MCUName = "HC32L021";

        public static string[] FrequecyList = { "1000000", "250000", "115200", "76800", "57600", "38400", "19200" };

        public static string StartAddress = "00000000";

        /// <summary>
        /// 512 × 128 = 65,536 bytes, the 64K of FlashSize; CheckSumThread bounds page numbers by
        /// MainForm1.SelectedMCU.PageCount, parsed as a decimal string.
        /// </summary>
        public static string PageSize = "512";

        public static string PageCount = "128";

        public static string FlashSize = "64";

        /// <summary>
        /// The same 250000 is written as a literal where UploadThread and ConnectThread set the
        /// port rate before PPSL021, so a change here does not reach those lines.
        /// </summary>
        public static int BootloaderBaudrate = 250000;

        public static string RamCodeBinFile = "m_flash.hc048";

        public static UInt32 WritePacketSize = 160;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC           <--->    串口模块.VCC
MCU.GND           <--->    串口模块.GND
MCU.TXD(PA14)     <--->    串口模块.RXD
MCU.RXD(PA13)     <--->    串口模块.TXD
MCU.RSTB          <--->    串口模块.RTS/DTR
";


        public ClassHC32L021()
        {
            MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
            MainForm1.OnCheckSum += new EventHandler<MCUEventArgs>(OnCheckSum);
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
                Thread CheckSumThread1 = new Thread(CheckSumThread);
                CheckSumThread1.Start();
            }
        }

        /// <summary>
        /// Only ConnectL048CMD can stop this thread early. The results of CheckSumL048 and
        /// CheckSumAllL048 are not checked, so ConnectFinish runs after the loop whatever they
        /// return.
        /// </summary>
        void CheckSumThread()
        {
            if (MainForm1.ConnectL048CMD() != 0)
            {
                return;
            }

            // A list holding one empty entry means no pages were given, so the whole flash is
            // checksummed in one call.
            if (MainForm1.checkSumPages.Count() == 1 && MainForm1.checkSumPages[0] == "")
            {
                MainForm1.CheckSumAllL048();
            }
            else
            {
                foreach (var v in MainForm1.checkSumPages)
                {
                    UInt32 startPage = 0;
                    UInt32 endPage = 0;

                    // Empty entries inside a longer list are skipped.
                    if (v == "")
                    {
                        continue;
                    }

                    if (v.Contains("-"))
                    {
                        try
                        {
                            // Only the first two parts of the split are used, so "1-2-3" is read
                            // as 1 to 2. An empty or non-numeric part, as in "5-", makes
                            // Convert.ToUInt32 throw.
                            UInt32 temp1 = System.Convert.ToUInt32(v.Split('-')[0]);
                            UInt32 temp2 = System.Convert.ToUInt32(v.Split('-')[1]);

                            // The bounds are put in order, so "10-3" checksums pages 3 through 10.
                            startPage = temp1 < temp2 ? temp1 : temp2;
                            endPage = temp1 < temp2 ? temp2 : temp1;

                            // Page numbers are zero-based against PageCount: with 128 pages, an
                            // end of 127 passes and an end of 128 skips the whole range.
                            if (endPage + 1 > System.Convert.ToUInt32(MainForm1.SelectedMCU.PageCount))
                            {

                                continue;
                            }
                            // A malformed range is swallowed by the catch and skipped. The
                            // single-page branch skips a malformed page through TryParse.
                            MainForm1.CheckSumL048(startPage, endPage);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        // The same zero-based bound applies to a single page, and text that does
                        // not parse is dropped without a message.
                        if (!UInt32.TryParse(v, out startPage)) continue;
                        if (startPage + 1 > System.Convert.ToUInt32(MainForm1.SelectedMCU.PageCount))
                        {
                            continue;
                        }
                        MainForm1.CheckSumL048(startPage);
                    }
                }
            }

            MainForm1.ConnectFinish();
        }

        void UploadThread()
        {
            MainForm1.Encrypted = false;

            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectL048CMD() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.WriteRam() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            // BitConverter.GetBytes on an int yields four bytes in machine byte order, least
            // significant first on little-endian hosts.
            if (MainForm1.JumpCMD(BitConverter.GetBytes(0x2000_0004)) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            // The port runs at 250000 for PPSL021 and is moved to the user's MainForm1.BaudRate
            // only after PPSL021 returns 0, so the ReadData below runs at the user's rate.
            MainForm1.SerialPort_Communiction.BaudRate = 250000;
            MainForm1.Delay(10);
            if (MainForm1.PPSL021(4000000) != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;

            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;
            byte[] p = new byte[] { 0x40, 0x07, 0x10, 0x00 };
            if (MainForm1.ReadData(p, 16) != 0)
            {
                return;
            }

            // The bar jumps from 4 to 10 once the four opening steps are done.
            MainForm1.ProgressBarvalue = 10;
            if (MainForm1.UploadReadProcess() != 0)
            {
                return;
            }
            MainForm1.ConnectFinish();
        }

        void ConnectThread()
        {
            MainForm1.Encrypted = false;

            DateTime dt1 = DateTime.Now;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL048CMD() != 0)
            {
                return;
            }

            MainForm1.ProgressBarvalue++;
            if (MainForm1.ReadOutProtectionL048() != 0)
            {
                return;
            }

            // Any one of the three boxes checked selects the full sequence. With all three
            // cleared, only encryption runs, and WriteRam, the jump and the rate changes are
            // skipped.
            if ((!MainForm1.CheckBox_Erase.Checked) && (!MainForm1.CheckBox_BlankCheck.Checked) && (!MainForm1.CheckBox_Program.Checked))
            {
                // 只进行加密
                if (MainForm1.EncryptProcessL048(false) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 100;

                // Same two-decimal truncation of elapsed seconds as in the full branch below.
                string timespan = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                int index = timespan.IndexOf(".");

                MainForm1.LogInfo("连接时间" + timespan.Substring(0, index + 3) + "秒。");
                MainForm1.ConnectFinish();
            }
            else
            {
                // From here to ReadData the steps match UploadThread's opening step for step,
                // including the fixed 250000 and the switch back to MainForm1.BaudRate.
                if (MainForm1.WriteRam() != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;
                if (MainForm1.JumpCMD(BitConverter.GetBytes(0x2000_0004)) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;
                MainForm1.SerialPort_Communiction.BaudRate = 250000;
                MainForm1.Delay(10);
                if (MainForm1.PPSL021(4000000) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue++;
                MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;
                byte[] p = new byte[] { 0x40, 0x07, 0x10, 0x00 };
                if (MainForm1.ReadData(p, 16) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 10;
                // This class calls the L022 forms of erase, auto-number write and verify, and
                // passes the "L022" mode string to WriteProcess and VerifyProcess.
                if (MainForm1.EraseProcessL022() != 0)
                {
                    return;
                }

                // 20 and 23 are set back to back with no step between them.
                MainForm1.ProgressBarvalue = 20;

                MainForm1.ProgressBarvalue = 23;

                if (MainForm1.AutoNumWriteL022() != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 25;

                if (MainForm1.WriteProcess("L022") != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 70;

                if (MainForm1.AutoNumVerifyL022() != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 75;
                if (MainForm1.VerifyProcess("L022") != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 90;

                // Passes true here, where the encrypt-only branch passes false.
                if (MainForm1.EncryptProcessL048(true) != 0)
                {
                    return;
                }

                MainForm1.ProgressBarvalue = 100;

                string timespan = ((DateTime.Now - dt1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
                int index = timespan.IndexOf(".");

                MainForm1.LogInfo("连接时间" + timespan.Substring(0, index + 3) + "秒。");
                MainForm1.ConnectFinish();
            }
        }
    }
}
