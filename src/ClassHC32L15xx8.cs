/*
 * Describes the HC32L15xx8 target and runs its upload and programming operations on new threads
 * when the main form's OnUpload or OnConnect event names this target. Before connecting, both
 * workers set the serial port's rate to the form's Frequency. They then run ConnectCMD,
 * DowanloadRamCodeCMD, DowanLoadRamCodeDate with the form's Crystal, ExecuteCMD and
 * SetBaudRate(230400). Upload then checks encryption and reads the data. Programming checks
 * encryption, erases, calls MCUResetM001, blank-checks, writes and verifies, then updates
 * encryption. Any nonzero result ends the thread without ConnectFinish.
 */
using System;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX
{
    class ClassHC32L15xx8
    {
        //使用唯一的MCUName作为MCU对象名称, GARLATIX, L006, LL, TM123xG

        #region MCU参数
        public static string MCUName = "HC32L15xx8";

        /// <summary>
        /// Unlike the numeric lists of the other targets, these entries are text labels such as
        /// "Internal CR" and "4MHz", so they cannot be parsed directly as numbers.
        /// </summary>
        public static string[] FrequecyList = { "Internal CR", "4MHz", "6MHz", "8MHz", "10MHz", "12MHz","16MHz", "18MHz", "20MHz", "24MHz", "32MHz"};

        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512 × 128 = 65536 bytes, matching FlashSize of 64K.
        /// </summary>
        public static string PageCount = "128";
        public static string FlashSize = "64K";

        public static int BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc001";
        public static uint WritePacketSize = 512;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC           <--->    串口模块.VCC
MCU.GND           <--->    串口模块.GND
MCU.TXD(P12)      <--->    串口模块.RXD
MCU.RXD(P11)      <--->    串口模块.TXD
MCU.MODE          <--->    MCU.VCC
";
        #endregion

        #region MCU相关事件响应函数
        /// <summary>
        /// Requires MainForm.MainForm1 to exist; no checksum handler is registered for this target.
        /// </summary>
        public ClassHC32L15xx8()
        {
            //注册相关事件
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        /// <summary>
        /// Ignores events naming any other target.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L001_Upload = new Thread(UploadThread);
                thread_L001_Upload.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L001_Connect = new Thread(ConnectThread);
                thread_L001_Connect.Start();
            }
        }

        /// <summary>
        /// Unlike ConnectThread, this does not clear Encrypted; it relies on UploadCheckEncrypt
        /// after the rate change. Progress reaches 4 after four steps, then is set to 10 before the
        /// encryption check.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;
            //先设置生成的波特率
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;

            //1 连接芯片
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2 发下载命令
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //3 下载Ram指令
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //4 执行指令
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //5 设置波特率
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //6 设置加密
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;

            //7 读取数据并写入文件
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;

            MainForm.MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Progress goes 0 to 4 over four steps, 10 after SetBaudRate, 11 and 12 around the erase,
        /// then fixed values 20, 23, 25, 70, 75, 90 and 100.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;

            DateTime connectStart = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //先设置生成的波特率
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;

            //1 连接芯片
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2 发下载命令
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //3 下载Ram指令
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //4 执行指令
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //5 设置波特率
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //6 设置加密
            if (MainForm.MainForm1.CheckEncrypt() != 0) return;

            MainForm.MainForm1.ProgressBarvalue++;
            //7 擦除目标地址
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //8 复位MCU
            if (MainForm.MainForm1.MCUResetM001() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;

            //9 检查擦除是否成功
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;

            //10 写自动编号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            //11 读取HEX文件并写入MCU
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;
            //12 读自动编号
            if (MainForm.MainForm1.AutoNumVerify() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;

            //13 读取MCU内容作一致性对比
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            //14 更新加密
            if (MainForm.MainForm1.EncryptProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Example: 850 ms gives "0.850000", pos is 1, and the log shows "0.85".
            string connectTotalTime = ((System.DateTime.Now - connectStart).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int pos = connectTotalTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + connectTotalTime.Substring(0, pos + 3) + "秒。");
            MainForm.MainForm1.ConnectFinish();
        }
        #endregion
    }
}
