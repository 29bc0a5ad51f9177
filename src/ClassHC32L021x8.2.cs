/*
 * Drives the serial-port programming jobs for the chip named by MCUName. The constructor
 * subscribes to the main form's OnUpload and OnConnect events, and each handler starts a worker
 * thread when the event names this chip. UploadThread reads the flash back; ConnectThread erases,
 * blank-checks, writes, verifies and encrypts. Both call MainForm.MainForm1 helpers in a fixed
 * order and stop at the first result other than MainForm.SUCCESS. Progress, baud rate and the
 * Encrypted flag all live on that shared form instance.
 */
using System;
using System.Threading;

namespace GARLATIX
{
    class ClassHC32L021x8
    {
        /// <summary>
        /// The handlers compare this exact string with the event's TargetMCU.MCUName, so it must
        /// match the name the form sends character for character.
        /// </summary>
        public static string MCUName = "HC32L021x8xx";
        public static string[] FrequecyList = new string[] { "1500000", "1000000", "128000", "115200", "76800", "38400" };
        public static string StartAddress = "00000000";
        /// <summary>
        /// 512-byte pages × 128 pages = 65536 bytes, which agrees with the 64K in FlashSize.
        /// </summary>
        public static string PageSize = "512";
        public static string PageCount = "128";
        public static string FlashSize = "64K";
        public static int BootloaderBaudrate = 100000;
        public static string RamCodeBinFile = "m_flash.hc008";
        public static uint WritePacketSize = 240;
        /// <summary>
        /// Wiring prompt: MCU TXD on PD01 goes to the module's RXD, MCU RXD on PC07 goes to the
        /// module's TXD, and the reset pin RSTB goes to the module's RTS/DTR line.
        /// </summary>
        public static string IspConnection = "请确认目标芯片与串口模块的连接：\r\n" +
                                       "MCU.VCC           <--->    串口模块.VCC\r\n" +
                                       "MCU.GND           <--->    串口模块.GND\r\n" +
                                       "MCU.TXD(PD01)     <--->    串口模块.RXD\r\n" +
                                       "MCU.RXD(PC07)     <--->    串口模块.TXD\r\n" +
                                       "MCU.RSTB          <--->    串口模块.RTS/DTR\r\n";

        /// <summary>
        /// Subscribes to the single MainForm.MainForm1 instance, so that instance must exist before
        /// this runs; nothing here removes the handlers.
        /// </summary>
        public ClassHC32L021x8()
        {
            MainForm.MainForm1.OnUpload += new System.EventHandler<MCUEventArgs>(OnUpload);
            MainForm.MainForm1.OnConnect += new System.EventHandler<MCUEventArgs>(OnConnect);
        }

        /// <summary>
        /// 激活读取Flash流程
        /// </summary>
        /// <param name="source"></param>
        /// <param name="MCUArgs"></param>
        public void OnUpload(Object source, MCUEventArgs MCUArgs)
        {
            // Every subscribed chip class receives the same event, and only a class whose MCUName
            // matches starts a job.
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                // The handler returns right after Start; nothing here waits for the thread or
                // tracks it.
                Thread thread = new Thread(new ThreadStart(UploadThread));
                thread.Start();
            }
        }

        /// <summary>
        /// 激活烧录校验流程
        /// </summary>
        /// <param name="source"></param>
        /// <param name="MCUArgs"></param>
        public void OnConnect(Object source, MCUEventArgs MCUArgs)
        {
            if (MCUArgs.TargetMCU.MCUName == MCUName)
            {
                Thread thread = new Thread(new ThreadStart(ConnectThread));
                thread.Start();
            }
        }

