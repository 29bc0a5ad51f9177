// FileName: Hc32M423xAxxProgrammer.cs
using System;
using System.Threading;

#pragma warning disable

namespace GARLATIX
{
    class Hc32M423xAxxProgrammer
    {
        //将MCU的名字定义为固定的，以方便导入工程。
        public static string MCUName = "HC32M423xAxx";
        /// <summary>
        /// Only two rates are offered, and the lower one, 115200, equals BootloaderBaudrate.
        /// </summary>
        public static string[] FrequecyList ={ "1000000", "115200" };  //速度列表，主要用于更新速度，建议从高到低。
        public static string StartAddress = "00000000";       //起始地址，用于解析hdsc_info.
        public static string PageSize = "512";//页大小		    //用于解析hdsc_info.
        public static string PageCount = "256";//页数			//用于解析hdsc_info.
        /// <summary>
        /// 512 × 256 = 131072 bytes, matching the 128K FlashSize; WritePacketSize below equals one
        /// page.
        /// </summary>
        public static string FlashSize = "128K";//flash大小	    //用于解析hdsc_info.
        public static int BootloaderBaudrate = 115200;                          //固件升级速度
        public static string RamCodeBinFile = "m_flash.hc017";                      //Ramcode

        public static uint WritePacketSize = 0x200; //0x200 512字节

        /// <summary>
        /// The text shows two wiring choices side by side, single-wire on the left and two-wire on
        /// the right, split by '|'; both share VCC, GND, TOOL0, RST and ISP to GND, and only the
        /// two-wire form adds SWDCLK and SWDIO to TX and RX.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与XHSC DAP的连接：\r\n" +
                                            "UART单线：                          |        UART双线：\r\n" +
                                            "MCU.VCC        <---> DAP.VCC        |        MCU.VCC          <---> DAP.VCC\r\n" +
                                            "MCU.GND        <---> DAP.GND        |        MCU.GND          <---> DAP.GND\r\n" +
                                            "MCU.TOOL0(P50) <---> DAP.DIO(TOOL0) |        MCU.TOOL0(P50)   <---> DAP.DIO(TOOL0)\r\n" +
                                            "MCU.RST        <---> DAP.RST        |        MCU.RST          <---> DAP.RST\r\n" +
                                            "DAP.ISP        <---> DAP.GND        |        MCU.SWDCLK(PB1)  <---> DAP.TX\r\n" +
                                            "                                    |        MCU.SWDIO(PB2)   <---> DAP.RX\r\n" +
                                            "                                    |        DAP.ISP          <---> DAP.GND";

        //事件设置。
        public Hc32M423xAxxProgrammer()
        {
            // Constructing the object is enough to enable this chip, since the handlers attach
            // here and stay attached to MainForm1 afterwards.
            MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(this.OnUpload);
            MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(this.OnConnect);
        }

        //上传事件
        public void OnUpload(object source, MCUEventArgs MCUArgs)
        {
            // The name test is an exact, case-sensitive comparison against "HC32M423xAxx".
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // Each event starts a fresh thread, so an event that arrives before an earlier run
                // has ended starts a second sequence working on the same MainForm1 state.
                Thread UpThread = new Thread(UploadThread);
                UpThread.Start();
            }
        }

        //连接事件。
        public void OnConnect(object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread ConnThread = new Thread(ConnectThread);
                ConnThread.Start();
            }
        }

        //上传线程。
        private void UploadThread()
        {
            MainForm.MainForm1.ProgressBarvalue = 0;
            // ConnectM017CMD is this family's handshake; the port rate is not changed before it.
            if (MainForm.MainForm1.ConnectM017CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The argument is the fixed 10000000, not MainForm1.Crystal as in the ClassHC32
            // programmers.
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            // MainForm1.BaudRate is requested only once the RAM code is running.
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            // Upload stops after the read; it has no erase, write or encrypt steps.
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;
            MainForm.MainForm1.ConnectFinish();
        }

        //连接线程。
        private void ConnectThread()
        {

            // Encrypted is cleared before any step so each run starts from false.
            MainForm.MainForm1.Encrypted = false;
            DateTime Start = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectM017CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(10000000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            // After four handshake steps the bar reads 4, is set to 10 and stepped to 11 at once,
            // since no encryption check comes between the baud change and the erase.
            MainForm.MainForm1.ProgressBarvalue = 10;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            // WriteProcess, VerifyProcess and EncryptProcess all take "M017", the tag that also
            // appears in ConnectM017CMD and the hc017 suffix of RamCodeBinFile.
            if (MainForm.MainForm1.WriteProcess("M017") != 0) return;
            // The bar is set to 70 and then 75 with no step between, as this flow has no
            // AutoNumVerify.
            MainForm.MainForm1.ProgressBarvalue = 70;
            MainForm.MainForm1.ProgressBarvalue = 75;
            if (MainForm.MainForm1.VerifyProcess("M017") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M017") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;
            // Elapsed seconds as text with six decimals, for example 12.345600.
            String ElapsedSeconds = ((System.DateTime.Now - Start).TotalMilliseconds / 1000d).ToString("F6", System.Globalization.CultureInfo.InvariantCulture); //计算用时时间
            int DotIndex = ElapsedSeconds.IndexOf(".");
            // Keeps two digits after the dot, so "12.345600" is logged as "12.34".
            MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, DotIndex + 3) + "秒。");
            // ConnectFinish is reached only when every step above returned 0.
            MainForm.MainForm1.ConnectFinish();
        }
    }
}
