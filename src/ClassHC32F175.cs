/*
 * Drives the HC32F175 through the form's shared Connect, Upload and CheckSum events, and each
 * handler starts a thread only when the event's target name equals MCUName. All three threads open
 * the same way. They run ConnectF175CMD, Queue(9) and PPSM051, switch the host serial port to
 * MainForm1.BaudRate, set one base address for ReadData(OTP_CONFIG, 12), and then put the base
 * back to zero. After that, Connect runs the L022-named erase, blank check, write and verify steps
 * and ends with EncryptProcessL022 and PcropProcessM051. Upload reads the flash back, and CheckSum
 * sums either the whole device or the pages the user listed. A nonzero return from any step ends
 * the thread without ConnectFinish.
 */
using System;
using System.Linq;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX {
    internal class ClassHC32F175 {
        public static string MCUName = "HC32F175";
        public static string[] FrequecyList = { "500000", "250000", "115200", "19200", "9600" };
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// Page size times page count gives the flash size: 512 × 1024 = 524288 bytes, which
        /// matches FlashSize "512K".
        /// </summary>
        public static string PageCount = "1024";
        public static string FlashSize = "512K";
        public static int BootloaderBaudrate = 115200;
        public static string RamCodeBinFile = "m_flash.hc050";
        /// <summary>
        /// This profile uses 160, where the other profiles here use 512.
        /// </summary>
        public static uint WritePacketSize = 160;
        /// <summary>
        /// Help text for two hookups: half-duplex through the adapter, and full-duplex through a
        /// serial module whose RTS/DTR line goes to the chip's RST pin.
        /// </summary>
        public static string IspConnection = "半双工：\r\n请确认XHLink的连接：\r\nJ6.ISP            <--->    J6.GND\r\nJ2.3V3            <--->    J2.VCC\r\n" +
            "请确认目标芯片与XHLink的连接：\r\nMCU.VCC           <--->    XHLink.3V3\r\nMCU.GND           <--->    XHLink.GND\r\nMCU.RST           <--->    XHLink.RST\r\nMCU.TOOL0(P40)    <--->    XHLink.DIO\r\n\r\n" +
             "全双工：\r\nMCU.VCC                      <--->    串口模块.VCC\r\nMCU.GND                      <--->    串口模块.GND\r\nMCU.RST                      <--->    串口模块.RTS/DTR\r\nMCU.TOOL0(P40)               <--->    MCU.GND\r\nMCU.TOOLTxD(P12)/SWDIO(P51)  <--->    串口模块.RX\r\nMCU.TOOLRxD(P11)/SWCLK(P50)  <--->    串口模块.TX\r\n";

        public ClassHC32F175() {
            MainForm.MainForm1.OnUpload += this.OnUpload;
            MainForm.MainForm1.OnConnect += this.OnConnect;
            // Among the profiles here, only this one subscribes to OnCheckSum.
            MainForm.MainForm1.OnCheckSum += this.OnCheckSum;
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thUpload = new Thread(new ThreadStart(UploadThread));
                thUpload.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thConnect = new Thread(new ThreadStart(ConnectThread));
                thConnect.Start();
            }
        }

        public void OnCheckSum(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thCheckSum = new Thread(new ThreadStart(CheckSumThread));
                thCheckSum.Start();
            }
        }
        /// <summary>
        /// This method sets no progress values. Once the preamble succeeds it always ends with
        /// ConnectFinish, because the return values of the CheckSum calls are ignored.
        /// </summary>
        private void CheckSumThread() {
            if (MainForm1.ConnectF175CMD() != 0)
                return;
            if (MainForm1.Queue(9) != 0)
                return;
            if (MainForm1.PPSM051() != 0)
                return;
            // The host port changes rate here directly rather than through SetBaudRate, and this
            // happens only after PPSM051 succeeds. Every later command in this thread goes out at
            // MainForm1.BaudRate.
            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;
            byte[] BaseAddr0 = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr0) != 0)
                return;
            byte[] OTP_CONFIG = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm1.ReadData(OTP_CONFIG, 12) != 0)
                return;
            byte[] BaseAddr = { 0x00, 0x00, 0x00, 0x00 };
            // The base is reset to all zeros after the ReadData call and before any checksum is
            // taken.
            if (MainForm1.SetBaseAddr(BaseAddr) != 0)
                return;
            // A list holding exactly one empty entry means no pages were given. In that case the
            // whole device is summed, with CheckSumAll followed by CheckSumDF.
            if (MainForm1.checkSumPages.Count() == 1 && MainForm1.checkSumPages[0] == "") {
                MainForm1.CheckSumAll();
                MainForm1.CheckSumDF();
            }
            else {
                foreach (String page in MainForm1.checkSumPages) {
                    uint start = 0;
                    uint end = 0;
                    if (page == "") {
                        continue;
                    }
                    else if (page.Contains("-")) {
                        // Any conversion error in the range form is swallowed and the entry is
                        // skipped. Examples are "5-" and "-5", whose empty part cannot convert, or
                        // a number beyond the uint range.
                        try {
                            uint _start = Convert.ToUInt32(page.Split('-')[0]);
                            uint _end = Convert.ToUInt32(page.Split('-')[1]);
                            start = _start < _end ? _start : _end;
                            end = _start < _end ? _end : _start;
                            // The page-count bound applies only when SelectedMCU's name is not
                            // HC32F175. For example, with PageCount 1024, "1020-1030" gives end +
                            // 1 = 1031, so it is skipped for other chips.
                            if (end + 1 > Convert.ToUInt32(MainForm1.SelectedMCU.PageCount) && MainForm1.SelectedMCU.MCUName != "HC32F175") {
                                continue;
                            }
                            MainForm1.CheckSum(start, end);
                        }
                        catch {

                        }
                    }
                    else {
                        // Entries that are not unsigned numbers are skipped.
                        if (!uint.TryParse(page, out start)) continue;
                        if (start + 1 > Convert.ToUInt32(MainForm1.SelectedMCU.PageCount) && MainForm1.SelectedMCU.MCUName != "HC32F175") {
                            continue;
                        }
                        MainForm1.CheckSum(start);
                    }
                }
            }
            MainForm1.ConnectFinish();
        }
        /// <summary>
        /// Clears Encrypted, then goes straight to UploadReadProcess after the base reset. There is
        /// no UploadCheckEncrypt step here, unlike the other profiles.
        /// </summary>
        private void UploadThread() {
            MainForm1.Encrypted = false;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectF175CMD() != 0)
                return;
            if (MainForm1.Queue(9) != 0)
                return;
            if (MainForm1.PPSM051() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;
            byte[] BaseAddr0 = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr0) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            byte[] OTP_CONFIG = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm1.ReadData(OTP_CONFIG, 12) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            byte[] BaseAddr = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.UploadReadProcess() != 0)
                return;
            MainForm1.ConnectFinish();
        }
        private void ConnectThread() {
            MainForm1.Encrypted = false;
            DateTime starttime = DateTime.Now;
            MainForm1.ProgressBarvalue = 0;
            if (MainForm1.ConnectF175CMD() != 0)
                return;
            if (MainForm1.Queue(9) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.PPSM051() != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            MainForm1.SerialPort_Communiction.BaudRate = MainForm1.BaudRate;
            byte[] BaseAddr0 = { 0x00, 0x00, 0x10, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr0) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            byte[] OTP_CONFIG = { 0x40, 0x1B, 0x00, 0x00 };
            if (MainForm1.ReadData(OTP_CONFIG, 12) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            // Protection states are read before the base reset and the erase. The matching steps,
            // EncryptProcessL022 and PcropProcessM051, run only after verify succeeds.
            if (MainForm1.ReadOutProtectionL022() != 0)
                return;
            if (MainForm1.ReadPcropM051() != 0)
                return;
            MainForm1.ProgressBarvalue = 10;
            byte[] BaseAddr = { 0x00, 0x00, 0x00, 0x00 };
            if (MainForm1.SetBaseAddr(BaseAddr) != 0)
                return;
            MainForm1.ProgressBarvalue += 1;
            if (MainForm1.EraseProcessL022() != 0)
                return;
            MainForm1.ProgressBarvalue = 20;
            if (MainForm1.BlankCheckProcessL022() != 0)
                return;
            MainForm1.ProgressBarvalue = 23;
            if (MainForm1.AutoNumWriteL022() != 0)
                return;
            MainForm1.ProgressBarvalue = 25;
            if (MainForm1.WriteProcess("L022") != 0)
                return;
            MainForm1.ProgressBarvalue = 70;
            // AutoNumVerifyL022 runs between write and verify, a step the other profiles do not
            // have.
            if (MainForm1.AutoNumVerifyL022() != 0)
                return;
            MainForm1.ProgressBarvalue = 75;
            if (MainForm1.VerifyProcess("L022") != 0)
                return;
            MainForm1.ProgressBarvalue = 90;
            if (MainForm1.EncryptProcessL022() != 0)
                return;
            if (MainForm1.PcropProcessM051() != 0)
                return;
            MainForm1.ProgressBarvalue = 100;
            // Elapsed seconds are cut to at most two decimals. For "12.3456", dotIndex is 2, so 5
            // characters are kept, giving "12.34".
            string strtime = ((DateTime.Now - starttime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int dotIndex = strtime.IndexOf(".");
            MainForm1.LogInfo("连接时间" + strtime.Substring(0, Math.Min(dotIndex + 3, strtime.Length)) + "秒。");
            MainForm1.ConnectFinish();
        }

    }
}
