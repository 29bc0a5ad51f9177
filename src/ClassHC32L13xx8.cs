/*
 * Describes the HC32L13xx8/HC32F030x8 target and runs its upload and programming operations on new
 * threads when the main form's OnUpload or OnConnect event names this target. Both workers send
 * ConnectCMD, read the protection state, call Decrypt, run DowanloadRamCodeCMD,
 * DowanLoadRamCodeDate and ExecuteCMD, and then call SetBaudRate with the form's BaudRate. Upload
 * then calls UploadReadProcess; programming adds RAM checks, erase, blank check, writes, verifies
 * and a protection update. Any step returning nonzero ends the thread without calling
 * ConnectFinish.
 */
using System;
using System.Threading;
using static GARLATIX.MainForm;

namespace GARLATIX
{
    /// <summary>
    /// Only the upload and connect events are subscribed; this target has no checksum handler.
    /// </summary>
    class ClassHC32L13xx8
    {
        //使用唯一的MCUName作为MCU对象名称, GARLATIX, L045, LL, TM123xG

        #region MCU参数
        public static string MCUName = "HC32L13xx8/HC32F030x8";

        /// <summary>
        /// Decimal strings descending from 1000000 to 9600; the lowest equals BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList = { "1000000", "256000", "128000", "115200", "76800", "38400", "19200",
            "9600"};
        public static string StartAddress = "00000000";
        public static string PageSize = "512";
        /// <summary>
        /// 512 × 128 = 65536 bytes, matching FlashSize of 64K.
        /// </summary>
        public static string PageCount = "128";
        public static string FlashSize = "64K";

        public static int BootloaderBaudrate = 9600;
        public static string RamCodeBinFile = "m_flash.hc006";
        public static uint WritePacketSize = 512;

        public static string IspConnection = @"请确认目标芯片与串口模块的连接：
MCU.VCC           <--->    串口模块.VCC
MCU.GND           <--->    串口模块.GND
MCU.TXD(PA09/PA14)<--->    串口模块.RXD
MCU.RXD(PA10/PA13)<--->    串口模块.TXD
MCU.MODE          <--->    MCU.VCC
";
        #endregion

        #region MCU相关事件响应函数
        /// <summary>
        /// Requires MainForm.MainForm1 to exist; each instance adds one handler per event, so extra
        /// instances start extra threads.
        /// </summary>
        public ClassHC32L13xx8()
        {
            //注册相关事件
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }

        /// <summary>
        /// Compares by string equality and ignores other targets' events.
        /// </summary>
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L011_Upload = new Thread(UploadThread);
                thread_L011_Upload.Start();
            }
        }

        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread_L011_Connect = new Thread(ConnectThread);
                thread_L011_Connect.Start();
            }
        }

        /// <summary>
        /// Stops early when Encrypted is set after ReadOutProtectionL006: it logs and calls
        /// RunErrorDisplay but never ConnectFinish. Otherwise progress rises by one through six
        /// steps, then jumps to 10 before UploadReadProcess.
        /// </summary>
        private void UploadThread()
        {
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //连接芯片
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //读OP状态
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0) return;
            if (MainForm.MainForm1.Encrypted)
            {
                MainForm.MainForm1.LogInfo("MCU Flash被加密！");
                MainForm.MainForm1.RunErrorDisplay();
            }
            else
            {
                MainForm.MainForm1.ProgressBarvalue++;
                //解密
                if (MainForm.MainForm1.Decrypt() != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                //发下载命令
                if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //下载Ram指令
                UInt32 crystal = 0;
                if (MainForm.MainForm1.DowanLoadRamCodeDate(crystal) != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;
                //执行指令
                if (MainForm.MainForm1.ExecuteCMD() != 0) return;
                MainForm.MainForm1.ProgressBarvalue++;

                //设置波特率
                if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
                MainForm.MainForm1.ProgressBarvalue = 10;

                //读取数据并写入文件
                if (MainForm.MainForm1.UploadReadProcess() != 0) return;

                MainForm.MainForm1.ConnectFinish();
            }
        }

        /// <summary>
        /// Unlike UploadThread, this does not test Encrypted after reading protection; it always
        /// proceeds to Decrypt.
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;

            DateTime connectStart = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //1 连接芯片
            if (MainForm.MainForm1.ConnectCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //2 读OP状态
            if (MainForm.MainForm1.ReadOutProtectionL006() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //3 解密
            if (MainForm.MainForm1.Decrypt() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //3 发下载命令
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //4 下载Ram指令
            UInt32 crystal = 0;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            //5 执行指令
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;

            //6 设置波特率
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //7 RAM校验
            if (MainForm.MainForm1.RamCheck(0x20002000) != 0) return;

            //8 写McuRAMbin
            if (MainForm.MainForm1.WriteUpperRameCode() != 0) return;

            //9 RAMjump
            if (MainForm.MainForm1.RamJump(0) != 0) return;

            //10 RAM校验
            if (MainForm.MainForm1.RamCheck(0x20000000) != 0) return;

            //11 擦除目标地址
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 20;

            //12 检查擦除是否成功
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;

            //13 写自动编号
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            //14 读取HEX文件并写入MCU
            if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            //15 读自动编号
            if (MainForm.MainForm1.AutoNumVerify() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 75;

            //16 读取MCU内容作一致性对比
            if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            //17 更新OP
            if (MainForm.MainForm1.EncryptProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Same elapsed-time formatting as the other targets: 3200 ms gives "3.200000", pos is
            // 1, and the first four characters give "3.20".
            string connectTotalTime = ((System.DateTime.Now - connectStart).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int pos = connectTotalTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + connectTotalTime.Substring(0, pos + 3) + "秒。");
            // Reached only when all seventeen steps returned zero.
            MainForm.MainForm1.ConnectFinish();
        }
        #endregion
    }
}
