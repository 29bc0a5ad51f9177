/*
 * Describes the HC32A4A0 part through static fields and runs its upload and connect jobs on new
 * threads. An instance hooks MainForm1's static OnUpload and OnConnect events, and each handler
 * starts work only when the event names this part. Both jobs open with ConnectL020CMD, download
 * RAM code to 0x20000000, run it and switch the baud rate. Upload then checks encryption and reads
 * flash. Connect erases, blank-checks, writes the auto number, writes and verifies in Normal mode,
 * and encrypts with M020. The first step that does not return Error.E_SUCCESS ends the job without
 * ConnectFinish.
 */
using MainForm;
using System;
using System.Threading;


namespace GARLATIX
{
    class ClassHC32A4A0
    {
        static public String MCUName = "HC32A4A0";
        static public String[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };
        static public String StartAddress = "00000000";
        static public String PageSize = "8192"; 
        /// <summary>
        /// 8192-byte pages × 256 = 2097152 bytes, the 2M in FlashSize; all three geometry values
        /// are strings.
        /// </summary>
        static public String PageCount = "256";
        static public String FlashSize = "2M";
        static public int BootloaderBaudrate = 115200;
        static public String RamCodeBinFile = "m_flash.hc020";
        static public uint WritePacketSize = 512;
        /// <summary>
        /// Here MODE is tied to VCC, and TXD/RXD each list two pin options.
        /// </summary>
        static public String IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC            <--->    串口模块.VCC\r\n" +
                                             "MCU.GND            <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\n"+
                                             "MCU.MODE           <--->    MCU.VCC\r\n";
        


         //构造函数-初始化函数
        public ClassHC32A4A0()
        {
            // Hooks static events, so each new instance adds one more handler per event, and each
            // of them would start its own thread.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }


        /// <summary>
        /// Returns as soon as the thread is started; the thread is a foreground thread, so it keeps
        /// running until its steps end.
        /// </summary>
        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread m_Thread = new Thread(UploadThread);
                m_Thread.Start();
            }
        }


        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread m_Thread = new Thread(ConnectThread);
                m_Thread.Start();
            }
        }

        /// <summary>
        /// The bar climbs 0 to 4 through the opening steps, is set to 10, and then stays there
        /// through the encryption check and the read.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL020CMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;
            
            //下载RAM代码
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //执行RAM代码
            if (MainForm1.ExecuteCMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //设置通信波特率
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue=10;     

            //是否为加密状态
            if (MainForm1.UploadCheckEncrypt() != Error.E_SUCCESS) return;

            //上传MCU Flash数据
            if (MainForm1.UploadReadProcess() != Error.E_SUCCESS) return;

            // Skipped on any failed step, leaving the bar at its last value.
            MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Cleared before the first command, so a failure at any point leaves Encrypted false.
            MainForm1.Encrypted = false;
            DateTime beforDT = System.DateTime.Now;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL020CMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //下载RAM代码
            if (MainForm1.DowanloadRamCodeCMD(0x20000000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //执行RAM代码
            if (MainForm1.ExecuteCMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //设置通信波特率
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 10;


            // Bar trace on success: 11 here, 12 after erase, 22, 25, 70, 75, 90, 100; there is no
            // disorder-flag or checksum step in this chain.
            MainForm1.ProgressBarvalue++;

            //擦除Flash
            if (MainForm1.EraseProcess() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //空检查
            if (MainForm1.BlankCheckProcess() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 22;

            //自增号烧录
            if (MainForm1.AutoNumWrite() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 25;

            //写数据
            if (MainForm1.WriteProcess("Normal") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 70;

            MainForm1.ProgressBarvalue = 75;

            //读校验
            if (MainForm1.VerifyProcess("Normal") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 90;

            if (MainForm1.EncryptProcess("M020") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 100;

            DateTime afterDT = System.DateTime.Now;

            // Seconds are cut to two decimals by string slicing: 3.14159 becomes "3.14" because
            // the '.' sits at index 1 and 1 + 3 = 4 < 7.
            String tempStr = ((afterDT - beforDT).TotalMilliseconds / 1000).ToString();
            int index = tempStr.IndexOf(".");
            if (index >= 0 && index + 3 < tempStr.Length) tempStr = tempStr.Substring(0, index + 3);
            MainForm1.LogInfo("连接时间" + tempStr + "秒。");
            // Reached only when every step returned Error.E_SUCCESS.
            MainForm1.ConnectFinish();
        }
    }
}
