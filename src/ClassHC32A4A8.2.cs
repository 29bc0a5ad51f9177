/*
 * Holds the HC32A4A8 part's settings as static values and runs its upload and connect jobs on
 * worker threads. Building an instance hooks MainForm1's static OnUpload and OnConnect events, and
 * a job starts only when the event's target name equals MCUName. The shared opening is
 * ConnectL020CMD, a RAM code download to 0x20000000, execution and a baud-rate change. Upload
 * follows with an encryption check and a flash read. Connect follows with erase, blank check, auto
 * number, Normal-mode write and verify, and M020 encryption. A result other than Error.E_SUCCESS
 * at any step ends the job before ConnectFinish.
 */
using MainForm;
using System;
using System.Threading;


namespace GARLATIX
{
    class ClassHC32A4A8
    {
        static public String MCUName = "HC32A4A8";
        static public String[] FrequecyList ={ "1000000", "500000", "256000", "128000" , "115200"};
        static public String StartAddress = "00000000";
        static public String PageSize = "8192"; 
        /// <summary>
        /// 8192 × 256 = 2097152 bytes, which is the 2M in FlashSize.
        /// </summary>
        static public String PageCount = "256";
        static public String FlashSize = "2M";
        static public int BootloaderBaudrate = 115200;
        /// <summary>
        /// This is the only setting that differs from the HC32A4A0 profile.
        /// </summary>
        static public String RamCodeBinFile = "m_flash.hc037";
        static public uint WritePacketSize = 512;
        static public String IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC            <--->    串口模块.VCC\r\n" +
                                             "MCU.GND            <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PA13,PB10) <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PA14,PB11) <--->    串口模块.TXD\r\n" +
                                             "MCU.MODE           <--->    MCU.VCC\r\n";
        


         //构造函数-初始化函数
        public ClassHC32A4A8()
        {
            // Subscribing to static events means each instance created adds more handlers; two
            // instances would start two threads per event.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }


        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            // Case-sensitive equality against the full MCUName; a non-matching event does nothing
            // here.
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
        /// The opening steps tick the bar to 4, then it is fixed at 10 until the job ends.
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

            // Not reached if any earlier step fails.
            MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Set before any serial work, so it stays false on early failure; the start time
            // follows so the timing covers every step.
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


            // Bar trace on success: 11, then 12 after erase, 22, 25, 70, 75, 90 and 100.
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

            // No work happens between 70 and 75.
            MainForm1.ProgressBarvalue = 75;

            //读校验
            if (MainForm1.VerifyProcess("Normal") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 90;

            // The encryption mode string M020 differs from the Normal mode used for write and
            // verify.
            if (MainForm1.EncryptProcess("M020") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 100;

            DateTime afterDT = System.DateTime.Now;

            // Truncates to two decimals: 7.891 → "7.891", '.' at index 1, 1 + 3 = 4 < 5 → "7.89".
            // A value with no '.' is left unchanged.
            String tempStr = ((afterDT - beforDT).TotalMilliseconds / 1000).ToString();
            int index = tempStr.IndexOf(".");
            if (index >= 0 && index + 3 < tempStr.Length) tempStr = tempStr.Substring(0, index + 3);
            MainForm1.LogInfo("连接时间" + tempStr + "秒。");
            // Logging and ConnectFinish occur only on full success.
            MainForm1.ConnectFinish();
        }
    }
}
