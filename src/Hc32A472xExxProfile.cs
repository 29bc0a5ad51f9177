/*
 * Describes the HC32A472xExx part through static fields and, when MainForm1 raises OnUpload or
 * OnConnect with this name, runs the matching job on a new thread. Both jobs open with
 * ConnectM021CMD, download RAM code to 0x20000000, execute it and set the baud rate. Upload then
 * checks encryption and reads flash back. Connect erases, blank-checks, writes the auto number,
 * writes and verifies in Normal mode, encrypts with M020, and logs the elapsed time. A step that
 * does not return Error.E_SUCCESS ends the job at once, and ConnectFinish is not called.
 */
using static GARLATIX.MainForm;
using System;
using System.Threading;


namespace GARLATIX
{
    class Hc32A472xExxProfile
    {
        static public String MCUName = "HC32A472xExx";
        static public String[] FrequecyList ={ "1000000", "500000", "256000", "128000" , "115200"};
        static public String StartAddress = "00000000";
        static public String PageSize = "8192"; 
        /// <summary>
        /// 8192 × 64 = 524288 bytes, matching the 512K in FlashSize.
        /// </summary>
        static public String PageCount = "64";
        static public String FlashSize = "512K";
        static public int BootloaderBaudrate = 115200;
        static public String RamCodeBinFile = "m_flash.hc021";
        static public uint WritePacketSize = 512;
        /// <summary>
        /// TXD and RXD each list three pin options; MODE is tied to VCC.
        /// </summary>
        static public String IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC                <--->  串口模块.VCC\r\n" +
                                             "MCU.GND                <--->  串口模块.GND\r\n" +
                                             "MCU.TXD(PA2,PA9 ,PA13) <--->  串口模块.RXD\r\n" +
                                             "MCU.RXD(PA3,PA10,PA14) <--->  串口模块.TXD\r\n" +
                                             "MCU.MODE               <--->  MCU.VCC\r\n";

           
        //构造函数-初始化函数
        public Hc32A472xExxProfile()
        {
            // Each instance adds handlers to these static events, so creating two would double the
            // threads started per event.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }


        /// <summary>
        /// Name match is exact and case-sensitive; the thread is started and the handler returns at
        /// once.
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
        /// The bar counts 1 to 4 through the opening, is set to 10, and does not move during the
        /// check and read.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectM021CMD() != Error.E_SUCCESS) return;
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

            // Skipped whenever an earlier step fails.
            MainForm1.ConnectFinish();
        }

        private void ConnectThread()
        {
            // Cleared first, so a failure leaves Encrypted false; the start time is taken before
            // any command.
            MainForm1.Encrypted = false;
            DateTime beforDT = System.DateTime.Now;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectM021CMD() != Error.E_SUCCESS) return;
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


            // Success trace: 11 here, 12 after erase, then 22, 25, 70, 75, 90, 100.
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

            // The encryption mode is M020, while write and verify use Normal.
            if (MainForm1.EncryptProcess("M020") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 100;

            DateTime afterDT = System.DateTime.Now;

            // Truncates seconds to two decimals: 10.005 → '.' at 2, 2 + 3 = 5 < 6 → "10.00".
            String tempStr = ((afterDT - beforDT).TotalMilliseconds / 1000).ToString();
            int index = tempStr.IndexOf(".");
            if (index >= 0 && index + 3 < tempStr.Length) tempStr = tempStr.Substring(0, index + 3);
            MainForm1.LogInfo("连接时间" + tempStr + "秒。");
            // Runs only after every step has returned success.
            MainForm1.ConnectFinish();
        }
    }
}
