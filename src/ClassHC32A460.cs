/*
 * Describes the HC32A460 chip and runs its ISP jobs, with the same event-driven threading as the
 * other chip profiles. The handshake starts with ConnectL010CMD and loads RAM code at 0x20008000.
 * The connect job adds two writes after the blank check: an eight-byte record carrying DisorderEx,
 * and a checksum clear. Both must finish before the serial-number and image writes. Write, verify
 * and lock all pass "M010". Each step returns 0 on success and anything else stops the thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32A460
    {
        public static string MCUName = "HC32A460";
        public static string[] FrequecyList = { "1000000", "500000", "256000", "128000", "115200" };                 //ISP通信频率
        public static string StartAddress = "00000000";     //代码起始地址
        public static string PageSize = "8192";             //Flash扇区字节数
        /// <summary>
        /// 8192-byte sectors × 64 = 524288 bytes, which matches the 512K in FlashSize.
        /// </summary>
        public static string PageCount = "64";              //Flash扇区数
        public static string FlashSize = "512K";            //Flash容量
        public static int BootloaderBaudrate = 115200;      //ISP通信波特率
        public static string RamCodeBinFile = "m_flash.hc010";                     //RamCode文件名
        public static uint WritePacketSize = 512;           //编程包长度
        public static string IspConnection =
            "请确认目标芯片与串口模块的连接：\r\n" +
            "MCU.VCC           <--->    串口模块.VCC\r\n" +
            "MCU.GND           <--->    串口模块.GND\r\n" +
            "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n" +
            "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
            "MCU.RESET         <--->    串口模块.RTS/DTR\r\n" +
            "MCU.MODE          <--->    MCU.GND\r\n";

        //构造函数
        public ClassHC32A460()
        {
            // Each instance subscribes once; a second instance would answer the same events again
            // on its own thread.
            MainForm.MainForm1.OnUpload += new EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new EventHandler<MCUEventArgs>(OnConnect);
        }
        public void OnUpload(Object source, MCUEventArgs MCUArgs)   //上传
        {
            // Only events whose target name equals "HC32A460" exactly start a thread here.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thradETUpload = new Thread(UploadThread);
                thradETUpload.Start();
            }
        }
        public void OnConnect(Object source, MCUEventArgs MCUArgs)  //导入设置
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thradETConnect = new Thread(ConnectThread);
                thradETConnect.Start();
            }
        }
        //上传线程
        void UploadThread()
        {
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL010CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20008000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            // The four handshake increments bring the bar to 4 before it is set to 10.
            MainForm.MainForm1.ProgressBarvalue = 10;
            if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
            if (MainForm.MainForm1.UploadReadProcess() != 0) return;

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
        void ConnectThread()
        {
            // Cleared per connect run because the flag lives on the shared form and would
            // otherwise carry over from an earlier run.
            MainForm.MainForm1.Encrypted = false;               //解密标志
            DateTime dt = DateTime.Now;
            //ET连接过程
            MainForm.MainForm1.ProgressBarvalue = 0;
            if (MainForm.MainForm1.ConnectL010CMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20008000) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.ExecuteCMD() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 10;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.EraseProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue++;
            if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 22;
            // Bytes 4 and 5 hold DisorderEx low byte first; for DisorderEx 0x1234 they are 0x34
            // then 0x12. Bits above 16 are dropped.
            byte[] DisorderBytes = new byte[] { 0x63, 0x78, 0x77, 0x40, (byte)(MainForm.MainForm1.DisorderEx & 0xff), (byte)((MainForm.MainForm1.DisorderEx >> 8) & 0xff), 0xFF, 0xFF };
            // BitConverter.GetBytes(0x418) yields four bytes in machine order, so on little-endian
            // Windows they are 18 04 00 00.
            if (MainForm.MainForm1.WriteDisorderProcess(BitConverter.GetBytes(0x418), DisorderBytes) != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 23;
            // Runs after the record write and before AutoNumWrite, so the serial number and image
            // are written after the checksum has been cleared.
            if (MainForm.MainForm1.ClearCheckSumProcess() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 24;
            if (MainForm.MainForm1.AutoNumWrite() != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 25;
            if (MainForm.MainForm1.WriteProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            MainForm.MainForm1.ProgressBarvalue = 75;
            // Verify uses the same "M010" mode string as the write, so both steps go through the
            // same variant.
            if (MainForm.MainForm1.VerifyProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 90;
            if (MainForm.MainForm1.EncryptProcess("M010") != 0) return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            // Two decimals of elapsed seconds are kept: "12.3456" gives index 2 and Substring(0,
            // 5) = "12.34".
            String strTime = ((DateTime.Now - dt).TotalMilliseconds / 1000).ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = strTime.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + strTime.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish(); //结束后解除串口的锁定
        }
    }
}
