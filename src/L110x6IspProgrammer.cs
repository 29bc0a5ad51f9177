/*
 * Handles the larger-flash member of the same chip line with exactly the same jobs as
 * L110x4IspProgrammer; only the static fields differ, adding 460800 to the baud list and doubling
 * the page count. Matching events start the read-back or the programming job on a new thread, and
 * both share the chain ConnectL005CMD, ReadOutProtectionL006, Decrypt, RAM code download and
 * execute, then SetBaudRate. Any step returning non-zero ends the thread without ConnectFinish.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
 
namespace GARLATIX
{
    class L110x6IspProgrammer
    {
        /// <summary>
        /// Status value every MainForm step is compared against; any other value aborts the job.
        /// </summary>
        private const int FUNCTION_OK = 0;

        // 芯片显示名称
        public static string MCUName = "HC32L110x6xx/HC32F005x6xx";
 
        // 芯片工作频率设置
        public static string[] FrequecyList = new string[] { "691200","460800", "230400", "115200", "38400", "19200", "9600" };
 
        // 芯片Flash起始地址
        public static string StartAddress = "00000000";
 
        // Flash页大小 (Byte)
        public static string PageSize = "512";
        // Flash页数 (取整PageSize)
        public static string PageCount = "64";
        // Flash大小 (KByte)
        public static string FlashSize = "32K";
 
        // Bootloader支持最大波特率
        public static int BootloaderBaudrate = 9600;
 
        // RamCode数据包文件
        public static string RamCodeBinFile = "m_flash.hc005";
        // Write数据包长度(Byte)
        public static UInt32 WritePacketSize = 64;
 
        // Isp引脚连接介绍
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(P31/P35)  <--->    串口模块.RXD\r\n" +
            "MCU.RXD(P27/P36)  <--->    串口模块.TXD\r\n" +
            "MCU.RESET         <--->    串口模块.RTS/DTR\r\n" +
            "";
 
        /// <summary>
        /// Subscribes only upload and connect; no checksum handler exists for this chip, and
        /// MainForm.MainForm1 must already exist.
        /// </summary>
        public L110x6IspProgrammer()
        {
            //订阅事件
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }
 
 
 
        /// <summary>
        /// Only the class whose MCUName equals the target's name starts a thread; the others ignore
        /// the event.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread UploadThread = new Thread(new ThreadStart(this.UploadThread));
                UploadThread.Start();
            }
        }
 
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnectThread = new Thread(new ThreadStart(this.ConnectThread));
                ConnectThread.Start();
            }
        }
 
 
        private void UploadThread()
        {
            // Reset so that state from an earlier job can't trip the encrypted check below.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL005CMD() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ReadOutProtectionL006() != FUNCTION_OK) return;
            // Stops with an error display when Encrypted was set by ReadOutProtectionL006; the
            // programming job has no such stop and calls Decrypt instead.
            if (MainForm.MainForm1.Encrypted)
            {
                MainForm.MainForm1.LogInfo("MCU Flash被加密！");
                MainForm.MainForm1.RunErrorDisplay();
                return;
            }
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.Decrypt() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The command takes the absolute RAM address while the data call takes offset 0,
            // mapped by the comment to the same place.
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            UInt32 RamCodeBinAddress = 0; //Ram Code下载地址0 -> 0x20000000
            if (MainForm.MainForm1.DowanLoadRamCodeDate(RamCodeBinAddress) != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // After the RAM code runs, the link moves from the bootloader's 9600 to the chosen
            // BaudRate.
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != FUNCTION_OK) return;
            // Six single-step increments give 6, then the bar jumps to 10.
            MainForm.MainForm1.ProgressBarvalue = 10;
            if (MainForm.MainForm1.UploadReadProcess() != FUNCTION_OK) return;
            MainForm.MainForm1.ConnectFinish();
        }
        /// <summary>
        /// Always runs the full erase, blank check, write, verify and EncryptProcess chain, with no
        /// checkbox shortcut and no RTS/DTR pulse at the end.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            // Taken before the handshake so the logged time covers every stage.
            DateTime StartTime = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL005CMD() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ReadOutProtectionL006() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.Decrypt() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            UInt32 RamCodeBinAddress = 0; //Ram Code下载地址0 -> 0x20000000
            if (MainForm.MainForm1.DowanLoadRamCodeDate(RamCodeBinAddress) != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Fixed progress marks 10, 20, 23, 25, 70, 75 and 90 follow each stage.
            if (MainForm.MainForm1.EraseProcess() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 20;
            if (MainForm.MainForm1.BlankCheckProcess() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            if (MainForm.MainForm1.AutoNumWrite() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("Normal") != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            if (MainForm.MainForm1.AutoNumVerify() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("Normal") != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess() != FUNCTION_OK) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            TimeSpan timeSpan = DateTime.Now - StartTime;
            string result = ((timeSpan.TotalMilliseconds) / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            // Keeps at most two digits after the dot: "3.141590" gives i=1, Min(4, 8)=4, so "3.14"
            // is logged.
            int i = result.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + result.Substring(0, Math.Min(i + 3, result.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
