/*
 * Holds the HC32F472xExx parameters and runs its read-back and programming sessions on worker
 * threads. The constructor subscribes to MainForm.MainForm1's OnUpload and OnConnect events, and a
 * handler starts its thread only when the event's target name equals MCUName. Both sessions
 * connect with ConnectM021CMD, load RAM code at 0x20000000, run it, and switch to
 * MainForm1.BaudRate. The programming session then erases, blank-checks, runs AutoNumWrite, writes
 * and verifies with "Normal", and encrypts with "M020". The first nonzero step result ends the
 * thread without ConnectFinish.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Threading;

namespace GARLATIX
{
    internal class Hc32F472xExxProgrammer
    {
        public static string MCUName = "HC32F472xExx";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200"};
        public static string StartAddress = "00000000";
        public static string PageSize = "8192";
        /// <summary>
        /// 8192 × 64 = 524288 bytes, which matches FlashSize "512K". MCUName, PageCount and
        /// FlashSize are the only fields that differ from Hc32F472xCxxProgrammer.
        /// </summary>
        public static string PageCount = "64";
        public static string FlashSize = "512K";
        public static int BootloaderBaudrate = 115200;
        /// <summary>
        /// Hc32F472xCxxProgrammer uses the same file name.
        /// </summary>
        public static string RamCodeBinFile = "m_flash.hc021";
        public static uint WritePacketSize = 512;
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC                <--->  串口模块.VCC\r\n" +
                                             "MCU.GND                <--->  串口模块.GND\r\n" +
                                             "MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD\r\n" +
                                             "MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD\r\n" +
                                             "MCU.MODE               <--->  MCU.VCC\r\n";

        /// <summary>
        /// MainForm.MainForm1 must be set beforehand; each instance adds another handler pair to
        /// the shared events.
        /// </summary>
        public Hc32F472xExxProgrammer()
        {
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }
        
        /// <summary>
        /// Returns at once after starting the thread, so the thread that raised the event is not
        /// held during the serial work.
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
        
        /// <summary>
        /// Read path: it uses the same setup as ConnectThread, then UploadCheckEncrypt and
        /// UploadReadProcess. Progress reaches 4 by increments and is then set to 10.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;
            //链接
            if (MainForm.MainForm1.ConnectM021CMD() != 0) { return; }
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
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) { return; }

            MainForm.MainForm1.ProgressBarvalue = 10;
            //查询加密状态
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) { return; }
            //上传读取
            if (MainForm.MainForm1.UploadReadProcess() != 0) { return; }

            // Reached only when both read steps return 0.
            MainForm.MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Cleared at the start of every programming run.
            MainForm.MainForm1.Encrypted = false;
            DateTime time1 = DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            //链接
            if (MainForm.MainForm1.ConnectM021CMD() != 0) { return; }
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
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) { return; }

            MainForm.MainForm1.ProgressBarvalue = 10;
            //擦除命令+擦除命令数据
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            // Progress is 11 when the erase starts and 12 after it returns 0; the blank check
            // follows before any write.
            if (MainForm.MainForm1.EraseProcess() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = MainForm.MainForm1.ProgressBarvalue + 1;
            //空检查
            if (MainForm.MainForm1.BlankCheckProcess() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 22;
            //自动生成123456
            if (MainForm.MainForm1.AutoNumWrite() != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 25;
            //Main区数据写入
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) { return; }
            // 70 and 75 are set back to back, with nothing between them.
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            //Main区数据校验
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) { return; }
            // Write and verify take "Normal" while the encrypt step below takes "M020"; encrypt is
            // reached only after verify returned 0.
            MainForm.MainForm1.ProgressBarvalue = 90;
            //加密
            if (MainForm.MainForm1.EncryptProcess("M020") != 0) { return; }
            MainForm.MainForm1.ProgressBarvalue = 100;
            // "F6" in the invariant culture always contains '.', so the IndexOf below finds it.
            string strVaule = ((DateTime.Now - time1).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int dotIndex = strVaule.IndexOf(".");
            // Keeps two decimals by cutting: "7.125000" gives "7.12".
            MainForm.MainForm1.LogInfo("连接时间" + strVaule.Substring(0, dotIndex + 3) + "秒。");

            // Reached only when every step returned 0.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