        /// <summary>
        /// 读取Flash线程
        /// </summary>
        private void UploadThread()
        {
            // Clears the shared flag and progress value so that a previous run's state does not
            // leak into this one.
            MainForm.MainForm1.Encrypted = false;
            MainForm.MainForm1.ProgressBarvalue = 0;

            // A failed step returns without calling ConnectFinish, so all later steps are skipped.
            if (MainForm.MainForm1.ConnectL021CMD() != MainForm.SUCCESS)
                return;

            if (MainForm.MainForm1.SYQueue() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            if (MainForm.MainForm1.SYPPS(6000000) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            // The host port is switched to the user's BaudRate only after SYPPS(6000000) succeeds;
            // doing it earlier would change the host side before that exchange completes.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            //写RAM基地址
            byte[] Address = new byte[4] { 0x00, 0x00, 0x00, 0x00 };

            // Four zero bytes are sent as the base address before the read-back.
            if (MainForm.MainForm1.SYSetBaseAddr(Address) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            //执行下载命令
            if (MainForm.MainForm1.UploadReadProcess() != MainForm.SUCCESS)
                return;

            // Reached only when every step above succeeded.
            MainForm.MainForm1.ConnectFinish();
        }

        /// <summary>
        /// 烧录校验程线程
        /// </summary>
        private void ConnectThread()
        {
            MainForm.MainForm1.Encrypted = false;
            // Time is taken before the first command, so the logged duration covers the whole
            // sequence.
            DateTime Time_Start = System.DateTime.Now;
            MainForm.MainForm1.ProgressBarvalue = 0;

            //显示版本号
            if (MainForm.MainForm1.ConnectL021CMD() != MainForm.SUCCESS)
                return;

            if (MainForm.MainForm1.SYQueue() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            if (MainForm.MainForm1.SYPPS(6000000) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;

            // Read-out protection is checked before any erase. Progress then goes to 10, to 11
            // after the base address, and then to fixed marks for each later stage.
            if (MainForm.MainForm1.SYReadOutProtection() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 10;

            //写RAM基地址
            byte[] Address = new byte[4] { 0x00, 0x00, 0x00, 0x00 };

            if (MainForm.MainForm1.SYSetBaseAddr(Address) != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue++;

            if (MainForm.MainForm1.SYEraseProcess() != MainForm.SUCCESS)//执行擦除操作，内部包含解密
                return;
            MainForm.MainForm1.ProgressBarvalue = 20;

            if (MainForm.MainForm1.SYBlankCheckProcess() != MainForm.SUCCESS)//执行空检测
                return;
            MainForm.MainForm1.ProgressBarvalue = 23;

            // WriteRamL021 and AutoNumWriteL021 both have to succeed before writing starts. The
            // same "L021" tag is then passed to both WriteProcess and VerifyProcess.
            if (MainForm.MainForm1.WriteRamL021() != MainForm.SUCCESS)
                return;

            if (MainForm.MainForm1.AutoNumWriteL021() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 25;

            if (MainForm.MainForm1.WriteProcess("L021") != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 70;

            if (MainForm.MainForm1.AutoNumVerifyL021() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 75;

            if (MainForm.MainForm1.VerifyProcess("L021") != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 90;

            // Encryption runs only after verify succeeds; if it fails, the timing log and
            // ConnectFinish are skipped.
            if (MainForm.MainForm1.EncryptProcessL021() != MainForm.SUCCESS)
                return;
            MainForm.MainForm1.ProgressBarvalue = 100;

            //计算时间
            TimeSpan Elapsed = DateTime.Now - Time_Start;
            // Example: 12.3456789 s formats as "12.345679"; the point is at index 2, and
            // Substring(0, 5) keeps "12.34". The time is therefore cut, not rounded, to two
            // decimals, and the invariant culture guarantees the "." that IndexOf looks for.
            double Time = Elapsed.TotalMilliseconds / 1000.0;
            string Time_Str = Time.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
            int index = Time_Str.IndexOf(".");
            MainForm.MainForm1.LogInfo("连接时间" + Time_Str.Substring(0, index + 3) + "秒。");

            MainForm.MainForm1.ConnectFinish();
        }
    }
}
