/*
 * Five chip classes share one pattern. Each keeps static settings (name, rate list, address, page
 * geometry, flash size, bootloader rate, RAM-code file, packet size and wiring text) and, when
 * constructed, subscribes to events on MainForm.MainForm1. Each handler compares the event's
 * TargetMCU.MCUName with its own name and, on a match, starts a new thread that calls a fixed
 * chain of MainForm.MainForm1 methods; a step whose result is tested ends the thread on any
 * nonzero value, so ConnectFinish is reached only when every tested step returned 0. There are two
 * handshake families: the HC32F160 and HC32F334 classes download and execute RAM code and then
 * call SetBaudRate, while the HC32F175 and HC32F420 classes call Queue and a PPS step, set the
 * host port rate, and use SetBaseAddr around a 12-byte ReadData. All shared state, including
 * ProgressBarvalue, Encrypted and the serial port, lives on MainForm.MainForm1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GARLATIX {
    /// <summary>
    /// HC32F160xCxx settings and threads: the RAM-code handshake with a fixed 10000000 argument,
    /// then the "M012" write, verify and encrypt. Each instance built adds its own handlers, so two
    /// instances would start two threads for one matching event.
    /// </summary>
    class Hc32f160Programmer {

        /// <summary>
        /// Compared with == against the event's TargetMCU.MCUName, an ordinal, case-sensitive
        /// match, so the name must be identical.
        /// </summary>
        public static String MCUName = "HC32F160xCxx";
        /// <summary>
        /// Rates kept as decimal text, fastest first; here the last entry equals
        /// BootloaderBaudrate.
        /// </summary>
        public static String[] FrequecyList = new String[] {
            "1000000",
            "115200"
        };
        public static String StartAddress = "00000000";
        /// <summary>
        /// PageSize times PageCount gives FlashSize: 512 × 514 = 263168 bytes = 257 × 1024, the
        /// "257K" below.
        /// </summary>
        public static String PageSize = "512";
        public static String PageCount = "514";
        public static string FlashSize = "257K";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc023";

        public static uint WritePacketSize = 512;

        /// <summary>
        /// Wiring help shown to the user with CRLF line breaks, single-wire UART left of the bar
        /// and two-wire UART right of it.
        /// </summary>
        public static String IspConnection =
            "请确认目标芯片与XHSC DAP的连接：\r\n" +
            "UART单线：                          |        UART双线：\r\n" +
            "MCU.VCC        <---> DAP.VCC        |        MCU.VCC          <---> DAP.VCC\r\n" +
            "MCU.GND        <---> DAP.GND        |        MCU.GND          <---> DAP.GND\r\n" +
            "MCU.TOOL0(P40) <---> DAP.DIO(TOOL0) |        MCU.TOOL0(P40)   <---> DAP.DIO(TOOL0)\r\n" +
            "MCU.RST        <---> DAP.RST        |        MCU.RST          <---> DAP.RST\r\n" +
            "DAP.ISP        <---> DAP.GND        |        MCU.TOOLRxD(P11) <---> DAP.TX\r\n" +
            "                                    |        MCU.TOOLTxD(P12) <---> DAP.RX\r\n" +
            "                                    |        DAP.ISP          <---> DAP.GND";
        /// <summary>
        /// MainForm.MainForm1 must already exist when this runs, since both subscriptions go
        /// through it.
        /// </summary>
        public Hc32f160Programmer() {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        /// <summary>
        /// Runs on whatever thread raises the event and only starts a new thread, so the serial
        /// work never blocks the raiser. A new Thread is a foreground thread by default and keeps
        /// the process alive until its sequence returns.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(UploadThread);
                thread.Start();
            }
        }
        /// <summary>
        /// Same name filter as OnUpload, but the thread runs the full erase-to-encrypt chain.
        /// </summary>
        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(ConnectThread);
                thread.Start();
            }
        }
        /// <summary>
        /// Reads flash back: the same five-step handshake as ConnectThread, then UploadCheckEncrypt
        /// and UploadReadProcess. Progress counts 0 to 4 through the handshake and jumps to 10
        /// after the rate switch.
        /// </summary>
        private void UploadThread() {

            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.ConnectF160CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The RAM code goes in as a command with an address, then its data, and ExecuteCMD
            // follows; SetBaudRate is tried only once all three returned 0.
            if(MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // This class passes a fixed 10000000 here, where the HC32F334 classes pass
            // MainForm1.Crystal.
            if(MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;


            // A nonzero result from UploadCheckEncrypt stops the thread before any read is
            // attempted.
            if(MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if(MainForm.MainForm1.UploadReadProcess() != 0) return;
            // Not reached after any early return above.
            MainForm.MainForm1.ConnectFinish();

        }
        /// <summary>
        /// Full programming run: clears Encrypted, times itself, repeats the handshake, then
        /// erases, blank-checks, calls AutoNumWrite, writes, verifies and encrypts with "M012", and
        /// logs the elapsed seconds.
        /// </summary>
        private void ConnectThread() {
            // Cleared before the first step, so whatever the steps below read from Encrypted
            // starts as false.
            MainForm.MainForm1.Encrypted = false;
            // Taken before the handshake, so the logged time includes the RAM-code download and
            // the rate switch as well as erase through encrypt.
            DateTime startTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            //連接
            if(MainForm.MainForm1.ConnectF160CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            // Progress goes 11 and 12 around erase and blank check, then to fixed marks 22, 25,
            // 70, 75, 90 and 100 as each stage returns 0.
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.EraseProcess() != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if(MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if(MainForm.MainForm1.WriteProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if(MainForm.MainForm1.VerifyProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if(MainForm.MainForm1.EncryptProcess("M012") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Dividing TotalMilliseconds by 1000 gives seconds, and the cut below truncates rather
            // than rounds: 9999 ms gives 9.999, "9.999000", logged as "9.99".
            string useTime = ((DateTime.Now - startTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int sWhere = useTime.IndexOf(".");
            // useTime holds seconds as text with six decimals and a '.', whatever the value or the
            // culture. Substring keeps two digits after the point, e.g. "3.141590" becomes "3.14".
            MainForm.MainForm1.LogInfo("连接时间" + useTime.Substring(0, sWhere + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();

        }
    }
    /// <summary>
    /// HC32F175 settings and threads. The handshake is ConnectF175CMD, Queue(9) and PPSM051; the
    /// host port is then switched to BaudRate directly, a base address is set for one 12-byte read,
    /// and the base is reset to zero before any page work. This is the only class that also answers
    /// OnCheckSum.
    /// </summary>
    class ClassHC32F175 {
   
        public static String MCUName = "HC32F175";
        public static String[] FrequecyList = new String[] {
            "500000",
            "250000",
            "115200",
            "19200",
            "9600"
        };
        public static String StartAddress = "00000000";
        public static String PageSize = "512";
        /// <summary>
        /// 512 × 1024 = 524288 bytes, the "512K" below.
        /// </summary>
        public static String PageCount = "1024";
        public static string FlashSize = "512K";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc050";

        public static uint WritePacketSize = 160;

        /// <summary>
        /// Wiring text in two parts: half-duplex over the single TOOL0 line, and full-duplex
        /// through a serial module on TOOLTxD/TOOLRxD, with RST on the module's RTS/DTR line and
        /// TOOL0 tied to GND.
        /// </summary>
        public static String IspConnection =
            "半双工：\r\n" +
            "请确认XHLink的连接：\r\n" +
            "J6.ISP            <--->    J6.GND\r\n" +
            "J2.3V3            <--->    J2.VCC\r\n" +
            "请确认目标芯片与XHLink的连接：\r\n" +
            "MCU.VCC           <--->    XHLink.3V3\r\n" +
            "MCU.GND           <--->    XHLink.GND\r\n" +
            "MCU.RST           <--->    XHLink.RST\r\n" +
            "MCU.TOOL0(P40)    <--->    XHLink.DIO\r\n" +
            "\r\n" +
            "全双工：\r\n" +
            "MCU.VCC                      <--->    串口模块.VCC\r\n" +
            "MCU.GND                      <--->    串口模块.GND\r\n" +
            "MCU.RST                      <--->    串口模块.RTS/DTR\r\n" +
            "MCU.TOOL0(P40)               <--->    MCU.GND\r\n" +
            "MCU.TOOLTxD(P12)/SWDIO(P51)  <--->    串口模块.RX\r\n" +
            "MCU.TOOLRxD(P11)/SWCLK(P50)  <--->    串口模块.TX\r\n";


        /// <summary>
        /// Three subscriptions here against two in the other classes; a constructed instance
        /// answers upload, connect and checksum events.
        /// </summary>
        public ClassHC32F175() {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
            MainForm.MainForm1.OnCheckSum += OnCheckSum;
        }
        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(UploadThread);
                thread.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(ConnectThread);
                thread.Start();
            }
        }
        public void OnCheckSum(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(CheckSumThread);
                thread.Start();
            }
        }
        /// <summary>
        /// Checksums chosen pages: the same handshake, 12-byte read and base reset as the other
        /// F175 threads, then either CheckSumAll or one CheckSum call per entry of checkSumPages.
        /// It sets no progress values and leaves Encrypted untouched.
        /// </summary>
        private void CheckSumThread() {
            if (MainForm.MainForm1.ConnectF175CMD() != 0) return;
            if(MainForm.MainForm1.Queue(9) != 0) return;
            if(MainForm.MainForm1.PPSM051() != 0) return;
            

            // The host port's rate changes only after PPSM051 returned 0, so the commands before
            // it run at the port's previous rate and those after it at BaudRate.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            byte[] toAddr = { 0x00, 0x00, 0x10, 0x00 };
            // The base address is set to this value only for the 12-byte read at ReadAddr. It is
            // then reset to zero before any flash page work.
            if(MainForm.MainForm1.SetBaseAddr(toAddr) != 0) return;
            byte[] ReadAddr = { 0x40, 0x1B, 0x00, 0x00 };//0x401B...
            if(MainForm.MainForm1.ReadData(ReadAddr, 12) != 0) return;


            byte[] addr = new byte[4];
            if (MainForm.MainForm1.SetBaseAddr(addr) != 0) return;

            // A list whose only entry is "" selects CheckSumAll. Any other list is walked entry by
            // entry; an empty list (Count 0) takes the else branch and checks nothing, and the &&
            // keeps index 0 from being read on it.
            if (MainForm.MainForm1.checkSumPages.Count() == 1 && MainForm.MainForm1.checkSumPages[0] == "")
                MainForm.MainForm1.CheckSumAll();
            else {
                foreach (String pages in MainForm.MainForm1.checkSumPages) {
                    uint pageStart = 0;
                    uint pageEnd = 0;

                    if (pages == "")
                        continue;

                    // Range form "a-b": the bounds are ordered, so "7-3" checks pages 3 to 7. Only
                    // the first two parts are read, so "1-2-3" becomes 1 to 2, and "5-" yields an
                    // empty second part that Convert.ToUInt32 rejects by throwing.
                    if (pages.Contains('-')) {
                        // Any exception from the parsing or from CheckSum inside this try is
                        // caught and discarded, and the loop goes on to the next entry.
                        try {
                            uint page1 = Convert.ToUInt32(pages.Split('-')[0]);
                            uint page2 = Convert.ToUInt32(pages.Split('-')[1]);
                            pageStart = page1 < page2 ? page1 : page2;
                            pageEnd = page1 < page2 ? page2 : page1;

                            // The end page must lie below MainForm1.SelectedMCU.PageCount, parsed
                            // again on each entry: with 1024 pages "1020-1023" passes (1024 > 1024
                            // is false) while "1020-1024" is skipped.
                            if ((pageEnd + 1) > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                                continue;

                            MainForm.MainForm1.CheckSum(pageStart, pageEnd);
                        }
                        catch { 
                        
                        }
                    } else {
                        // A single page number. Text that TryParse rejects, such as "abc" or "-1",
                        // skips the entry without throwing.
                        if (!uint.TryParse(pages, out pageStart)) continue;

                        // Same bound as the range case: with 1024 pages, 1023 is the last page
                        // accepted.
                        if ((pageStart + 1) > Convert.ToUInt32(MainForm.MainForm1.SelectedMCU.PageCount))
                            continue;

                        MainForm.MainForm1.CheckSum(pageStart);
                    }
                }
            }

            // Reached whatever the CheckSum calls returned, since their results are not tested;
            // only the handshake steps can end this thread early.
            MainForm.MainForm1.ConnectFinish();

        }
        /// <summary>
        /// Reads flash back after the F175 handshake; progress counts 0 to 4 and stays there while
        /// UploadReadProcess runs.
        /// </summary>
        private void UploadThread() {
            MainForm.MainForm1.Encrypted = false;

            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.ConnectF175CMD() != 0) return;
            if(MainForm.MainForm1.Queue(9) != 0) return;
            if(MainForm.MainForm1.PPSM051() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            byte[] toAddr = { 0x00, 0x00, 0x10, 0x00 };
            if(MainForm.MainForm1.SetBaseAddr(toAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] ReadAddr = { 0x40, 0x1B, 0x00, 0x00 };//0x401B...
            if(MainForm.MainForm1.ReadData(ReadAddr, 12) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;


            byte[] addr = new byte[4];
            if(MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            if(MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }
        /// <summary>
        /// Full run: handshake, then ReadOutProtectionL022 and ReadPcropM051, base reset, then the
        /// L022 erase, blank check, AutoNumWriteL022, write, AutoNumVerifyL022, verify and
        /// EncryptProcessL022, then PcropProcessM051 and the time log.
        /// </summary>
        private void ConnectThread() {
            MainForm.MainForm1.Encrypted = false;
            DateTime startTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.ConnectF175CMD() != 0) return;
            if(MainForm.MainForm1.Queue(9) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.PPSM051() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            byte[] toAddr = { 0x00, 0x00, 0x10, 0x00 };
            if(MainForm.MainForm1.SetBaseAddr(toAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] ReadAddr = { 0x40, 0x1B, 0x00, 0x00 };//0x401B...
            if(MainForm.MainForm1.ReadData(ReadAddr, 12) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            // Both reads run while the base address is still the nonzero one set above; the reset
            // to zero comes after them.
            if(MainForm.MainForm1.ReadOutProtectionL022() != 0) return;
            if(MainForm.MainForm1.ReadPcropM051() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            byte[] addr = new byte[4];
            if(MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;


            // Progress is 11 here after 0 to 4 in the handshake and 10 after the protection reads;
            // it then moves to 20, 23, 25, 70, 75, 90 and 100.
            if(MainForm.MainForm1.EraseProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if(MainForm.MainForm1.BlankCheckProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if(MainForm.MainForm1.AutoNumWriteL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if(MainForm.MainForm1.WriteProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            if(MainForm.MainForm1.AutoNumVerifyL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if(MainForm.MainForm1.VerifyProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if(MainForm.MainForm1.EncryptProcessL022() != 0) return;
            // Runs only if EncryptProcessL022 returned 0; a failing encrypt step ends the thread
            // before it.
            if(MainForm.MainForm1.PcropProcessM051() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            

            string useTime = ((DateTime.Now - startTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int sWhere = useTime.IndexOf(".");
            // Same two-decimal cut as the other connect threads.
            MainForm.MainForm1.LogInfo("连接时间" + useTime.Substring(0, sWhere + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();

        }
    }
    /// <summary>
    /// HC32F334x8xx: a RAM-code handshake opened by ConnectM021CMD and fed MainForm1.Crystal, write
    /// and verify in "Normal" mode, encrypt in "M039" mode. Hc32f334xAProgrammer has the same
    /// threads and differs only in name, PageCount and FlashSize.
    /// </summary>
    class Hc32f334x8Programmer {
        public static String MCUName = "HC32F334x8xx";
        public static String[] FrequecyList = new String[] {
            "1000000",
            "500000",
            "256000",
            "128000",
            "115200"
        };
        public static String StartAddress = "00000000";
        /// <summary>
        /// 4096 × 16 = 65536 bytes, the "64K" below.
        /// </summary>
        public static String PageSize = "4096";
        public static String PageCount = "16";
        public static string FlashSize = "64K";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc039";

        public static uint WritePacketSize = 512;

        /// <summary>
        /// The text lists three candidate pins for each of TXD and RXD and asks for MODE tied to
        /// VCC.
        /// </summary>
        public static String IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC                <--->  串口模块.VCC\r\n" +
            "MCU.GND                <--->  串口模块.GND\r\n" +
            "MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD\r\n" +
            "MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD\r\n" +
            "MCU.MODE               <--->  MCU.VCC\r\n";
        
        public Hc32f334x8Programmer() {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;

        }

        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(UploadThread);
                thread.Start();
            }
         }
        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(ConnectThread);
                thread.Start();
            }
        }
        /// <summary>
        /// Same read-back chain as the HC32F160 class except for the opening command and the
        /// Crystal argument; progress goes 0 to 4, then 10.
        /// </summary>
        private void UploadThread() {
    
            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.ConnectM021CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            // Crystal is read from the form at call time, so whatever value it holds when the
            // thread reaches this step is what gets passed.
            if(MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            if(MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if(MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();

        }
        /// <summary>
        /// Full run with the same progress marks and timing as the HC32F160 class; only the opening
        /// command, the Crystal argument and the mode strings differ.
        /// </summary>
        private void ConnectThread() {
            MainForm.MainForm1.Encrypted = false;
            DateTime startTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            //連接
            if(MainForm.MainForm1.ConnectM021CMD() != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.BlankCheckProcess() != 0)   return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if(MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // Write and verify take "Normal" while encrypt below takes "M039"; each call gets its
            // own mode string.
            if(MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if(MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if(MainForm.MainForm1.EncryptProcess("M039") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // With the same two-decimal cut, 500 ms gives "0.500000" and logs "0.50".
            string useTime = ((DateTime.Now - startTime).TotalMilliseconds/1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int sWhere = useTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + useTime.Substring(0, sWhere + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();

        }
    }
    class Hc32f334xAProgrammer {
        public static String MCUName = "HC32F334xAxx";
        public static String[] FrequecyList = new String[] {
            "1000000",
            "500000",
            "256000",
            "128000",
            "115200"
        };
        public static String StartAddress = "00000000";
        public static String PageSize = "4096";
        /// <summary>
        /// 4096 × 32 = 131072 bytes, the "128K" below.
        /// </summary>
        public static String PageCount = "32";
        public static string FlashSize = "128K";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc039";

        public static uint WritePacketSize = 512;

        public static String IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC                <--->  串口模块.VCC\r\n" +
            "MCU.GND                <--->  串口模块.GND\r\n" +
            "MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD\r\n" +
            "MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD\r\n" +
            "MCU.MODE               <--->  MCU.VCC\r\n";

        public Hc32f334xAProgrammer() {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(UploadThread);
                thread.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(ConnectThread);
                thread.Start();
            }
        }
        /// <summary>
        /// Identical to the HC32F334x8 read-back: ConnectM021CMD, RAM code with Crystal,
        /// ExecuteCMD, SetBaudRate, then UploadCheckEncrypt and UploadReadProcess.
        /// </summary>
        private void UploadThread() {
      
            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.ConnectM021CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            if(MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if(MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();

        }
        /// <summary>
        /// Identical to the HC32F334x8 connect chain, including the "Normal" write and verify and
        /// the "M039" encrypt.
        /// </summary>
        private void ConnectThread() {
            MainForm.MainForm1.Encrypted = false;
            DateTime startTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            //連接
            if(MainForm.MainForm1.ConnectM021CMD() != 0)    return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if(MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if(MainForm.MainForm1.WriteProcess("Normal") != 0)   return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if(MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if(MainForm.MainForm1.EncryptProcess("M039") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            string useTime = ((DateTime.Now - startTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int sWhere = useTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + useTime.Substring(0, sWhere + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();

        }
    }
    /// <summary>
    /// HC32F420: the handshake is Queue() with no argument and PPSL018(3000000), then the host port
    /// rate, a base address of {0,0,0,1} for a 12-byte read, and a zero base; the L022
    /// erase-to-encrypt chain follows with no PCROP steps.
    /// </summary>
    class ClassHC32F420 {
        public static String MCUName = "HC32F420";
        public static String[] FrequecyList = new String[] {
            "1000000",
            "500000",
            "250000",
            "115200",
            "76800",
            "38400",
            "19200"
        };
        public static String StartAddress = "00000000";
        public static String PageSize = "512";
        /// <summary>
        /// 512 × 256 = 131072 bytes, the "128K" below.
        /// </summary>
        public static String PageCount = "256";
        public static string FlashSize = "128K";

        public static int BootloaderBaudrate = 115200;

        public static string RamCodeBinFile = "m_flash.hc008";

        public static uint WritePacketSize = 240;

        public static String IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
            "MCU.BOOT0         <--->    MCU.VCC\r\n";

        public ClassHC32F420() {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;

        }

        public void OnUpload(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(UploadThread);
                thread.Start();
            }
        }
        public void OnConnect(object source, MCUEventArgs MCUArgs) {
            if (MCUArgs.TargetMCU.MCUName == MCUName) {
                Thread thread = new Thread(ConnectThread);
                thread.Start();
            }
        }
        /// <summary>
        /// Clears Encrypted, counts progress 0 to 5 through the handshake and base reset, then runs
        /// UploadReadProcess.
        /// </summary>
        private void UploadThread() {
            MainForm.MainForm1.Encrypted = false;

            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.Queue() != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.PPSL018(3000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            // This base differs from the F175's {0,0,0x10,0}; as there, it serves only the 12-byte
            // read and is reset to zero right after.
            byte[] toAddr = { 0x00, 0x00, 0x00, 0x01 };
            if(MainForm.MainForm1.SetBaseAddr(toAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] ReadAddr = { 0x40, 0x11, 0x00, 0x00 };//0x4011...
            if(MainForm.MainForm1.ReadData(ReadAddr, 12)!=0) return;
            MainForm.MainForm1.ProgressBarvalue++;


            byte[] addr = new byte[4];
            if(MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            if(MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }
        private void ConnectThread() {
            MainForm.MainForm1.Encrypted = false;
            DateTime startTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if(MainForm.MainForm1.Queue() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if(MainForm.MainForm1.PPSL018(3000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            // As in the F175 threads, the host port rate changes only after the PPS step returned
            // 0.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            byte[] toAddr = { 0x00, 0x00, 0x00, 0x01 };
            if(MainForm.MainForm1.SetBaseAddr(toAddr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            byte[] ReadAddr = { 0x40, 0x11, 0x00, 0x00 };//0x4011...
            if(MainForm.MainForm1.ReadData(ReadAddr, 12) != 0)return;
            MainForm.MainForm1.ProgressBarvalue++;

            byte[] addr = new byte[4];
            if(MainForm.MainForm1.SetBaseAddr(addr) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;


            // Progress is 5 on entry; erase through encrypt then move it to 20, 23, 25, 70, 75,
            // 90, 91 and 100.
            if(MainForm.MainForm1.EraseProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if(MainForm.MainForm1.BlankCheckProcessL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if(MainForm.MainForm1.AutoNumWriteL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if(MainForm.MainForm1.WriteProcess("L022") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            if(MainForm.MainForm1.AutoNumVerifyL022() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if(MainForm.MainForm1.VerifyProcess("L022") != 0)  return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if(MainForm.MainForm1.EncryptProcessL022() != 0)   return;
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.ProgressBarvalue = 100;


            string useTime = ((DateTime.Now - startTime).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int sWhere = useTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + useTime.Substring(0, sWhere + 3) + "秒。");


            // Not reached if any tested step above returned nonzero, so a failed run logs no
            // connect time.
            MainForm.MainForm1.ConnectFinish();

        }
    }
}
