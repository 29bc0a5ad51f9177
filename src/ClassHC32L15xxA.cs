/*
 * Hooks this chip into the shared MainForm1 OnUpload and OnConnect events and, when an event names
 * this chip, runs a fixed serial sequence on a new thread. Both sequences open the same way: the
 * port is set to MainForm1.Frequency, the chip is connected, RAM code is loaded to 0x20000000 and
 * started, and the link is raised to 230400. Upload then checks encryption and reads the chip
 * back, while connect erases, resets, blank-checks, writes, verifies and encrypts. Each step is
 * tested against 0, and any nonzero result ends the thread at once without ConnectFinish, leaving
 * ProgressBarvalue where it stopped.
 */
using System;
using System.Threading;

#pragma warning disable

namespace GARLATIX
{
	class ClassHC32L15xxA
	{
	    //将MCU的名字定义为固定的，以方便导入工程。
	    public static string MCUName = "HC32L15xxA";
	    public static string[] FrequecyList = {"Internal CR", "4MHz", "6MHz", "8MHz", "10MHz", "12MHz", "16MHz", "18MHz", "20MHz", "24MHz", "32MHz" };  //速度列表，主要用于更新速度，建议从高到低。
		public static string StartAddress = "00000000";             //起始地址，用于解析hdsc_info.
	    public static string PageSize = "512";//页大小		            //用于解析hdsc_info.
	    /// <summary>
	    /// PageSize times PageCount gives the flash size: 512 × 256 = 131072 bytes, the 128K in
	    /// FlashSize, so these three values are kept consistent.
	    /// </summary>
	    public static string PageCount = "256";//页数			            //用于解析hdsc_info.
	    public static string FlashSize = "128K";						//用于解析hdsc_info.
		public static int BootloaderBaudrate = 9600;                        //固件升级速度
	    public static string RamCodeBinFile = "m_flash.hc001";              //Ramcode
	    /// <summary>
	    /// 0x200 is 512 bytes, one full page at this PageSize.
	    /// </summary>
	    public static uint WritePacketSize = 0x200;
	    public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
	           "MCU.VCC           <--->    串口模块.VCC\r\n" +
	            "MCU.GND           <--->    串口模块.GND\r\n" +
	            "MCU.TXD(P12)      <--->    串口模块.RXD\r\n" +
	            "MCU.RXD(P11)      <--->    串口模块.TXD\r\n" +
	            "MCU.MODE          <--->    MCU.VCC\r\n";
	
	    //事件设置。
	    public ClassHC32L15xxA()
	    {
	        // Every instance adds its handlers to the same MainForm1 events, so each registered
	        // programmer receives every event and the name test in the handler decides which one
	        // acts; two instances of this class would start two threads per event.
	        MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(this.OnUpload);
	        MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(this.OnConnect);
	    }
	
	    //上传事件
	    public void OnUpload(object source, MCUEventArgs MCUArgs)
	    {
	        // The == comparison is exact and case-sensitive, so the target's name must equal
	        // "HC32L15xxA" character for character.
	        if (MCUArgs.TargetMCU.MCUName == MCUName)
	        {
	            // Running the sequence on its own thread lets the event return at once; the thread
	            // then changes MainForm1 state such as ProgressBarvalue directly.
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
			    // The handshake runs at the rate held in MainForm1.Frequency; the faster rate is
			    // requested only after ExecuteCMD has started the RAM code.
			    MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
	        if (MainForm.MainForm1.ConnectCMD() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        // Download command, data transfer and ExecuteCMD run in this order, each only if the
	        // previous one returned 0.
	        if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.ExecuteCMD() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
			    if (MainForm.MainForm1.SetBaudRate(230400)!= 0) return;
	        // After four successful steps the bar reads 4 and is then set straight to 10.
	        MainForm.MainForm1.ProgressBarvalue = 10;
	        if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
	        if (MainForm.MainForm1.UploadReadProcess() != 0) return;
	        MainForm.MainForm1.ConnectFinish();
	    }
	
	    //连接线程。
	    private void ConnectThread()
	    {
	
	       // Encrypted is cleared before any step so a value left by an earlier run does not carry
	       // into this one.
	       MainForm.MainForm1.Encrypted = false;
	       DateTime Start = System.DateTime.Now;
	       MainForm.MainForm1.ProgressBarvalue = 0;
			   MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.Frequency;
	       if (MainForm.MainForm1.ConnectCMD() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.ExecuteCMD() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
			   if (MainForm.MainForm1.SetBaudRate(230400)!= 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 10;
	       if (MainForm.MainForm1.CheckEncrypt() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       // Erase comes first, MCUResetM001 follows it, and the blank check runs only after both
	       // have returned 0, before anything is written.
	       if (MainForm.MainForm1.EraseProcess() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.MCUResetM001() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 20;
	       if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 23;
	       // AutoNumWrite runs just before the main write and AutoNumVerify just before the main
	       // verify, marked 23 → 25 and 70 → 75.
	       if (MainForm.MainForm1.AutoNumWrite() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 25;
	       if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 70;
	       if (MainForm.MainForm1.AutoNumVerify() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 75;
	       if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 90;
	       // Encryption is the last chip step, after the written data has passed VerifyProcess.
	       if (MainForm.MainForm1.EncryptProcess() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 100;
	       // F6 with the invariant culture always writes '.' as separator, so IndexOf finds it;
	       // keeping DotIndex + 3 characters truncates to two decimals, e.g. 3.456789 s becomes
	       // "3.456789" and is logged as "3.45".
	       String ElapsedSeconds = ((System.DateTime.Now - Start).TotalMilliseconds / 1000d).ToString("F6", System.Globalization.CultureInfo.InvariantCulture); //计算用时时间
	       int DotIndex = ElapsedSeconds.IndexOf(".");
	       MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, DotIndex + 3) + "秒。");
	       MainForm.MainForm1.ConnectFinish();
	    }
	}
}
