/*
 * Holds the fixed parameters for the HC32F146xA/HC32M140xA entry and runs its read-back and
 * programming sessions on worker threads. The constructor hooks both handlers to
 * MainForm.MainForm1's events, and each handler starts a thread only when the event's target name
 * equals MCUName. Before connecting, both threads set the serial port rate from
 * MainForm1.Frequency; they then load and run the RAM code and switch to a fixed 230400 baud. The
 * programming run adds an encryption check, an MCU reset and an AutoNumVerify step around the
 * erase, blank check, write, verify and encrypt sequence. The first nonzero step result ends the
 * thread before ConnectFinish.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Threading;

namespace GARLATIX
{
    internal class ClassHC32F14xxA
    {
        /// <summary>
        /// The one entry covers two part names joined by '/', and the handlers compare the whole
        /// string exactly.
        /// </summary>
        public static string MCUName = "HC32F146xA/HC32M140xA";
        /// <summary>
        /// Unlike the other chip classes, whose entries are baud-rate numbers, the entries here are
        /// clock labels starting with "Internal CR".
        /// </summary>
        public static string[] FrequecyList = { "Internal CR",
                                                "4MHz",
                                                "6MHz",
                                                "8MHz",
                                                "10MHz",
                                                "12MHz",
                                                "16MHz",
                                                "18MHz",
                                                "20MHz",
                                                "24MHz",
                                                "32MHz"};
        public static string StartAddress = "00000000";
        /// <summary>
        /// 512 × 256 = 131072 bytes, which matches FlashSize "128K".
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "256";
        public static string FlashSize = "128K";
        public static int BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc001";
        public static uint WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(P11)      <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(P12)      <--->    串口模块.TXD\r\n" +
                                             "MCU.MODE          <--->    MCU.VCC\r\n";

        /// <summary>
        /// Requires MainForm.MainForm1 to be set; each instance adds its own handler pair to the
        /// shared events.
        /// </summary>
        public ClassHC32F14xxA()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }
        
        /// <summary>
        /// Returns immediately after starting the thread, so the thread that raised the event does
        /// not wait for the serial exchange.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread uploadth = new Thread(UploadThread);
                uploadth.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread connth = new Thread(ConnectThread);
                connth.Start();
            }
        }
        
        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;

            // The port rate comes from MainForm1.Frequency, not from BootloaderBaudrate. It is set
            // before ConnectCMD so that the first exchange already runs at it.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
            //链接
            if (MainForm.MainForm1.ConnectCMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //下载Ram代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //写入Ram代码数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //执行Ram代码
            if (MainForm.MainForm1.ExecuteCMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //设置目标波特率
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) { return; }

            // Reached only after SetBaudRate with the fixed 230400; the other chip classes pass
            // MainForm1.BaudRate instead.
            MainForm.MainForm1.ProgressBarvalue = 10;
            //查询加密状态
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) { return; }
            //上传读取
            if (MainForm.MainForm1.UploadReadProcess() != 0) { return; }

            // Skipped whenever any step above returns nonzero.
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Cleared at the start of every programming run, before any serial step.
            MainForm.MainForm1.Encrypted = false;
            // Start of the timed span; the port setup, connection and RAM-code steps all fall
            // inside it.
            DateTime time1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            // Uses the same port-rate setup as the upload path, done before the first command.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
            //链接
            if (MainForm.MainForm1.ConnectCMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //下载Ram代码
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //写入Ram代码数据
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //执行Ram代码
            if (MainForm.MainForm1.ExecuteCMD() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //设置目标波特率
            if (MainForm.MainForm1.SetBaudRate(230400) != 0) { return; }

            MainForm.MainForm1.ProgressBarvalue = 10;
            //查询加密状态
            if (MainForm.MainForm1.CheckEncrypt() != 0) { return; }
            // This path calls CheckEncrypt, not the upload path's UploadCheckEncrypt, and it must
            // return 0 before anything is erased; progress then goes from 10 to 11.
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //擦除命令+擦除命令数据
            if (MainForm.MainForm1.EraseProcess() != 0) { return; }
            // Progress goes from 11 to 12 after the erase. MCUResetM002 follows the erase directly
            // and comes before the blank check, and its failure stops the run before any write.
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //复位MCU
            if (MainForm.MainForm1.MCUResetM002() != 0) { return; }
            // Progress is a fixed 20 after the reset and becomes 23 once the blank check returns
            // 0.
            MainForm.MainForm1.ProgressBarvalue = 20;
            //MainFlash区+InfoFlash区空检查+空检查命令数据
            if (MainForm.MainForm1.BlankCheckProcess() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 23;
            //自动生成随机码,123456通讯加解密
            if (MainForm.MainForm1.AutoNumWrite() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 25;
            //Main区数据写入
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) { return; }
            // AutoNumWrite before the write and AutoNumVerify after it bracket WriteProcess, and
            // both must return 0 for VerifyProcess to run.
            MainForm.MainForm1.ProgressBarvalue = 70;
            //自动生成随机码,123456通讯加解密
            if (MainForm.MainForm1.AutoNumVerify() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 75;
            //Main区数据校验
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) { return; }
            // EncryptProcess is called with no argument here, while the other chip classes pass a
            // tag string.
            MainForm.MainForm1.ProgressBarvalue = 90;
            //加密
            if (MainForm.MainForm1.EncryptProcess() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 100;
            string strVaule = ((DateTime.Now - time1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int dotIndex = strVaule.IndexOf(".");
            // Keeps two decimals by truncation: 0.5 s formats as "0.500000", dotIndex is 1, and
            // Substring(0, 4) yields "0.50".
            MainForm.MainForm1.LogInfo("连接时间" + strVaule.Substring(0, dotIndex + 3) + "秒。");

            // Reached only when every step above returned 0.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
