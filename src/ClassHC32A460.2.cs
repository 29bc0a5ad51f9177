/*
 * Holds the HC32A460 profile as static values and runs two serial jobs for it on worker threads.
 * Creating an instance subscribes its handlers to MainForm1's static OnUpload and OnConnect
 * events. Each handler acts only when the event's target name equals MCUName, and then starts a
 * new thread. Both jobs share one opening chain on MainForm1's shared state: connect command, RAM
 * code download and run, then the baud-rate change. After that, upload reads the flash back, while
 * connect goes on to erase, check, write, verify and encrypt. Any step that does not return
 * Error.E_SUCCESS ends the job at once and skips ConnectFinish.
 */
using MainForm;
using System;
using System.Text;
using System.Threading;




namespace GARLATIX
{
    class ClassHC32A460
    {
        static public String MCUName = "HC32A460";
        static public String[] FrequecyList ={ "1000000", "500000", "256000", "128000" , "115200"};
        static public String StartAddress = "00000000";
        /// <summary>
        /// Geometry is kept as text: 8192 bytes per page × 64 pages = 524288 bytes, the 512K given
        /// in FlashSize.
        /// </summary>
        static public String PageSize = "8192";
        static public String PageCount = "64";
        static public String FlashSize = "512K";
        static public int BootloaderBaudrate = 115200;
        static public String RamCodeBinFile = "m_flash.hc010";
        static public uint WritePacketSize = 512;
        /// <summary>
        /// Wiring checklist shown to the user, one pin pair per CRLF-ended line; for this part,
        /// reset goes to the adapter's RTS/DTR and MODE is tied to GND.
        /// </summary>
        static public String IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                             "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                             "MCU.GND           <--->    串口模块.GND\r\n" +
                                             "MCU.TXD(PA13)     <--->    串口模块.RXD\r\n" +
                                             "MCU.RXD(PA14)     <--->    串口模块.TXD\r\n"+
                                             "MCU.RESET         <--->    串口模块.RTS/DTR\r\n"+
                                             "MCU.MODE          <--->    MCU.GND\r\n";

        //构造函数-初始化函数
        public ClassHC32A460()
        {
            // These are static events, so every instance created adds another pair of handlers;
            // two instances would each start a thread for the same event.
            MainForm.MainForm1.OnUpload += OnUpload;
            MainForm.MainForm1.OnConnect += OnConnect;
        }

       
        /// <summary>
        /// Names are compared with ordinary case-sensitive string equality. On a match it starts a
        /// new foreground thread and returns without waiting, so the raiser of the event is not
        /// held up by the serial exchange; other targets are ignored.
        /// </summary>
        public  void OnUpload(Object source, MCUEventArgs MCUArgs)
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
        /// The bar reaches 4 after the four opening steps and then jumps to 10. It stays there
        /// through the encryption check and the flash read, since neither step moves it.
        /// </summary>
        private void UploadThread()
        {
            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL010CMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;            

            //下载RAM代码
            if (MainForm1.DowanloadRamCodeCMD(0x1fff8000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //执行RAM代码
            if (MainForm1.ExecuteCMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //设置通信波特率
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 10;

            //是否为加密状态
            if (MainForm1.UploadCheckEncrypt() != Error.E_SUCCESS) return;

            //上传MCU Flash数据
            if (MainForm1.UploadReadProcess() != Error.E_SUCCESS) return;

            // Reached only when every step succeeded; on failure the bar keeps the last value set
            // and the job just ends.
            MainForm1.ConnectFinish();
        }

        /// <summary>
        /// Encrypted is cleared first, so it reads false even if an early step fails. The start
        /// time is taken before any serial traffic, so the logged time covers the whole run.
        /// </summary>
        private void ConnectThread()
        {
            MainForm1.Encrypted = false;
            DateTime beforDT = System.DateTime.Now;

            MainForm1.ProgressBarvalue = 0;

            if (MainForm1.ConnectL010CMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //下载RAM代码
            if (MainForm1.DowanloadRamCodeCMD(0x1fff8000) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            if (MainForm1.DowanLoadRamCodeDate(MainForm1.Crystal) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //执行RAM代码
            if (MainForm1.ExecuteCMD() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue++;

            //设置通信波特率
            if (MainForm1.SetBaudRate(MainForm1.BaudRate) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 10;


            // Bar trace on success: 10 after the baud change, 11 here, 12 after erase, then 22,
            // 23, 24, 25, 70, 75, 90 and 100 as the later steps pass.
            MainForm1.ProgressBarvalue++;

            //擦除Flash
             if(MainForm1.EraseProcess()!=Error.E_SUCCESS) return;            
            MainForm1.ProgressBarvalue++;

            //空检查
            if (MainForm1.BlankCheckProcess() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 22;

            //写异常标志
            byte[] disorderData = new byte[8]
                { (byte)'c', (byte)'x', (byte)'w', (byte)'@',
                    (byte)( MainForm1.DisorderEx &0xff), (byte)( MainForm1.DisorderEx>>8),0xff,0xff
                };
            // The eight bytes are the ASCII characters c, x, w, @, then DisorderEx low byte then
            // high byte (0x1234 gives 0x34, 0x12), then two 0xFF bytes. The address argument is
            // BitConverter.GetBytes of the int 0x418: four bytes in the machine's byte order.
            if (MainForm1.WriteDisorderProcess(BitConverter.GetBytes(0x418), disorderData) != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 23;

            //清校验和
            if (MainForm1.ClearCheckSumProcess() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 24;

            //自增号烧录
            if (MainForm1.AutoNumWrite() != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 25;

            //写数据
            if (MainForm1.WriteProcess("M010") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 70;

            // No step runs between 70 and 75, so the bar moves straight on to 75 before
            // verification.
            MainForm1.ProgressBarvalue = 75;

            //读校验
            if (MainForm1.VerifyProcess("M010") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 90;

            // Write, verify and encrypt all take the same mode string, M010.
            if (MainForm1.EncryptProcess("M010") != Error.E_SUCCESS) return;
            MainForm1.ProgressBarvalue = 100;

            DateTime afterDT = System.DateTime.Now;

            // Example: 12.3456 s gives "12.3456", with '.' at index 2; 2 + 3 = 5 < 7, so
            // Substring(0, 5) gives "12.34", truncated rather than rounded. With no '.' (index
            // -1), or with two or fewer decimals, the text is kept as is.
            String tempStr = ((afterDT - beforDT).TotalMilliseconds / 1000).ToString();
            int index = tempStr.IndexOf(".");
            if (index >= 0 && index + 3 < tempStr.Length) tempStr = tempStr.Substring(0, index + 3);
            MainForm1.LogInfo("连接时间" + tempStr + "秒。");
            // The time is logged and ConnectFinish is called only after every step has succeeded.
            MainForm1.ConnectFinish();
        }
    }
}
