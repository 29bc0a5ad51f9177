/*
 * Describes a target MCU's settings, wraps one MCU in event arguments, and provides a dialog that
 * reads and programs a block of one-time-programmable bytes. The dialog's constructor builds a
 * grid of two-character hex boxes, 16 per row. On Load, a background thread connects through the
 * static MainForm.MainForm1, sets the base address to the OTP start and reads otpLength bytes. It
 * then switches back to the UI thread to fill the boxes and lock every byte that isn't FF. Execute
 * writes each still-editable box one byte at a time, and any close of the dialog calls
 * ConnectFinish on the main form.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO.Ports;

namespace GARLATIX
{
    /// <summary>
    /// Carries a single MCU reference to event subscribers; nothing is set here, so the raiser
    /// fills TargetMCU.
    /// </summary>
    public class MCUEventArgs:EventArgs
    {
        /// <summary>
        /// 目标MCU
        /// </summary>
        public MCU TargetMCU
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A plain settable record, where addresses and sizes are stored as strings and callers must
    /// parse them, while BootloaderBaudrate and WritePacketSize are already numeric.
    /// </summary>
    public class MCU
    {
        /// <summary>
        /// MCU名称名称
        /// </summary>
        public string MCUName
        {
            get;
            set;
        }

        /// <summary>
        /// 供选择的频率值列表（MHz）
        /// </summary>
        public string[] FrequenceList
        {
            get;
            set;
        }

        /// <summary>
        /// Flash开始地址
        /// </summary>
        public string StartAddress
        {
            get;
            set;
        }

        /// <summary>
        /// 页尺寸（Byte）
        /// </summary>
        public string PageSize
        {
            get;
            set;
        }

        /// <summary>
        /// 页数量
        /// </summary>
        public string PageCount
        {
            get;
            set;
        }

        /// <summary>
        /// Flash尺寸（Byte）
        /// </summary>
        public string FlashSize
        {
            get;
            set;
        }

        /// <summary>
        /// Bootloader波特率
        /// </summary>
        public int BootloaderBaudrate
        {
            get;
            set;
        }

        /// <summary>
        /// RAM代码文件
        /// </summary>
        public string RamCodeBinFile
        {
            get;
            set;
        }

        /// <summary>
        /// 烧录包长度
        /// </summary>
        public uint WritePacketSize
        {
            get;
            set;
        }

        /// <summary>
        /// Isp连接指令
        /// </summary>
        public string IspConnection
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Modal-style editor for an OTP block, where all serial work is delegated to
    /// MainForm.MainForm1 and the selected MCU's name picks the command set.
    /// </summary>
    internal class OTPForm : Form
    {
        /// <summary>
        /// Base address of the block, sent to the device as the base address before reading.
        /// </summary>
        private uint otpStartAddr; //起始地址
        /// <summary>
        /// Byte count that decides how many boxes exist and how many bytes are read and written.
        /// </summary>
        private uint otpLength; //长度，一次可操作的数量为16的倍数


        /// <summary>
        /// 起始地址（需16字节对齐）
        /// </summary>
        public uint OTPStarAddr
        {
            get
            {
                return otpStartAddr;
            }
            set
            {
                otpStartAddr = value;
            }
        }

        /// <summary>
        /// 长度，一次可操作的数量为16的倍数
        /// </summary>
        public uint OTPLength
        {
            get
            {
                return otpLength;
            }
            set
            {
                otpLength = value;
            }
        }

        /// <param name="startAddr">起始地址</param>
        /// <param name="length">长度（16字节对齐）</param>
        /// <param name="title">标题 “HC32F002 OTP”</param>
        public OTPForm(uint startAddr, uint length, string title)
        {
            otpStartAddr = startAddr;
            otpLength = length;

            // Ceiling division into rows of 16; for example, length 40 gives (39)/16+1 = 3 rows,
            // and length 16 gives 1 row.
            int lineCount = (int)((length - 1) / 16 + 1);

            Width = 775;
            // Each extra row adds 27 px to a fixed base; 3 rows give 6+54+118 = 178.
            Height = 6 + 27 * (lineCount - 1) + 118;

            this.Text = title;

            for (int i = 0; i < lineCount; i++)
            {
                Label label = new Label();
                label.Location = new Point(12, 9 + 27 * i);
                // The label's Name holds the row address as 8 hex digits without a prefix, and
                // only the visible Text gets the "0x".
                label.Name = (startAddr + 16 * i).ToString("X8");
                label.Text = "0x" + (startAddr + 16 * i).ToString("X8");
                label.Width = 65;
                Controls.Add(label);

                // Bytes remaining after this row; a negative value marks a short last row, so with
                // length 40 and i=2 it is -8, giving 8 boxes. An exact multiple of 16 gives 0 and
                // takes the full-row branch.
                int bytesLeft = (int)length - 16 * i - 16;
                if (bytesLeft < 0)
                {
                    for (int j = 0; j < bytesLeft + 16; j++)
                    {
                        TextBox textBox = new TextBox();
                        // The name encodes the byte's offset from the start in hex, for example
                        // offset 26 becomes "textBox1A". The load and write code rebuild names
                        // with the same format to find boxes, so both must stay in step.
                        textBox.Name = "textBox" + (i * 16 + j).ToString("X2");
                        // Columns step 42 px with 36 px boxes, leaving a 6 px gap starting right
                        // of the 65 px address label.
                        textBox.Location = new Point(83 + j * 42, 6 + 27 * i);
                        textBox.Width = 36;
                        textBox.Height = 21;
                        textBox.TextAlign = HorizontalAlignment.Center;
                        // Two characters hold exactly one byte in hex, and the main form's
                        // KeyPress handler filters the keys typed.
                        textBox.MaxLength = 2;
                        textBox.KeyPress += MainForm.MainForm1.TextBox_Hex_Keyress;

                        Controls.Add(textBox);
                    }
                }
                else
                {
                    for (int j = 0; j < 16; j++)
                    {
                        TextBox textBox = new TextBox();
                        textBox.Name = "textBox" + (i * 16 + j).ToString("X2");
                        textBox.Location = new Point(83 + j * 42, 6 + 27 * i);
                        textBox.Width = 36;
                        textBox.Height = 21;
                        textBox.TextAlign = HorizontalAlignment.Center;
                        textBox.MaxLength = 2;
                        textBox.KeyPress += MainForm.MainForm1.TextBox_Hex_Keyress;

                        Controls.Add(textBox);
                    }
                }
            }

            Button button_Exe = new Button();
            button_Exe.Name = "button_Exe";
            button_Exe.Text = "执行";
            // Both buttons sit 44 px below the top of the last row, matching the height formula
            // above.
            button_Exe.Location = new Point(282, 6 + 27 * (lineCount - 1) + 44);
            button_Exe.Click += Button_Exe_Click;
            Controls.Add(button_Exe);

            Button button_Cancel = new Button();
            button_Cancel.Name = "button_Cancel";
            button_Cancel.Text = "取消";
            button_Cancel.Location = new Point(395, 6 + 27 * (lineCount - 1) + 44);
            button_Cancel.Click += Button_Cancel_Click;
            Controls.Add(button_Cancel);

            this.FormBorderStyle = FormBorderStyle.Fixed3D;

            this.BackColor = System.Drawing.SystemColors.Info;

            // Reading starts only once the form loads, so the boxes first appear empty and are
            // filled later from the load thread.
            this.Load += OTPForm_Load;
            this.FormClosed += OTPForm_FormClosed;
        }

        private void OTPForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs on every close path, including the title-bar close button.
            MainForm.MainForm1.ConnectFinish();
        }

        private void Button_Cancel_Click(object sender, EventArgs e)
        {
            // Close raises FormClosed, whose handler also calls ConnectFinish, so cancelling calls
            // it twice.
            Close();
            MainForm.MainForm1.ConnectFinish();
        }

        private void Button_Exe_Click(object sender, EventArgs e)
        {
            // The writes run synchronously on the UI thread, so the form is unresponsive until the
            // loop ends.
            Cursor = Cursors.WaitCursor;
            int result = 0;
            // Stops at the first nonzero result. The index is sent as its two BitConverter bytes,
            // which is the offset from OTPStarAddr and not the full address.
            for (ushort index = 0; index < otpLength && result == 0; index++)
            {
                // Finds the box by the hex-offset name the constructor assigned.
                TextBox temp = (TextBox)Controls.Find("textBox" + index.ToString("X2"), true)[0];

                if (temp != null)
                {
                    // Locked boxes were already programmed, so only the editable ones are written.
                    // An editable box left empty is written as FF, the blank value.
                    if (temp.ReadOnly == false)
                    {
                        // Parses the two hex characters, so "A" becomes 10 and "7F" becomes 127.
                        byte[] data = new byte[] { Convert.ToByte(temp.Text == "" ? "FF" : temp.Text, 16) };
                        // Only this exact name uses the L021 write; every other MCU name falls
                        // through to WriteL022.
                        if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32L021x8xx")
                        {
                            result = MainForm.MainForm1.WriteL021(BitConverter.GetBytes(index), data);
                        }
                        else
                        {
                            result = MainForm.MainForm1.WriteL022(BitConverter.GetBytes(index), data);
                        }
                    }
                }
            }
            Cursor = Cursors.Arrow;
            // Closing here fires FormClosed too, so ConnectFinish is called both from the handler
            // and at the end. The first failed write stops the loop, has logged its reason,
            // and leaves out the success message.
            Close();
            if (result == 0)
                MainForm.MainForm1.LogInfo("写OTP成功！");
            MainForm.MainForm1.ConnectFinish();
        }

        private void OTPForm_Load(object sender, EventArgs e)
        {
            // A separate thread keeps the serial handshake off the UI thread; nothing here waits
            // for it or checks how it ends.
            new System.Threading.Thread(LoadThread).Start();
        }

        private void LoadThread()
        {
            byte[] otpData;
            

            // Each step below returns on a nonzero status, leaving the boxes empty without closing
            // the dialog or reporting anything here.
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32L021x8xx")
            {
                #region
                if (MainForm.MainForm1.ConnectL021CMD() != 0)
                {
                    return;
                }
                if (MainForm.MainForm1.SYQueue()!=0)
                {
                    return;
                }
                // After this call the local port is switched to the main form's BaudRate so later
                // commands use the new speed.
                if (MainForm.MainForm1.SYPPS(6.0*1000*1000)!=0)
                {
                    return;
                }
                MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                // The 32-bit start address is sent as four bytes in BitConverter's order.
                byte[] addr=BitConverter.GetBytes(otpStartAddr);
                if (MainForm.MainForm1.SYSetBaseAddr(addr)!=0)
                {
                    return;
                }

                otpData = new byte[otpLength];
                // Reads otpLength bytes starting at offset 0 from the base address just set.
                if (MainForm.MainForm1.UploadL021(0,(int)otpLength, ref otpData)!=0)
                {
                    return;
                }

                #endregion
            }
            else
            {
                #region
                // For other models: connect, queue, then an optional per-model step for three
                // names; any other name skips straight to setting the base address.
                if (MainForm.MainForm1.ConnectL022CMD() != 0)
                {
                    return;
                }
                if (MainForm.MainForm1.Queue() != 0)
                {
                    return;
                }

                #region RDVER
                // The #endregion between this if and the else-if below is only a preprocessor
                // marker, so all three form one if/else-if chain.
                if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F002x4xx")
                {

                    if (MainForm.MainForm1.PPS(6.0 * 1000 * 1000) != 0)
                    {
                        return;
                    }
                    MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                    // Each model sends its own fixed address and read command before the OTP read.
                    byte[] IspMemAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                    if (MainForm.MainForm1.SetBaseAddr(IspMemAddr) != 0)
                    {
                        return;
                    }

                    byte[] ReadAddr = new byte[] { 0x90, 0x0D };
                    if (MainForm.MainForm1.ReadData(ReadAddr, 12) != 0)
                    {
                        return;
                    }

                }
                #endregion
                else if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F420")
                {

                    #region 3MHz PPS
                    if (MainForm.MainForm1.PPSL018(3000000) != 0)
                    {
                        return;
                    }
                    // Only the HC32F420 and HC32F052 paths advance the main form's progress bar.
                    MainForm.MainForm1.ProgressBarvalue++;
                    MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                    byte[] IspMemAddr = new byte[] { 0x00, 0x00, 0x00, 0x01 };
                    if (MainForm.MainForm1.SetBaseAddr(IspMemAddr) != 0)
                    {
                        return;
                    }
                    MainForm.MainForm1.ProgressBarvalue++;
                    byte[] ReadAddr = new byte[] { 0x40, 0x11 };
                    if (MainForm.MainForm1.ReadData(ReadAddr, 12) != 0)
                    {
                        return;
                    }
                    MainForm.MainForm1.ProgressBarvalue += 1;
                    #endregion
                }
                else if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F052/HC32A052")
                {

                    #region 1.5MHz PPS
                    if (MainForm.MainForm1.PPSL018(1500000) != 0)
                    {
                        return;
                    }
                    MainForm.MainForm1.ProgressBarvalue++;
                    MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.BaudRate;
                    byte[] IspMemAddr = new byte[] { 0x00, 0x00, 0x10, 0x00 };
                    if (MainForm.MainForm1.SetBaseAddr(IspMemAddr) != 0)
                    {
                        return;
                    }
                    MainForm.MainForm1.ProgressBarvalue++;
                    byte[] ReadAddr = new byte[] { 0x40, 0x1B };
                    if (MainForm.MainForm1.ReadData(ReadAddr, 12) != 0)
                    {
                        return;
                    }
                    MainForm.MainForm1.ProgressBarvalue += 1;
                    #endregion
                }

                // Every non-L021 model ends the same way as the L021 path: set the base address to
                // the OTP start, then read with UploadL021.
                byte[] addr = BitConverter.GetBytes(otpStartAddr);
                if (MainForm.MainForm1.SetBaseAddr(addr) != 0)
                {
                    return;
                }
                otpData = new byte[otpLength];
                if (MainForm.MainForm1.UploadL021(0, (int)otpLength, ref otpData) != 0)
                {
                    return;
                }

                #endregion
            }

            // The load runs off the UI thread, so the box updates are queued onto the UI thread
            // through the button's BeginInvoke.
            Button btnToWrite = (Button)Controls.Find("button_Exe", true)[0];
            btnToWrite.BeginInvoke(new EventHandler(delegate
            {
                for (int index = 0; index < otpLength; index++)
                {
                    TextBox temp = (TextBox)Controls.Find("textBox" + index.ToString("X2"), true)[0];

                    if (temp != null)
                    {
                        // Each byte is shown as two uppercase hex digits.
                        temp.Text = otpData[index].ToString("X2");
                        // Any byte other than FF counts as already programmed and is locked, so
                        // Button_Exe_Click skips it; FF bytes stay editable.
                        if (temp.Text != "FF")
                        {
                            temp.ReadOnly = true;
                        }
                    }
                }
            }));
        }

    }
}
