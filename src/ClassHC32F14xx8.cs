/*
 * Drives programming and read-back for the chip named by MCUName over a plain serial adapter,
 * starting a new thread each time the shared main form raises its events. The host port first runs
 * at the form's Frequency value, and the chip is reached with ConnectCMD. RAM code is then loaded
 * at 0x20000000 and executed, and the link moves to a fixed 230400 rather than the user's
 * BaudRate. Connect adds a lock-state query before erasing and a reset between erase and blank
 * check, and uses the "Normal" mode string for writing and verifying. Every step must return 0 for
 * the next one to run.
 */
using System;
using System.Linq;

namespace GARLATIX
{
    class ClassHC32F14xx8
    {
        public static string MCUName = "HC32F146x8/HC32M140x8";
        /// <summary>
        /// These entries are clock choices, not baud rates: an "Internal CR" label plus crystal
        /// frequencies from 4 to 32 MHz.
        /// </summary>
        public static string[] FrequecyList = new string[] {"Internal CR", "4MHz", "6MHz", "8MHz", "10MHz", "12MHz", "16MHz", "18MHz", "20MHz", "24MHz", "32MHz" };
        public static string StartAddress = "00000000";
        public static string PageSize= "512";
        /// <summary>
        /// 128 pages of 512 bytes gives 65536 bytes, the 64K in FlashSize.
        /// </summary>
        public static string PageCount= "128";
        public static string FlashSize= "64K";
        /// <summary>
        /// The bootloader runs at 9600, far below the 230400 that the link is switched to once the
        /// RAM code runs.
        /// </summary>
        public static int BootloaderBaudrate=9600;
        public static string RamCodeBinFile= "m_flash.hc001";
        public static UInt32 WritePacketSize = 512;
        /// <summary>
        /// Wiring text: TX on P11 is crossed to the adapter's RX, RX on P12 goes to TX, and MODE is
        /// tied to VCC.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(P11)      <--->    串口模块.RXD\r\n" +
            "MCU.RXD(P12)      <--->    串口模块.TXD\r\n" +
            "MCU.MODE          <--->    MCU.VCC\r\n";

        public ClassHC32F14xx8()
        {
            // Subscribes to the shared events; a second instance would start duplicate threads.
            MainForm.MainForm1.OnUpload+= new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F14xx8.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(UploadThread);
                thread.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == ClassHC32F14xx8.MCUName)
            {
                System.Threading.Thread thread = new System.Threading.Thread(ConnectThread);
                thread.Start();
            }
        }

        private void UploadThread()
        {
            // 下载上位机需要的RamCode
            MainForm.MainForm1.ProgressBarvalue = 0;
            //  设置ISP通讯频率
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
            // 连接CMD命令
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  下载RamCode 数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //执行RamCode!!!!
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //设置波特率
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // 上传数据
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        // 重新读取固件、校验、写入锁位、一键烧录
        private void ConnectThread()
        {
            // Clears Encrypted and notes the start time used by the elapsed-time log.
            MainForm.MainForm1.Encrypted = false;
            DateTime dt1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            //  设置ISP通讯频率
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
            // 连接CMD命令
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  连接 RamCode
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //  下载RamCode 数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //执行RamCode!!!!
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //设置波特率
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //查询芯片的锁定状态
            if (MainForm.MainForm1.CheckEncrypt() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            
            //擦除
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //MCU reset
            if (MainForm.MainForm1.MCUResetM002() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;

            //空片检查
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;

            //自动烧录
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            //写入
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            //自动校验
            if (MainForm.MainForm1.AutoNumVerify() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;

            //成功写入Flash，进行数据校验
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //加密
            if (MainForm.MainForm1.EncryptProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            //写入完成
            TimeSpan ts = DateTime.Now - dt1;
            // Trims to two decimals; for example, 45.678 gives idex 2, and Substring(0, 5) yields
            // "45.67".
            string interval = (ts.TotalMilliseconds/1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int idex = interval.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + interval.Substring(0, Math.Min(idex + 3, interval.Length)) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }

       

    }
}
