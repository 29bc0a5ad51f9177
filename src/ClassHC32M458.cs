/*
 * Drives the connect and upload flows for the chip named in MCUName, each started on a new thread
 * when MainForm1 raises OnConnect or OnUpload with a matching target. Both flows begin with
 * ConnectM056CMD, load RAM code to 0x20000000, start it, pause with Delay(10) and switch the link
 * to MainForm1.BaudRate. Upload then checks encryption and reads the chip back; connect erases,
 * blank-checks, writes, verifies and encrypts with the "M056" variant. A nonzero result from any
 * step ends the thread without ConnectFinish.
 */
using System;
using System.Threading;

#pragma warning disable

namespace GARLATIX
{
	class ClassHC32M458
	{
	    //将MCU的名字定义为固定的，以方便导入工程。
	    public static string MCUName = "HC32M458/HC32F436";
	    public static string[] FrequecyList = { "1000000", "500000", "256000", "128000" , "115200" };  //速度列表，主要用于更新速度，建议从高到低。
		public static string StartAddress = "00000000";              //起始地址，用于解析hdsc_info.
	    public static string PageSize     = "1024";					//用于解析hdsc_info.
	    public static string PageCount    = "512";//页数					//用于解析hdsc_info.
	    /// <summary>
	    /// 1024-byte pages × 512 pages = 524288 bytes, the 512K in FlashSize.
	    /// </summary>
	    public static string FlashSize    = "512K";						//用于解析hdsc_info.
		public static int BootloaderBaudrate = 1000000;                          //固件升级速度
	    public static string RamCodeBinFile = "m_flash.hc056";                    //Ramcode
	    /// <summary>
	    /// At 0x200 (512) bytes, one write packet covers half of a 1024-byte page.
	    /// </summary>
	    public static uint WritePacketSize = 0x200;
	
	    /// <summary>
	    /// Besides the UART pair, this wiring ties MCU.RESET to the adapter's RTS/DTR line and MODE
	    /// to the chip's own VCC.
	    /// </summary>
	    public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
	        "MCU.VCC           <--->    串口模块.VCC\r\n" +
	        "MCU.GND           <--->    串口模块.GND\r\n" +
	        "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n" +
	        "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n" +
	        "MCU.RESET         <--->    串口模块.RTS/DTR\r\n" +
	        "MCU.MODE          <--->    MCU.VCC\r\n";
	
	    //事件设置。
	    public ClassHC32M458()
	    {
	        // The handlers are added to the shared MainForm1 events and this class never removes
	        // them, so an instance keeps receiving events as long as MainForm1 holds the
	        // delegates.
	        MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(this.OnUpload);
	        MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(this.OnConnect);
	    }
	
	    //上传事件
	    public void OnUpload(object source, MCUEventArgs MCUArgs)
	    {
	        // The name must match "HC32M458/HC32F436" exactly, slash included.
	        if(MCUArgs.TargetMCU.MCUName == MCUName)
	        {
	            Thread UpThread = new Thread(UploadThread);
	            UpThread.Start();
	        }
	    }
	
	    //连接事件。
	    public void OnConnect(object source, MCUEventArgs MCUArgs)
	    {
	        if(MCUArgs.TargetMCU.MCUName == MCUName)
	        {
	            Thread ConnThread = new Thread(ConnectThread);
	            ConnThread.Start();
	        }
	    }
	
	    //上传线程。
	    private void UploadThread()
	    {
	        MainForm.MainForm1.ProgressBarvalue = 0;
	        // The port rate is not set before ConnectM056CMD in this class; the rate changes only
	        // through SetBaudRate after the RAM code runs.
	        if (MainForm.MainForm1.ConnectM056CMD() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++;
	        if (MainForm.MainForm1.ExecuteCMD() != 0) return;
	        MainForm.MainForm1.ProgressBarvalue++; 
			    // Delay(10) separates ExecuteCMD from the baud request, so the request is not sent
			    // the instant the start command returns; both flows keep this pause.
			    MainForm.MainForm1.Delay(10);
	        if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
	        MainForm.MainForm1.ProgressBarvalue = 10;
	        if (MainForm.MainForm1.UploadCheckEncrypt() != 0) return;
	        if (MainForm.MainForm1.UploadReadProcess() != 0) return;
	        MainForm.MainForm1.ConnectFinish();
	    }
	
	    //连接线程。
	    private void ConnectThread()
	    {
	
	       // Encrypted is reset here but not in UploadThread.
	       MainForm.MainForm1.Encrypted = false;
	       DateTime Start = System.DateTime.Now;
	       MainForm.MainForm1.ProgressBarvalue = 0;
	       if (MainForm.MainForm1.ConnectM056CMD() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.DowanloadRamCodeCMD(0x20000000) != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.DowanLoadRamCodeDate(MainForm.MainForm1.Crystal) != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.ExecuteCMD() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
			   MainForm.MainForm1.Delay(10);
	       if (MainForm.MainForm1.SetBaudRate(MainForm.MainForm1.BaudRate) != 0) return;
	       // Progress goes 4 → 10 → 11 after the handshake; no encryption check sits here, so the
	       // erase follows the baud change directly.
	       MainForm.MainForm1.ProgressBarvalue = 10;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.EraseProcess() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue++;
	       if (MainForm.MainForm1.BlankCheckProcess() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 22;
	       // Only AutoNumWrite is called in this flow; there is no AutoNumVerify step, so the 70
	       // and 75 marks are set back to back.
	       if (MainForm.MainForm1.AutoNumWrite() != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 25;
	       if (MainForm.MainForm1.WriteProcess("Normal") != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 70;
	       MainForm.MainForm1.ProgressBarvalue = 75;
	       if (MainForm.MainForm1.VerifyProcess("Normal") != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 90;
	       // The "M056" tag matches ConnectM056CMD and the hc056 suffix of RamCodeBinFile, while
	       // write and verify use "Normal".
	       if (MainForm.MainForm1.EncryptProcess("M056") != 0) return;
	       MainForm.MainForm1.ProgressBarvalue = 100;
	       // Same two-decimal truncation as the other programmer classes: 7.891234 s is logged as
	       // 7.89.
	       String ElapsedSeconds = ((System.DateTime.Now - Start).TotalMilliseconds / 1000d).ToString("F6", System.Globalization.CultureInfo.InvariantCulture); //计算用时时间
	       int DotIndex = ElapsedSeconds.IndexOf(".");
	       MainForm.MainForm1.LogInfo("连接时间" + ElapsedSeconds.Substring(0, DotIndex + 3) + "秒。");
	       MainForm.MainForm1.ConnectFinish();
	    }
	}
}
