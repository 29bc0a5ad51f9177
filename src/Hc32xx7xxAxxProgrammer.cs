/*
 * Serves the "HC32x07xxAxx/HC32x17xxAxx" entry: the constructor hooks MainForm1's OnUpload and
 * OnConnect, and a matching event starts UploadThread or ConnectThread on a new thread. Both
 * threads share one opening: Queue for sync, PPS(3000000), host port to MainForm1.BaudRate, a
 * 16-byte read, a read-protection check, RAM code loaded with SetBaseAddr and WriteRamCode, Jump,
 * then host port to 9600 and SetBaudRate back to MainForm1.BaudRate. Upload ends with
 * UploadReadProcess; connect goes on through erase, blank check, AutoNumWrite, write,
 * AutoNumVerify, verify and EncryptProcess. Any nonzero step result stops the thread before
 * ConnectFinish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

#pragma warning disable

namespace GARLATIX
{
	class Hc32xx7xxAxxProgrammer
	{
	    //将MCU的名字定义为固定的，以方便导入工程。
	    public static string MCUName = "HC32x07xxAxx/HC32x17xxAxx";
	    public static string[] FrequecyList = { "1000000", "256000", "128000", "115200", "76800", "38400", "19200" };  //速度列表，主要用于更新速度，建议从高到低。
		public static string StartAddress = "00000000";       //起始地址，用于解析hdsc_info.
	    public static string PageSize = "512";//页大小		    //用于解析hdsc_info.
	    /// <summary>
	    /// 512 × 256 = 131072 bytes = 128K, so PageSize, PageCount and FlashSize agree.
	    /// </summary>
	    public static string PageCount = "256";//页数			//用于解析hdsc_info.
	    public static string FlashSize = "128K";						//用于解析hdsc_info.
		public static int BootloaderBaudrate = 115200;                          //固件升级速度
	    /// <summary>
	    /// This file name is hc008, while the Hc32x19xxCxx programmer uses hc015 with the same
	    /// connection flow.
	    /// </summary>
	    public static string RamCodeBinFile = "m_flash.hc008";                    //Ramcode
	    public static uint WritePacketSize = 0x200;
	    public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
	               "MCU.VCC           <--->    串口模块.VCC\r\n" +
	                "MCU.GND           <--->    串口模块.GND\r\n" +
	                "MCU.TXD(PA14)     <--->    串口模块.RXD\r\n" +
	                "MCU.RXD(PA13)     <--->    串口模块.TXD\r\n" +
	                "MCU.BOOT0         <--->    MCU.VCC\r\n" ;
	
	    //事件设置。
	    public Hc32xx7xxAxxProgrammer()
	    {
	        // The handlers stay on the shared MainForm1 events for the life of the form's
	        // delegates; nothing in this class removes them.
	        MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(this.OnUpload);
	        MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(this.OnConnect);
	    }
	
	    //上传事件
	    public void OnUpload(object source, MCUEventArgs MCUArgs)
	    {
	        // MCUName holds both part names joined by '/', so the target must carry that whole
	        // string to match.
	        if (MCUArgs.TargetMCU.MCUName == MCUName)
	        {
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
	        // Upload clears Encrypted too, although no later step in this method reads it.
	        MainForm.MainForm1.Encrypted = false;
	        MainForm.MainForm1.ProgressBarvalue = 0;
	        if (MainForm.MainForm1.Queue() != 0) return;               //SYNC
	        MainForm.MainForm1.ProgressBarvalue++;
	        // PPS always gets 3000000, whatever MainForm1.BaudRate is; the chosen rate reaches the
	        // port only after PPS returns 0.
	        if (MainForm.MainForm1.PPS(3000000) != 0) return;          //测试波特率并检测器件类型，进入ISP模式
	        MainForm.MainForm1.ProgressBarvalue++;
	        MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;      //PPS完设置为对应波特率
	        // 0x01 << 4 evaluates to 0x10, so Base is 00 00 10 00.
	        byte[] Base = new byte[] { 0x00, 0x00, 0x01 << 4, 0x00 }; //Pick base SRAM addr = 20000000
	        if (MainForm.MainForm1.SetBaseAddr(Base) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        byte[] Addr = new byte[] { 0x60, 0x0C };
	        if (MainForm.MainForm1.ReadData(Addr, 0x10) != 0) return;				//Read 16 bytes from addr 0x600C,获取芯片唯一ID
	        MainForm.MainForm1.ProgressBarvalue++;
	        // Upload uses UploadReadOutProtectionL008, connect the plain ReadOutProtectionL008.
	        if (MainForm.MainForm1.UploadReadOutProtectionL008() != 0) return;        //读保护检测
	        MainForm.MainForm1.ProgressBarvalue++;
	        byte[] pBase = new byte[] { 0x00, 0x08, 0x00, 0x20 }; //Pick base addr 0x2000 0800
	        if (MainForm.MainForm1.SetBaseAddr(pBase) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        // 0 is passed as the address to WriteRamCode only after pBase has been set.
	        uint RamAddr = 0;
	        if (MainForm.MainForm1.WriteRamCode(RamAddr) != 0) return;				//写 ramcode.bin中数据
	        MainForm.MainForm1.ProgressBarvalue++;
	        MainForm.MainForm1.LogInfo("写Ramcode成功！");
	        // Run equals pBase except for its first byte, 0x04 instead of 0x00.
	        byte[] Run = new byte[] { 0x04, 0x08, 0x00, 0x20 }; //Addr to be run,RamCode
	        if (MainForm.MainForm1.Jump(Run) != 0) return;							//从jump后数据开始写
	        MainForm.MainForm1.ProgressBarvalue++;
	        // The host side drops to 9600 first, so the following SetBaudRate request is sent at
	        // 9600.
	        MainForm.MainForm1.SerialPort_Communiction.BaudRate = 9600;                                         //跳转RamCode，使用9600
	        if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;   //从RamCode到IspMode更改波特率
	        // Eight successful steps leave the bar at 8 before it is set to 10.
	        MainForm.MainForm1.ProgressBarvalue = 10;
	        if (MainForm.MainForm1.UploadReadProcess() != 0) return;
	        MainForm.MainForm1.ConnectFinish();
	    }
	
	    //连接线程。
	    private void ConnectThread()
	    {
	        // Encrypted is cleared before any step of the connect run.
	        MainForm.MainForm1.Encrypted = false;
	        DateTime Start = System.DateTime.Now;
	        MainForm.MainForm1.ProgressBarvalue = 0;
	        if (MainForm.MainForm1.Queue() != 0) return;               //SYNC
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.PPS(3000000) != 0) return;          //测试波特率并检测器件类型，进入ISP模式
	        MainForm.MainForm1.ProgressBarvalue++;
	        MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;      //PPS完设置为对应波特率
	        byte[] Base = new byte[] { 0x00, 0x00, 0x01<<4, 0x00 }; //Pick base SRAM addr = 20000000
	        if (MainForm.MainForm1.SetBaseAddr(Base) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        byte[] Addr = new byte[] { 0x60, 0x0C };
	        if (MainForm.MainForm1.ReadData(Addr, 0x10) != 0) return;                 //Read 16 bytes from addr 0x600C,获取芯片唯一ID
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.ReadOutProtectionL008() != 0) return;              //读保护检测
	        MainForm.MainForm1.ProgressBarvalue++;
	        byte[] pBase = new byte[] { 0x00, 0x08, 0x00, 0x20 }; //Pick base addr 0x2000 0800
	        if (MainForm.MainForm1.SetBaseAddr(pBase) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        uint RamAddr = 0;
	        if (MainForm.MainForm1.WriteRamCode(RamAddr) != 0) return;                //写 ramcode.bin中数据
	        MainForm.MainForm1.ProgressBarvalue++;
	        MainForm.MainForm1.LogInfo("写Ramcode成功！");
	        byte[] Run = new byte[] {0x04, 0x08, 0x00, 0x20 }; //Addr to be run,RamCode
	        if (MainForm.MainForm1.Jump(Run) != 0) return;                             //从jump后数据开始写
	        MainForm.MainForm1.ProgressBarvalue++;
	        MainForm.MainForm1.SerialPort_Communiction.BaudRate = 9600;                                         //跳转RamCode，使用9600
	        if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;   //从RamCode到IspMode更改波特率
	        MainForm.MainForm1.ProgressBarvalue = 10;
	        // Erase precedes the blank check, and both precede any write, with fixed marks 20 and
	        // 23.
	        if (MainForm.MainForm1.EraseProcess() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 20;
	        if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 23;
	        // AutoNumWrite and AutoNumVerify come just before the main write and verify, at 23 →
	        // 25 and 70 → 75.
	        if (MainForm.MainForm1.AutoNumWrite() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 25;
	        if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 70;
	        if (MainForm.MainForm1.AutoNumVerify() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 75;
	        if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 90;
	        // Unlike the Hc32x19xxCxx programmer, EncryptProcess runs here without testing
	        // Encrypted first.
	        if (MainForm.MainForm1.EncryptProcess() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 100;
	        // Seconds are formatted with six decimals and then cut to two, e.g. 5.123456 is logged
	        // as 5.12.
	        String ElapsedSeconds = ((System.DateTime.Now - Start).TotalMilliseconds / 1000d).ToString("F6", System.Globalization.CultureInfo.InvariantCulture); //计算用时时间
	        int DotIndex = ElapsedSeconds.IndexOf(".");
	        MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, DotIndex + 3) + "秒。");
	        MainForm.MainForm1.ConnectFinish();
	    }
	}
}
