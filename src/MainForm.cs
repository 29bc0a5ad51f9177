/*
 * Runs a serial-port flash programmer window. It builds the chip list from static fields of the
 * chip classes and loads a target image into targetData and targetSegs. Each job begins with
 * StartJob, which opens the port at the chip's bootloader rate and sets Busy, then either raises
 * OnConnect, OnUpload or OnCheckSum or opens a PCROP or OTP dialog. All serial traffic goes
 * through Command, which sends one frame, checks the reply and keeps its data in replyData. A
 * failing step goes through Fail, which logs in red and closes the port, so callers only pass the
 * 1 upward; a finished job calls ConnectFinish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TargetFile_SegProcess;

namespace GARLATIX
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Set by the constructor to the instance being built, giving static access to the window.
        /// </summary>
        public static MainForm MainForm1;

        /// <summary>
        /// 步骤返回值：0为成功
        /// </summary>
        public static class Error
        {
            /// <summary>
            /// Step methods return 0 for success and 1 for failure, and Fail is where the 1 usually
            /// comes from.
            /// </summary>
            public const int NOERROR = 0;
            public const int E_SUCCESS = 0;
        }
        public const int SUCCESS = 0;

        /// <summary>
        /// Picks the log text colour in LogInfo; failure messages are logged in Red.
        /// </summary>
        public enum InfoColor
        {
            Black,
            Red
        }

        /// <summary>
        /// Raised by button_Program_Click only after StartJob succeeded, so the port is already
        /// open and Busy is set while the handlers run.
        /// </summary>
        public event EventHandler<MCUEventArgs> OnConnect;
        /// <summary>
        /// Raised by Upload after uploadFile has been stored, so UploadReadProcess knows where to
        /// write.
        /// </summary>
        public event EventHandler<MCUEventArgs> OnUpload;
        /// <summary>
        /// Raised by PreCheckSum, and only after StartJob opened the port.
        /// </summary>
        public event EventHandler<MCUEventArgs> OnCheckSum;

        /// <summary>
        /// 每个MCUName只构造一个芯片类，顺序即芯片列表的顺序
        /// </summary>
        static readonly Type[] ChipClasses = {
            typeof(ClassHC32A136), typeof(ClassHC32A448), typeof(ClassHC32A460), typeof(Hc32A472xExxTarget),
            typeof(ClassHC32A4A0), typeof(ClassHC32A4A8), typeof(ClassHC32D391), typeof(ClassHC32L022),
            typeof(ClassHC32F052), typeof(ClassHC32F115), typeof(ClassHC32F120), typeof(ClassHC32F14xx8),
            typeof(ClassHC32F14xxA), typeof(ClassHC32F155), typeof(Hc32F160xAProfile), typeof(Hc32F160xCProfile),
            typeof(ClassHC32F175), typeof(Hc32F334x8Profile), typeof(Hc32F334xAProfile), typeof(Hc32F336x8xxProfile),
            typeof(Hc32F336xAxxProfile), typeof(ClassHC32F420), typeof(ClassHC32F431), typeof(ClassHC32F448),
            typeof(Hc32F448xAxxProfile), typeof(Hc32F448xCxxProfile), typeof(Hc32F460xCxxProgrammer), typeof(Hc32F460xExxProgrammer),
            typeof(ClassHC32F467), typeof(Hc32F472xCxxProgrammer), typeof(Hc32F472xExxProgrammer), typeof(ClassHC32F4A0),
            typeof(Hc32F4A0xGxxProgrammer), typeof(Hc32F4A0xIxxProgrammer), typeof(ClassHC32F4A8), typeof(Hc32Iv01J8taProfile),
            typeof(ClassHC32L021), typeof(ClassHC32L021x8), typeof(ClassHC32L031), typeof(L110x4IspProgrammer),
            typeof(L110x6IspProgrammer), typeof(ClassHC32L12x), typeof(ClassHC32L13xx8), typeof(ClassHC32L15xx8),
            typeof(ClassHC32L15xxA), typeof(L18xxAxxIspConfig), typeof(L18xxCxxIspConfig), typeof(ClassHC32M112),
            typeof(ClassHC32M120), typeof(ClassHC32M413), typeof(Hc32M423xAxxProgrammer), typeof(ClassHC32M458),
            typeof(Hc32xx7xxAxxProgrammer), typeof(Hc32x19xxCxxProgrammer), typeof(ClassHCWB392) };

        /// <summary>
        /// SetButtons matches the selected MCUName against these lists by exact string, so a name
        /// containing a slash must equal the whole entry.
        /// </summary>
        static readonly string[] CheckSumChips = { "HC32F175", "HC32L021", "HC32L031", "HC32L12xxAxx", "HC32L18xxAxx/HC32L16xxAxx", "HC32L18xxCxx/HC32L16xxCxx" };
        static readonly string[] PcropChips = { "HC32L031", "HC32F175", "HC32M458/HC32F436", "HC32M413", "HC32F431" };
        static readonly string[] OtpChips = { "HC32L021x8xx", "HC32F002x4xx", "HC32F420", "HC32F052/HC32A052" };
        /// <summary>
        /// Also used by StartJob: rxtxS is true only for a chip in this list with the LS checkbox
        /// ticked.
        /// </summary>
        static readonly string[] LsChips = { "HC32L031", "HC32L12xxAxx" };

        // OTP区与F175的DataFlash区
        const uint OtpStartAddress = 0x00100C00;
        /// <summary>
        /// Passed with OtpStartAddress to the OTP dialog as the start and size of the region it
        /// edits.
        /// </summary>
        const uint OtpLength = 32;
        /// <summary>
        /// DataFlashAddress and DataFlashSize are read only by CheckSumDF, which sums that fixed
        /// region.
        /// </summary>
        const uint DataFlashAddress = 0x00100000;
        const uint DataFlashSize = 0x800;

        // 协议：帧头、命令字、应答
        const byte CONNECT = 0x01, SYNC = 0x02, RATE = 0x03, BASE = 0x04, READ = 0x05, WRITE = 0x06, ERASE = 0x07,
            BLANK = 0x08, SUM = 0x09, GETOPT = 0x0A, SETOPT = 0x0B, EXEC = 0x0C, RESET = 0x0D, LOCK = 0x0E;
        /// <summary>
        /// Indexed by the reply status byte in Command. Status n picks entry n, so codes 1 to 5
        /// have a text and any larger code is logged as the bare number.
        /// </summary>
        static readonly string[] Refusals = { "", "帧校验错误", "未知命令", "芯片已加密", "非空", "RAM中无代码" };

        /// <summary>
        /// Filled in ChipClasses order, so an index into this list equals the item index in
        /// comboBox_MCU.
        /// </summary>
        public List<MCU> MCUList = new List<MCU>();
        public MCU SelectedMCU;
        /// <summary>
        /// Parsed from the rate list only for non-crystal entries; for crystal entries StartJob
        /// leaves the previous value.
        /// </summary>
        public int BaudRate;
        public int Frequency;
        /// <summary>
        /// Crystal frequency in Hz: 0 for "Internal CR", 8000000 for "8MHz", otherwise parsed from
        /// textBox_Crystal.
        /// </summary>
        public uint Crystal;
        /// <summary>
        /// Parsed from textBox_Disorder as hex, so "1F" gives 31.
        /// </summary>
        public int DisorderEx;
        public bool rxtxS;
        /// <summary>
        /// Result of the latest CheckEncrypt; Decrypt erases only when it is true.
        /// </summary>
        public bool Encrypted;
        public string[] checkSumPages;
        /// <summary>
        /// pcropBS and pcropES hold the protected range; the pair 0x3FF and 0 is the form
        /// ReadPcropM051 uses for a disabled range.
        /// </summary>
        public ushort pcropBS;
        public ushort pcropES;
        public bool pcropEn;
        /// <summary>
        /// flashOtp and flashPcrop are filled only on the ConnectL031CMD path of
        /// button_PCROP_Click, before its dialog opens.
        /// </summary>
        public int flashOtp;
        public int flashPcrop;
        /// <summary>
        /// 作业进行中（从打开串口到ConnectFinish或出错）
        /// </summary>
        public bool Busy;

        /// <summary>
        /// Null whenever no file has parsed successfully; WriteProcess fails instead of writing
        /// when it is null.
        /// </summary>
        byte[] targetData;
        /// <summary>
        /// Per segment, flashAddr[i] is the target address, Offset[i] the start inside targetData
        /// and Len[i] the byte count.
        /// </summary>
        SegsInfo targetSegs = new SegsInfo();
        string uploadFile;
        /// <summary>
        /// Backing value of ProgressBarvalue, always clamped to 0..100 by its setter.
        /// </summary>
        int progress;
        /// <summary>
        /// While true, Command sets bit 7 of every command byte; only LS sets and clears it.
        /// </summary>
        bool lsSet;
        /// <summary>
        /// Set by AutoNumWrite. AutoNumVerify checks only when it is set, and ConnectFinish
        /// increments the number only when it is set.
        /// </summary>
        bool autoNumWritten;
        /// <summary>
        /// Address of the last RAM-code download; ExecuteCMD and RamJump run code relative to it.
        /// </summary>
        uint ramCodeAddr;
        /// <summary>
        /// Data part of the last good reply, with the checksum byte removed; it is overwritten by
        /// every successful Command.
        /// </summary>
        byte[] replyData;

        /// <summary>
        /// Builds one MCU entry per chip class and chooses a default port. Selecting chip 0 then
        /// sets SelectedMCU, and a file given as the first argument is opened last.
        /// </summary>
        public MainForm(string[] args)
        {
            MainForm1 = this;
            InitializeComponent();
            button_Open.Image = TELVITO.Properties.Resources.Folder;
            foreach (Type chip in ChipClasses)
            {
                // An instance is created, with non-public constructors allowed, so any setup that
                // constructor does has run before Field reads the static fields.
                Activator.CreateInstance(chip, true);
                MCUList.Add(new MCU
                {
                    MCUName = (string)Field(chip, "MCUName"),
                    FrequenceList = (string[])Field(chip, "FrequecyList"),
                    StartAddress = (string)Field(chip, "StartAddress"),
                    PageSize = (string)Field(chip, "PageSize"),
                    PageCount = (string)Field(chip, "PageCount"),
                    FlashSize = (string)Field(chip, "FlashSize"),
                    BootloaderBaudrate = (int)Field(chip, "BootloaderBaudrate"),
                    RamCodeBinFile = (string)Field(chip, "RamCodeBinFile"),
                    WritePacketSize = (uint)Field(chip, "WritePacketSize"),
                    IspConnection = (string)Field(chip, "IspConnection")
                });
                comboBox_MCU.Items.Add(MCUList[MCUList.Count - 1].MCUName);
            }
            foreach (string port in SerialPort.GetPortNames())
            {
                comboBox_Port.Items.Add(port);
                // The first port whose name contains "USB" or "ACM" is chosen; with COM1 and
                // ttyACM0 present, ttyACM0 is selected.
                if (comboBox_Port.SelectedIndex < 0 && (port.Contains("USB") || port.Contains("ACM")))
                {
                    comboBox_Port.SelectedIndex = comboBox_Port.Items.Count - 1;
                }
            }
            // If no port matched, the first listed port is used; with no ports at all nothing is
            // selected.
            if (comboBox_Port.SelectedIndex < 0 && comboBox_Port.Items.Count > 0)
            {
                comboBox_Port.SelectedIndex = 0;
            }
            // Setting the index raises comboBox_MCU_SelectedIndexChanged, which sets SelectedMCU
            // and the buttons. The file box is still empty at this point, so the file is not
            // parsed twice.
            comboBox_MCU.SelectedIndex = 0;
            if (args.Length > 0)
            {
                OpenTargetFile(args[0]);
            }
        }

        /// <summary>
        /// Reads a static field, public or private, from a chip class. An unknown name makes
        /// GetField return null, so GetValue throws; a field of the wrong type makes the caller's
        /// cast throw.
        /// </summary>
        static object Field(Type chip, string name)
        {
            return chip.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        #region 窗口
        private void comboBox_MCU_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedMCU must be set before SetButtons and StartJob, since both read its name and
            // settings.
            SelectedMCU = MCUList[comboBox_MCU.SelectedIndex];
            comboBox_BaudRate.Items.Clear();
            comboBox_BaudRate.Items.AddRange(SelectedMCU.FrequenceList);
            // The rate list of the new chip replaces the old list, and its first entry becomes the
            // default.
            comboBox_BaudRate.SelectedIndex = 0;
            textBox_Info.Text = "Flash: " + SelectedMCU.FlashSize + ", " + SelectedMCU.PageCount + " x " + SelectedMCU.PageSize +
                " Byte, 起始地址 0x" + SelectedMCU.StartAddress + "\r\n" + SelectedMCU.IspConnection;
            SetButtons(true);
            if (textBox_File.Text != "")
            {
                // 对齐填充随芯片而变，所以换芯片后重新解析
                OpenTargetFile(textBox_File.Text);
            }
        }

        /// <summary>
        /// Enables the job buttons only when enable is true. The checksum, PCROP and OTP buttons
        /// also need the chip to be in their lists, while the LS checkbox depends only on LsChips.
        /// </summary>
        void SetButtons(bool enable)
        {
            string name = SelectedMCU.MCUName;
            button_Program.Enabled = button_Upload.Enabled = enable;
            button_CheckSum.Enabled = enable && Array.IndexOf(CheckSumChips, name) >= 0;
            button_PCROP.Enabled = enable && Array.IndexOf(PcropChips, name) >= 0;
            button_OTP.Enabled = enable && Array.IndexOf(OtpChips, name) >= 0;
            checkBox_LS.Enabled = Array.IndexOf(LsChips, name) >= 0;
        }

        private void button_Open_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Hex/S19/Bin|*.hex;*.s19;*.srec;*.mot;*.bin|*.*|*.*";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                OpenTargetFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Intel HEX按.hex解析，.s19/.srec/.mot按S记录解析，其余文件按二进制从地址0开始
        /// </summary>
        public void OpenTargetFile(string fileName)
        {
            // The path is kept even if parsing fails, so a later chip change parses the same file
            // again.
            textBox_File.Text = fileName;
            // Cleared first so that a failed parse leaves no stale image to program.
            targetData = null;
            TargetFile_Process process = new TargetFile_Process();
            string ext = Path.GetExtension(fileName).ToLower();
            int ret;
            try
            {
                // The extension is lower-cased, so ".S19" also goes to the Motorola decoder; every
                // other extension, .bin included, goes to IntelHexFormatDecode.
                ret = (ext == ".s19" || ext == ".srec" || ext == ".mot") ? process.MotorolaHexFormatDecode(fileName, ref targetData, targetSegs)
                    : process.IntelHexFormatDecode(fileName, ref targetData, targetSegs);
            }
            catch (Exception ex)
            {
                LogInfo("文件格式错误：" + ex.Message, InfoColor.Red);
                // A thrown exception is mapped to ret 1 so that it takes the same exit as a
                // decoder error.
                ret = 1;
            }
            if (ret != 0)
            {
                targetData = null;
                return;
            }
            LogInfo("打开文件：" + fileName);
            for (int i = 0; i < targetSegs.flashAddr.Count; i++)
            {
                // Logs one line per segment, for example "段0：地址0x00000000，长度1024".
                LogInfo("段" + i + "：地址0x" + targetSegs.flashAddr[i].ToString("X8") + "，长度" + targetSegs.Len[i]);
            }
        }

        private void button_Program_Click(object sender, EventArgs e)
        {
            // The && short-circuits, so the event is raised only when StartJob opened the port.
            if (StartJob() && OnConnect != null)
            {
                OnConnect(this, new MCUEventArgs { TargetMCU = SelectedMCU });
            }
        }

        private void button_Upload_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Bin|*.bin";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Upload(dialog.FileName);
            }
        }

        /// <summary>
        /// 读出整个Flash并存入fileName
        /// </summary>
        public void Upload(string fileName)
        {
            uploadFile = fileName;
            if (StartJob() && OnUpload != null)
            {
                OnUpload(this, new MCUEventArgs { TargetMCU = SelectedMCU });
            }
        }

        private void button_CheckSum_Click(object sender, EventArgs e)
        {
            // Disabled while the dialog is open; SetButtons turns it on again at the end of the
            // next job.
            button_CheckSum.Enabled = false;
            new CheckSum().ShowDialog(this);
        }

        /// <summary>
        /// Has the event-handler signature, so it can be attached to an EventHandler event; it
        /// starts a job and raises OnCheckSum.
        /// </summary>
        public void PreCheckSum(object sender, EventArgs e)
        {
            if (StartJob() && OnCheckSum != null)
            {
                OnCheckSum(this, new MCUEventArgs { TargetMCU = SelectedMCU });
            }
        }

        /// <summary>
        /// 先读出芯片当前的OTP/PCROP状态，再打开对应的对话框
        /// </summary>
        private void button_PCROP_Click(object sender, EventArgs e)
        {
            // Opens the port, reads the current protection state over the chip's protocol, shows
            // the dialog, and then closes the job with ConnectFinish.
            if (!StartJob())
            {
                return;
            }
            string name = SelectedMCU.MCUName;
            uint otp = 0, pcrop = 0, en, bs, es;
            if (name == "HC32L031")
            {
                // 与对话框的Set一样，选了LS指令集时用LS读取
                Func<int> read = () => GetOption("OTP", out otp) != 0 || GetOption("PCROP", out pcrop) != 0 ? 1 : 0;
                // Connect, Queue(5) and the reads run in this order, each in LS form when rxtxS is
                // set. Any failure has already ended the job through Fail, so a plain return is
                // enough.
                if (ConnectL031CMD() != 0 || (rxtxS ? QueueS(5) : Queue(5)) != 0 || (rxtxS ? LS(read) : read()) != 0)
                {
                    return;
                }
                flashOtp = (int)otp;
                // 掩码中1的个数为v + 2（v = 1为0xE000）
                int ones = 0;
                // Counts the set bits of the mask. For example 0xF000 has 4 ones, which gives
                // flashPcrop 2, and a mask of 0 gives 0.
                for (; pcrop != 0; pcrop >>= 1)
                {
                    ones += (int)(pcrop & 1);
                }
                flashPcrop = ones == 0 ? 0 : ones - 2;
                new PCROP().ShowDialog(this);
            }
            else
            {
                if (name == "HC32F175")
                {
                    // The ConnectF175CMD branch connects, sends Queue(9) and loads pcropBS and
                    // pcropES through ReadPcropM051.
                    if (ConnectF175CMD() != 0 || Queue(9) != 0 || ReadPcropM051() != 0)
                    {
                        return;
                    }
                }
                else
                {
                    if (name == "HC32M458/HC32F436")
                    {
                        M056PCROPPre();
                    }
                    else
                    {
                        M036PCROPPre();
                    }
                    // PcropPre returns no result, but any failing step inside it calls Fail, which
                    // clears Busy; so !Busy means the preparation failed.
                    if (!Busy || GetOption("PCROP_EN", out en) != 0 || GetOption("PCROP_BS", out bs) != 0 || GetOption("PCROP_ES", out es) != 0)
                    {
                        return;
                    }
                    // Unlike ReadPcropM051, these raw values are stored even when the range is
                    // disabled.
                    pcropEn = en != 0;
                    pcropBS = (ushort)bs;
                    pcropES = (ushort)es;
                }
                new PCROP051().ShowDialog(this);
            }
            // Reached only after the dialog has closed, so the port stays open for the dialog's
            // own commands.
            ConnectFinish();
        }

        private void button_OTP_Click(object sender, EventArgs e)
        {
            if (StartJob())
            {
                // Only the part of the chip name before the first '/' is used in the title, so
                // "A/B" becomes "A OTP".
                new OTPForm(OtpStartAddress, OtpLength, SelectedMCU.MCUName.Split('/')[0] + " OTP").ShowDialog(this);
            }
        }

        public void TextBox_Hex_Keyress(object sender, KeyPressEventArgs e)
        {
            // Lets only backspace and hex digits through; for example 'g' is swallowed and 'F' is
            // accepted.
            e.Handled = !(e.KeyChar == '\b' || Uri.IsHexDigit(e.KeyChar));
        }
        #endregion

        #region 作业状态
        /// <summary>
        /// 以BootloaderBaudrate打开串口，读取窗口上的设置，锁定按钮
        /// </summary>
        bool StartJob()
        {
            // Prevents a second job while the port is in use; Busy is cleared only by EndJob.
            if (Busy)
            {
                return false;
            }
            try
            {
                string rate = comboBox_BaudRate.Text;
                Frequency = SelectedMCU.BootloaderBaudrate;
                // Crystal-type chips list "Internal CR" or "nMHz" entries instead of baud rates,
                // and only in that case is the crystal value taken from the list.
                if (rate == "Internal CR" || rate.EndsWith("MHz"))
                {
                    // 晶振型芯片：列表是晶振选择，通讯以Frequency开始
                    Crystal = rate.EndsWith("MHz") ? uint.Parse(rate.Replace("MHz", "")) * 1000000 : 0;
                }
                else
                {
                    // A rate entry such as "115200" is parsed as decimal, and the crystal text box
                    // must then hold a decimal number as well.
                    BaudRate = int.Parse(rate);
                    Crystal = uint.Parse(textBox_Crystal.Text);
                }
                DisorderEx = Convert.ToInt32(textBox_Disorder.Text, 16);
                // 不用checkBox_LS.Enabled：Mono下对话框打开时主窗口的控件都为未启用
                rxtxS = Array.IndexOf(LsChips, SelectedMCU.MCUName) >= 0 && checkBox_LS.Checked;
                SerialPort_Communiction.PortName = comboBox_Port.Text;
                // The port always opens at the bootloader rate; the chosen BaudRate is only sent
                // to the chip later by the rate commands.
                SerialPort_Communiction.BaudRate = SelectedMCU.BootloaderBaudrate;
                // A reply that is silent for 3000 ms makes Read throw TimeoutException, which
                // Command reports as no answer from the chip.
                SerialPort_Communiction.ReadTimeout = 3000;
                SerialPort_Communiction.Open();
            }
            catch (Exception ex)
            {
                // A parse error or a port that cannot be opened ends here, and Busy stays false.
                LogInfo("无法开始：" + ex.Message, InfoColor.Red);
                return false;
            }
            // The state is reset only after the port opened, so a failed start leaves the previous
            // buttons as they were.
            Busy = true;
            autoNumWritten = false;
            SetButtons(false);
            ProgressBarvalue = 0;
            return true;
        }

        /// <summary>
        /// 关闭串口并解锁按钮，可重复调用
        /// </summary>
        void EndJob()
        {
            // Close errors are ignored so that EndJob can run after any failure, even more than
            // once.
            try
            {
                SerialPort_Communiction.Close();
            }
            catch (Exception)
            {
            }
            Busy = false;
            // Routed through UI because EndJob can run on a worker thread through Fail.
            UI(() => SetButtons(true));
        }

        /// <summary>
        /// Runs the action on the window's thread. From another thread BeginInvoke queues it and
        /// returns at once; on the UI thread it runs directly.
        /// </summary>
        void UI(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        public void ConnectFinish()
        {
            if (autoNumWritten)
            {
                // 成功后自动编号加1
                autoNumWritten = false;
                // The number is hex text, so "0000000F" becomes "00000010"; it is formatted back
                // to 8 hex digits.
                UI(() => textBox_AutoNum.Text = (Convert.ToUInt32(textBox_AutoNum.Text, 16) + 1).ToString("X8"));
            }
            EndJob();
        }

        public void RunErrorDisplay()
        {
            Fail("操作失败！");
        }

        /// <summary>
        /// Every failure path comes here. It logs in red, closes the port, frees the buttons and
        /// returns 1, so a caller must not send again after a nonzero result.
        /// </summary>
        int Fail(string text)
        {
            LogInfo(text, InfoColor.Red);
            EndJob();
            return 1;
        }

        public void LogInfo(string text)
        {
            LogInfo(text, InfoColor.Black);
        }

        public void LogInfo(string text, InfoColor color)
        {
            // Each message is also written to the console; the coloured copy is added to the log
            // box on the UI thread.
            Console.WriteLine(text);
            UI(() =>
            {
                // Moving the selection to the end first makes SelectionColor apply to the appended
                // text.
                richTextBox_Log.SelectionStart = richTextBox_Log.TextLength;
                richTextBox_Log.SelectionColor = color == InfoColor.Red ? Color.Red : Color.Black;
                richTextBox_Log.AppendText(text + "\r\n");
            });
        }

        public int ProgressBarvalue
        {
            get
            {
                return progress;
            }
            set
            {
                // Clamps the value, so -5 becomes 0 and 130 becomes 100.
                progress = Math.Min(Math.Max(value, 0), 100);
                // The clamped value is copied into a local so the queued UI action uses the value
                // from the moment it was set.
                int v = progress;
                UI(() => progressBar.Value = v);
            }
        }

        public void Delay(int ms)
        {
            // Blocks the calling thread; if called on the UI thread, the window stops responding
            // for that time.
            Thread.Sleep(ms);
        }
        #endregion

        #region 协议核心
        /// <summary>
        /// 发送一帧 5A cmd len(2) payload sum，读应答 A5 status len(2) data sum；
        /// 失败时记录原因（红色）、恢复窗口并返回1，数据在replyData中
        /// </summary>
        int Command(string step, byte cmd, byte[] payload)
        {
            try
            {
                // The frame is the header byte, the command byte, 2 length bytes, the payload and
                // 1 checksum byte, so its size is payload plus 5.
                byte[] frame = new byte[payload.Length + 5];
                frame[0] = 0x5A;
                // In LS mode the command gets bit 7 set, so SYNC 0x02 is sent as 0x82.
                frame[1] = (byte)(lsSet ? cmd | 0x80 : cmd);
                // The payload length is sent as two bytes, low byte first.
                frame[2] = (byte)payload.Length;
                frame[3] = (byte)(payload.Length >> 8);
                payload.CopyTo(frame, 4);
                // The checksum is the 8-bit sum of every byte after the header. For example,
                // Queue(5) sends 5A 02 01 00 05 08, where 08 = 02 + 01 + 00 + 05.
                frame[frame.Length - 1] = Sum8(frame, 1, frame.Length - 1);
                // Stale bytes from an earlier exchange are dropped so they cannot be read as this
                // reply.
                SerialPort_Communiction.DiscardInBuffer();
                SerialPort_Communiction.Write(frame, 0, frame.Length);
                // The 4-byte reply head carries the data length in bytes 2 and 3. The rest is that
                // many data bytes plus a checksum byte.
                byte[] head = ReadBytes(4);
                byte[] rest = ReadBytes((head[2] | (head[3] << 8)) + 1);
                // The reply checksum covers the status, the length and the data, and wraps at 256
                // like the request checksum.
                if (head[0] != 0xA5 || (byte)(Sum8(head, 1, 4) + Sum8(rest, 0, rest.Length - 1)) != rest[rest.Length - 1])
                {
                    return Fail(step + "：应答错误");
                }
                if (head[1] != 0)
                {
                    return Fail(step + "：芯片拒绝（" + (head[1] < Refusals.Length ? Refusals[head[1]] : head[1].ToString()) + "）");
                }
                // The trailing checksum is removed, so replyData holds only the data, which may be
                // empty.
                replyData = new byte[rest.Length - 1];
                Array.Copy(rest, replyData, replyData.Length);
                return 0;
            }
            catch (TimeoutException)
            {
                return Fail(step + "：芯片无应答");
            }
            catch (Exception ex)
            {
                return Fail(step + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Adds bytes from index from up to but not including end; the byte sum wraps, so 0xFF +
        /// 0x02 gives 0x01.
        /// </summary>
        static byte Sum8(byte[] bytes, int from, int end)
        {
            byte sum = 0;
            for (int i = from; i < end; i++)
            {
                sum += bytes[i];
            }
            return sum;
        }

        byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            // Read can return fewer bytes than asked for, so the loop continues until count bytes
            // have arrived or the timeout throws.
            for (int got = 0; got < count; )
            {
                got += SerialPort_Communiction.Read(buffer, got, count - got);
            }
            return buffer;
        }

        /// <summary>
        /// Packs each value as 4 bytes in host byte order. On a little-endian host, Args(0x100, 2)
        /// gives 00 01 00 00 02 00 00 00.
        /// </summary>
        static byte[] Args(params uint[] values)
        {
            byte[] bytes = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(bytes, i * 4);
            }
            return bytes;
        }

        static byte[] Join(byte[] a, byte[] b)
        {
            byte[] bytes = new byte[a.Length + b.Length];
            a.CopyTo(bytes, 0);
            b.CopyTo(bytes, a.Length);
            return bytes;
        }

        /// <summary>
        /// Sets lsSet while the step runs, and the finally block clears it even when the step
        /// throws.
        /// </summary>
        int LS(Func<int> step)
        {
            lsSet = true;
            try
            {
                return step();
            }
            finally
            {
                lsSet = false;
            }
        }

        void LS(Action step)
        {
            LS(() => { step(); return 0; });
        }

        int Connect(string family)
        {
            // The payload is the ASCII family tag, so Connect("L031") sends the 4 bytes
            // 'L','0','3','1'.
            return Command("Connect" + family, CONNECT, Encoding.ASCII.GetBytes(family));
        }

        int Rate(string step, int baud, double clock)
        {
            // The clock is cast to uint, so any fraction is dropped; 7372800.5 is sent as 7372800.
            return Command(step, RATE, Args((uint)baud, (uint)clock));
        }

        int GetOption(string name, out uint value)
        {
            // The value is zeroed first, so a failed read leaves 0 in the out parameter.
            value = 0;
            if (Command("读取" + name, GETOPT, Encoding.ASCII.GetBytes(name)) != 0)
            {
                return 1;
            }
            // The option value is taken from the first 4 reply bytes.
            value = BitConverter.ToUInt32(replyData, 0);
            return 0;
        }

        int SetOption(string name, uint value)
        {
            // The payload is the 4-byte value followed by the ASCII option name.
            return Command("设置" + name, SETOPT, Join(Args(value), Encoding.ASCII.GetBytes(name)));
        }

        int Exec(string step, uint addr)
        {
            return Command(step, EXEC, Args(addr));
        }

        /// <summary>
        /// 从基地址+offset起分包写入
        /// </summary>
        int WriteBlock(string step, uint offset, byte[] data, int start, int length, uint packet)
        {
            // Sends the data in packets of up to packet bytes. For length 2500 and packet 1024, it
            // writes 1024, 1024 and 452 bytes at offsets +0, +1024 and +2048; a length of 0 sends
            // nothing and returns 0.
            for (int done = 0; done < length; done += (int)packet)
            {
                byte[] chunk = new byte[Math.Min(packet, length - done)];
                Array.Copy(data, start + done, chunk, 0, chunk.Length);
                if (Command(step, WRITE, Join(Args(offset + (uint)done), chunk)) != 0)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 从基地址+offset起分包读出length字节
        /// </summary>
        int ReadBlock(string step, uint offset, byte[] data, int start, int length)
        {
            // Each READ request is a 4-byte offset plus a 2-byte length of at most 4096. For
            // length 10000 it reads 4096, 4096 and 1808 bytes.
            for (int done = 0; done < length; done += 4096)
            {
                int n = Math.Min(4096, length - done);
                if (Command(step, READ, Join(Args(offset + (uint)done), new byte[] { (byte)n, (byte)(n >> 8) })) != 0)
                {
                    return 1;
                }
                Array.Copy(replyData, 0, data, start + done, n);
            }
            return 0;
        }

        /// <summary>
        /// StartAddress is parsed as hex text, so "00000000" gives 0.
        /// </summary>
        uint FlashStart
        {
            get
            {
                return Convert.ToUInt32(SelectedMCU.StartAddress, 16);
            }
        }

        /// <summary>
        /// PageSize and PageCount are parsed as decimal; "512" and "64" give 32768 bytes.
        /// </summary>
        uint FlashBytes
        {
            get
            {
                return Convert.ToUInt32(SelectedMCU.PageSize) * Convert.ToUInt32(SelectedMCU.PageCount);
            }
        }
        #endregion

        #region 连接
        /// <summary>
        /// Each ConnectXxx sends CONNECT with its family tag as ASCII; the step name in the log is
        /// "Connect" plus the tag.
        /// </summary>
        public int ConnectCMD() { return Connect("CMD"); }
        public int ConnectF115CMD() { return Connect("F115"); }
        public int ConnectF155CMD() { return Connect("F155"); }
        public int ConnectF160CMD() { return Connect("F160"); }
        public int ConnectF175CMD() { return Connect("F175"); }
        public int ConnectL005CMD() { return Connect("L005"); }
        public int ConnectL010CMD() { return Connect("L010"); }
        public int ConnectL012CMD() { return Connect("L012"); }
        public int ConnectL020CMD() { return Connect("L020"); }
        public int ConnectL021CMD() { return Connect("L021"); }
        public int ConnectL022CMD() { return Connect("L022"); }
        public int ConnectL031CMD() { return Connect("L031"); }
        public int ConnectL032CMD() { return Connect("L032"); }
        public int ConnectL045() { return Connect("L045"); }
        public int ConnectL048CMD() { return Connect("L048"); }
        public int ConnectM017CMD() { return Connect("M017"); }
        public int ConnectM021CMD() { return Connect("M021"); }
        public int ConnectM056CMD() { return Connect("M056"); }

        public int Queue() { return Queue(0); }
        /// <summary>
        /// Sends SYNC with the single byte n; the n-less overloads send 0.
        /// </summary>
        public int Queue(int n) { return Command("Queue", SYNC, new byte[] { (byte)n }); }
        public int QueueL045() { return Queue(); }
        public int SYQueue() { return Queue(); }

        // 速率命令在旧速率下应答，主机串口之后才切换（SetBaudRate除外）
        public int PPS(double clock) { return Rate("PPS", BaudRate, clock); }
        /// <summary>
        /// All the PPS variants send RATE with the BaudRate chosen in StartJob plus a clock value,
        /// and leave the host port rate unchanged.
        /// </summary>
        public int PPSL018(double clock) { return Rate("PPSL018", BaudRate, clock); }
        public int PPSL021(int clock) { return Rate("PPSL021", BaudRate, clock); }
        /// <summary>
        /// With ls set, the same RATE command is sent with bit 7 set.
        /// </summary>
        public int PPSL045(bool ls) { return ls ? LS(() => Rate("PPSL045", BaudRate, 0)) : Rate("PPSL045", BaudRate, 0); }
        public int PPSL050() { return Rate("PPSL050", BaudRate, 0); }
        public int PPSM051() { return Rate("PPSM051", BaudRate, 0); }
        public int SYPPS(double clock) { return Rate("SYPPS", BaudRate, clock); }

        /// <summary>
        /// Unlike the PPS variants, this method switches the host port to baud once the chip has
        /// accepted the rate.
        /// </summary>
        public int SetBaudRate(int baud)
        {
            if (Rate("SetBaudRate", baud, 0) != 0)
            {
                return 1;
            }
            try
            {
                SerialPort_Communiction.BaudRate = baud;
            }
            catch (Exception ex)
            {
                return Fail("SetBaudRate：" + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// The base address bytes are sent exactly as given by the caller.
        /// </summary>
        public int SetBaseAddr(byte[] addr) { return Command("SetBaseAddr", BASE, addr); }
        public int SYSetBaseAddr(byte[] addr) { return SetBaseAddr(addr); }

        /// <summary>
        /// 从基地址+addr（2或4字节，小端）读length字节，只检查结果
        /// </summary>
        public int ReadData(byte[] addr, int length)
        {
            // The address is copied into 4 zero bytes, so the 2-byte address {0x00, 0x10} becomes
            // offset 0x1000; any bytes beyond 4 are ignored.
            byte[] offset = new byte[4];
            Array.Copy(addr, offset, Math.Min(addr.Length, 4));
            return Command("ReadData", READ, Join(offset, new byte[] { (byte)length, (byte)(length >> 8) }));
        }
        #endregion

        #region RAM代码
        public int DowanloadRamCodeCMD(uint ramAddr)
        {
            // The address is recorded before writing, so ExecuteCMD and RamJump use it even when
            // the write fails.
            ramCodeAddr = ramAddr;
            return WriteRamCode("DowanloadRamCodeCMD", ramAddr);
        }

        /// <summary>
        /// 将SelectedMCU.RamCodeBinFile原样写到基地址+offset
        /// </summary>
        int WriteRamCode(string step, uint offset)
        {
            byte[] code;
            try
            {
                // The RAM-code file name is resolved against the application's base directory, not
                // the current directory.
                code = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SelectedMCU.RamCodeBinFile));
            }
            catch (Exception ex)
            {
                return Fail(step + "：" + ex.Message);
            }
            // The code is written in 1024-byte packets, independent of WritePacketSize.
            return WriteBlock(step, offset, code, 0, code.Length, 1024);
        }

        public int DowanLoadRamCodeDate(uint value) { return SetOption("RAMPARAM", value); }
        public int ExecuteCMD() { return Exec("ExecuteCMD", ramCodeAddr); }
        public int WriteRam() { return DowanloadRamCodeCMD(0x20000000); }
        public int WriteRamL021() { return DowanloadRamCodeCMD(0x20000000); }

        /// <summary>
        /// This overload writes the code without recording ramCodeAddr.
        /// </summary>
        public int WriteRamCode(uint offset) { return WriteRamCode("WriteRamCode", offset); }

        /// <summary>
        /// Jump and JumpCMD run code at the first 4 bytes of addr, read as a uint.
        /// </summary>
        public int Jump(byte[] addr) { return Exec("Jump", BitConverter.ToUInt32(addr, 0)); }
        public int JumpCMD(byte[] addr) { return Exec("JumpCMD", BitConverter.ToUInt32(addr, 0)); }

        /// <summary>
        /// 写入测试字并读回比较，记下地址供WriteUpperRameCode使用
        /// </summary>
        public int RamCheck(uint addr)
        {
            // Writes this 4-byte pattern, reads 4 bytes back from the same address and compares
            // the two as uints.
            byte[] pattern = { 0x55, 0xAA, 0x5A, 0xA5 };
            if (Command("RamCheck", WRITE, Join(Args(addr), pattern)) != 0 || Command("RamCheck", READ, Join(Args(addr), new byte[] { 4, 0 })) != 0)
            {
                return 1;
            }
            if (BitConverter.ToUInt32(replyData, 0) != BitConverter.ToUInt32(pattern, 0))
            {
                return Fail("RamCheck：RAM校验错误 0x" + addr.ToString("X8"));
            }
            // Recorded only after a successful compare; WriteUpperRameCode downloads the RAM code
            // to this address.
            ramCheckAddr = addr;
            return 0;
        }
        uint ramCheckAddr;

        public int WriteUpperRameCode() { return DowanloadRamCodeCMD(ramCheckAddr); }
        /// <summary>
        /// The offset is added to the last download address, so ramCodeAddr 0x20000000 with addr
        /// 0x100 executes at 0x20000100.
        /// </summary>
        public int RamJump(uint addr) { return Exec("RamJump", ramCodeAddr + addr); }
        #endregion

        #region Flash
        public int EraseProcess()
        {
            // An unticked option returns 0, so the job sequence continues without this step; the
            // blank-check, write, verify, auto-number and encrypt steps work the same way.
            if (!CheckBox_Erase.Checked)
            {
                return 0;
            }
            // Erases the whole Flash: the payload is FlashStart followed by FlashBytes.
            if (Command("EraseProcess", ERASE, Args(FlashStart, FlashBytes)) != 0)
            {
                return 1;
            }
            LogInfo("擦除成功");
            return 0;
        }
        public int EraseProcessL022() { return EraseProcess(); }
        public int SYEraseProcess() { return EraseProcess(); }

        public int BlankCheckProcess()
        {
            if (!CheckBox_BlankCheck.Checked)
            {
                return 0;
            }
            if (Command("BlankCheckProcess", BLANK, Args(FlashStart, FlashBytes)) != 0)
            {
                return 1;
            }
            LogInfo("空检查成功");
            return 0;
        }
        public int BlankCheckProcessL022() { return BlankCheckProcess(); }
        public int SYBlankCheckProcess() { return BlankCheckProcess(); }

        /// <summary>
        /// 按WritePacketSize分包写入目标文件的各段，mode只区分芯片族（日志）
        /// </summary>
        public int WriteProcess(string mode)
        {
            if (!CheckBox_Program.Checked)
            {
                return 0;
            }
            if (targetData == null)
            {
                return Fail("WriteProcess：没有有效的目标文件");
            }
            for (int i = 0; i < targetSegs.flashAddr.Count; i++)
            {
                // Each segment is written from targetData[Offset[i]] onward to flashAddr[i], in
                // packets of the chip's WritePacketSize.
                if (WriteBlock("WriteProcess(" + mode + ")", targetSegs.flashAddr[i], targetData, (int)targetSegs.Offset[i], (int)targetSegs.Len[i], SelectedMCU.WritePacketSize) != 0)
                {
                    return 1;
                }
                // The write stage covers 25 to 70 percent. With 3 segments, the bar reads 40, 55
                // and 70 after each segment.
                ProgressBarvalue = 25 + 45 * (i + 1) / targetSegs.flashAddr.Count;
            }
            LogInfo("写入成功");
            return 0;
        }

        public int VerifyProcess(string mode)
        {
            // Verification runs only together with programming, so verifying alone does nothing.
            if (!CheckBox_Program.Checked || !CheckBox_Verify.Checked)
            {
                return 0;
            }
            for (int i = 0; i < targetSegs.flashAddr.Count; i++)
            {
                byte[] read = new byte[targetSegs.Len[i]];
                if (ReadBlock("VerifyProcess(" + mode + ")", targetSegs.flashAddr[i], read, 0, read.Length) != 0)
                {
                    return 1;
                }
                for (int j = 0; j < read.Length; j++)
                {
                    // The read data is compared byte by byte with the image, and the first
                    // difference is reported with its address.
                    if (read[j] != targetData[targetSegs.Offset[i] + j])
                    {
                        return Fail("VerifyProcess：校验错误，地址0x" + (targetSegs.flashAddr[i] + j).ToString("X8"));
                    }
                }
            }
            LogInfo("校验成功");
            return 0;
        }

        /// <summary>
        /// 读出整个Flash写入文件，进度由当前值到100
        /// </summary>
        public int UploadReadProcess()
        {
            // Reads the whole Flash in 64 KB slices, which ReadBlock splits further into 4096-byte
            // requests.
            byte[] flash = new byte[FlashBytes];
            int from = ProgressBarvalue;
            for (int done = 0; done < flash.Length; done += 0x10000)
            {
                if (ReadBlock("UploadReadProcess", FlashStart + (uint)done, flash, done, Math.Min(0x10000, flash.Length - done)) != 0)
                {
                    return 1;
                }
                // The bar moves from its current value to 100. Starting at 10 with 0x20000 bytes,
                // it reads 55 and then 100; an overshoot on a short last slice is clamped by the
                // setter.
                ProgressBarvalue = from + (100 - from) * (done + 0x10000) / flash.Length;
            }
            try
            {
                // The file is written only after every read succeeded, so a failed read leaves no
                // partial file.
                File.WriteAllBytes(uploadFile, flash);
            }
            catch (Exception ex)
            {
                return Fail("UploadReadProcess：" + ex.Message);
            }
            LogInfo("读取成功：" + uploadFile);
            return 0;
        }

        public int UploadL021(ushort offset, int length, ref byte[] data)
        {
            return ReadBlock("UploadL021", offset, data, 0, length);
        }

        public int WriteL021(byte[] offset, byte[] data)
        {
            // The first 2 bytes of offset are read as a ushort and widened to a 4-byte address in
            // front of the data; WriteL022 builds its frame the same way.
            return Command("WriteL021", WRITE, Join(Args(BitConverter.ToUInt16(offset, 0)), data));
        }

        public int WriteL022(byte[] offset, byte[] data)
        {
            return Command("WriteL022", WRITE, Join(Args(BitConverter.ToUInt16(offset, 0)), data));
        }

        public int WriteDisorderProcess(byte[] addr, byte[] data)
        {
            // Here the address bytes are sent as given, without conversion to 4 bytes.
            return Command("WriteDisorderProcess", WRITE, Join(addr, data));
        }

        public int ClearCheckSumProcess() { return SetOption("CHECKSUM", 0); }
        /// <summary>
        /// The reset commands send RESET with an ASCII tag that selects the reset type.
        /// </summary>
        public int MCUResetM001() { return Command("MCUResetM001", RESET, Encoding.ASCII.GetBytes("M001")); }
        public int MCUResetM002() { return Command("MCUResetM002", RESET, Encoding.ASCII.GetBytes("M002")); }
        public int ChipReset() { return Command("ChipReset", RESET, Encoding.ASCII.GetBytes("L050")); }
        #endregion

        #region 自动编号
        /// <summary>
        /// 在编号地址写入4字节编号（小端），ConnectFinish后加1
        /// </summary>
        public int AutoNumWrite()
        {
            if (!CheckBox_AutoNum.Checked)
            {
                return 0;
            }
            // The payload is the hex address followed by the hex number, 4 bytes each. Address
            // "0001FFFC" and number "00000010" give FC FF 01 00 10 00 00 00.
            if (Command("AutoNumWrite", WRITE, Join(Args(Convert.ToUInt32(textBox_AutoNumAddr.Text, 16)), Args(Convert.ToUInt32(textBox_AutoNum.Text, 16)))) != 0)
            {
                return 1;
            }
            // The flag is set only after the chip accepted the write, so a failed write neither
            // verifies nor increments the number.
            autoNumWritten = true;
            return 0;
        }

        public int AutoNumVerify()
        {
            if (!autoNumWritten)
            {
                return 0;
            }
            if (Command("AutoNumVerify", READ, Join(Args(Convert.ToUInt32(textBox_AutoNumAddr.Text, 16)), new byte[] { 4, 0 })) != 0)
            {
                return 1;
            }
            // Compares the 4 bytes read back with the number, which is parsed again from the text
            // box.
            if (BitConverter.ToUInt32(replyData, 0) != Convert.ToUInt32(textBox_AutoNum.Text, 16))
            {
                return Fail("AutoNumVerify：编号校验错误");
            }
            return 0;
        }

        public int AutoNumWriteL022() { return AutoNumWrite(); }
        public int AutoNumVerifyL022() { return AutoNumVerify(); }
        public int AutoNumWriteL021() { return AutoNumWrite(); }
        public int AutoNumVerifyL021() { return AutoNumVerify(); }
        #endregion

        #region 加密
        /// <summary>
        /// 读锁定状态到Encrypted；编程可继续，擦除会解除锁定
        /// </summary>
        public int CheckEncrypt()
        {
            uint lockWord;
            if (GetOption("LOCK", out lockWord) != 0)
            {
                return 1;
            }
            // Any nonzero lock word counts as encrypted.
            Encrypted = lockWord != 0;
            if (Encrypted)
            {
                LogInfo("MCU Flash被加密，擦除后解除加密");
            }
            return 0;
        }
        public int ReadOutProtectionL006() { return CheckEncrypt(); }
        public int ReadOutProtectionL008() { return CheckEncrypt(); }
        public int ReadOutProtectionL048() { return CheckEncrypt(); }
        public int SYReadOutProtection() { return CheckEncrypt(); }

        /// <summary>
        /// 加密的芯片拒绝读出
        /// </summary>
        public int UploadCheckEncrypt()
        {
            uint lockWord;
            if (GetOption("LOCK", out lockWord) != 0)
            {
                return 1;
            }
            // A locked chip ends the job here through Fail, before any Flash is read.
            return lockWord != 0 ? Fail("MCU Flash被加密！") : 0;
        }
        public int UploadReadOutProtectionL008() { return UploadCheckEncrypt(); }

        /// <summary>
        /// 读取OP状态并提供用户选择：加密时询问是否擦除解除
        /// </summary>
        public int ReadOutProtectionL022()
        {
            if (CheckEncrypt() != 0)
            {
                return 1;
            }
            // The erase is not performed here; a Yes only lets the sequence continue, and the
            // later Decrypt or erase step does the erasing.
            if (Encrypted && !Confirm("MCU Flash被加密！擦除全片以解除加密？"))
            {
                return Fail("MCU Flash被加密，已取消");
            }
            return 0;
        }

        bool Confirm(string text)
        {
            Func<DialogResult> ask = () => MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Invoke blocks the worker thread until the user answers on the UI thread, which is
            // what lets the answer be returned.
            return (DialogResult)Invoke(ask) == DialogResult.Yes;
        }

        /// <summary>
        /// 解密：加密的芯片全片擦除，擦除同时解除加密
        /// </summary>
        public int Decrypt()
        {
            if (!Encrypted)
            {
                return 0;
            }
            // Uses the same whole-Flash ERASE payload as EraseProcess, but ignores the erase
            // checkbox.
            return Command("Decrypt", ERASE, Args(FlashStart, FlashBytes));
        }

        /// <summary>
        /// 勾选加密时锁定芯片，mode为芯片族的加密方式
        /// </summary>
        public int EncryptProcess(string mode)
        {
            if (!CheckBox_Encrypt.Checked)
            {
                return 0;
            }
            // Sends LOCK with the family's ASCII mode tag, for example "Normal" or "L021".
            if (Command("EncryptProcess(" + mode + ")", LOCK, Encoding.ASCII.GetBytes(mode)) != 0)
            {
                return 1;
            }
            LogInfo("加密成功");
            return 0;
        }
        /// <summary>
        /// These wrappers pick the mode tag; the full flag of the L048 and L050 forms does not
        /// change the frame.
        /// </summary>
        public int EncryptProcess() { return EncryptProcess("Normal"); }
        public int EncryptProcessL021() { return EncryptProcess("L021"); }
        public int EncryptProcessL022() { return EncryptProcess("L022"); }
        public int EncryptProcessL048(bool full) { return EncryptProcess("L048"); }
        public int EncryptProcessL050(bool full) { return EncryptProcess("L050"); }
        #endregion

        #region PCROP/OTP
        public int ReadPcropM051()
        {
            uint en, bs, es;
            // The reads short-circuit in the order EN, BS, ES, so a failure stops the later reads.
            if (GetOption("PCROP_EN", out en) != 0 || GetOption("PCROP_BS", out bs) != 0 || GetOption("PCROP_ES", out es) != 0)
            {
                return 1;
            }
            // 0x3FF与0表示无保护
            pcropBS = en != 0 ? (ushort)bs : (ushort)0x3FF;
            pcropES = en != 0 ? (ushort)es : (ushort)0;
            return 0;
        }

        /// <summary>
        /// 擦除前读出的PCROP区在编程后重新设置
        /// </summary>
        public int PcropProcessM051()
        {
            // The 0x3FF and 0 pair means nothing is to be restored, so no option is written.
            if (pcropBS == 0x3FF && pcropES == 0)
            {
                return 0;
            }
            // Writes BS, ES and then EN = 1; a failed write stops the rest, and Fail has already
            // ended the job.
            return SetOption("PCROP_BS", pcropBS) == 0 && SetOption("PCROP_ES", pcropES) == 0 && SetOption("PCROP_EN", 1) == 0 ? 0 : 1;
        }

        public void CreatePcropM051(ushort bs, ushort es)
        {
            // Returns nothing; a failure is visible only through the red log line and the ended
            // job.
            if (SetOption("PCROP_BS", bs) == 0 && SetOption("PCROP_ES", es) == 0 && SetOption("PCROP_EN", 1) == 0)
            {
                LogInfo("PCROP设置成功：" + bs + "-" + es);
            }
        }

        public void DelPcropM051()
        {
            if (SetOption("PCROP_EN", 0) == 0)
            {
                LogInfo("PCROP已删除");
            }
        }

        public void CreatePcropM056(ushort bs, ushort es) { CreatePcropM051(bs, es); }
        public void DelPcropM056() { DelPcropM051(); }

        /// <summary>
        /// 创建/删除前重新连接并运行RAM代码
        /// </summary>
        public void M056PCROPPre() { PcropPre(ConnectM056CMD, Crystal); }
        /// <summary>
        /// Same preparation as M056PCROPPre, but with the ConnectF155CMD tag and the fixed value
        /// 10000000 instead of Crystal.
        /// </summary>
        public void M036PCROPPre() { PcropPre(ConnectF155CMD, 10000000); }

        void PcropPre(Func<int> connect, uint crystal)
        {
            // Resets the host port to the bootloader rate first, so the new connection is
            // attempted at that rate.
            SerialPort_Communiction.BaudRate = SelectedMCU.BootloaderBaudrate;
            // The RAM code runs only if connecting, downloading and passing the crystal parameter
            // all succeeded. Errors are not returned, so callers check Busy.
            if (connect() == 0 && DowanloadRamCodeCMD(0x20000000) == 0 && DowanLoadRamCodeDate(crystal) == 0)
            {
                ExecuteCMD();
            }
        }

        /// <summary>
        /// The OTP byte and the PCROP mask are widened to the 4-byte option value.
        /// </summary>
        public int SetOTPL050(byte value) { return SetOption("OTP", value); }
        public int SetPCROPL050(ushort mask) { return SetOption("PCROP", mask); }
        #endregion

        #region 校验和
        int PageSum(string what, uint first, uint last)
        {
            uint size = Convert.ToUInt32(SelectedMCU.PageSize);
            // The page range is inclusive. With 512-byte pages starting at 0, pages 2 to 4 give
            // address 0x400 and length 1536.
            return AreaSum(what, FlashStart + first * size, (last - first + 1) * size);
        }

        int AreaSum(string what, uint addr, uint length)
        {
            if (Command("CheckSum", SUM, Args(addr, length)) != 0)
            {
                return 1;
            }
            // The checksum is taken from the first 4 reply bytes and logged as 8 hex digits with
            // its label.
            LogInfo(what + "校验和：0x" + BitConverter.ToUInt32(replyData, 0).ToString("X8"));
            return 0;
        }

        public void CheckSum(uint page) { PageSum("第" + page + "页", page, page); }
        public void CheckSum(uint startPage, uint endPage) { PageSum("第" + startPage + "-" + endPage + "页", startPage, endPage); }
        public void CheckSumAll() { AreaSum("全片", FlashStart, FlashBytes); }
        /// <summary>
        /// Sums the fixed DataFlash region instead of the chip's main Flash range.
        /// </summary>
        public void CheckSumDF() { AreaSum("DataFlash", DataFlashAddress, DataFlashSize); }
        public void CheckSumL048(uint page) { CheckSum(page); }
        public void CheckSumL048(uint startPage, uint endPage) { CheckSum(startPage, endPage); }
        public void CheckSumAllL048() { CheckSumAll(); }
        #endregion

        #region LS指令集
        /// <summary>
        /// Each S wrapper runs the named step with lsSet on, so every frame the step sends has bit
        /// 7 set in its command byte.
        /// </summary>
        public int QueueS(int n) { return LS(() => Queue(n)); }
        public int SetBaseAddrS(byte[] addr) { return LS(() => SetBaseAddr(addr)); }
        public int ReadDataS(byte[] addr, int length) { return LS(() => ReadData(addr, length)); }
        public int WriteRamS() { return LS(() => WriteRam()); }
        public int JumpCMDS(byte[] addr) { return LS(() => JumpCMD(addr)); }
        public int PPSL050S() { return LS(() => PPSL050()); }
        public int UploadReadProcessS() { return LS(() => UploadReadProcess()); }
        public int ReadOutProtectionL048S() { return LS(() => ReadOutProtectionL048()); }
        public int ReadOutProtectionL022S() { return LS(() => ReadOutProtectionL022()); }
        public int EraseProcessL022S() { return LS(() => EraseProcessL022()); }
        public int BlankCheckProcessL022S() { return LS(() => BlankCheckProcessL022()); }
        public int AutoNumWriteL022S() { return LS(() => AutoNumWriteL022()); }
        public int AutoNumVerifyL022S() { return LS(() => AutoNumVerifyL022()); }
        public int WriteProcessS(string mode) { return LS(() => WriteProcess(mode)); }
        public int VerifyProcessS(string mode) { return LS(() => VerifyProcess(mode)); }
        public int EncryptProcessL022S() { return LS(() => EncryptProcessL022()); }
        public int EncryptProcessL050S(bool full) { return LS(() => EncryptProcessL050(full)); }
        public int ChipResetS() { return LS(() => ChipReset()); }
        public int SetOTPL050S(byte value) { return LS(() => SetOTPL050(value)); }
        public int SetPCROPL050S(ushort mask) { return LS(() => SetPCROPL050(mask)); }
        public void CheckSumS(uint page) { LS(() => CheckSum(page)); }
        public void CheckSumS(uint startPage, uint endPage) { LS(() => CheckSum(startPage, endPage)); }
        public void CheckSumAllS() { LS(() => CheckSumAll()); }
        public void CheckSumL048S(uint page) { LS(() => CheckSumL048(page)); }
        public void CheckSumL048S(uint startPage, uint endPage) { LS(() => CheckSumL048(startPage, endPage)); }
        public void CheckSumAllL048S() { LS(() => CheckSumAllL048()); }
        #endregion
    }
}
