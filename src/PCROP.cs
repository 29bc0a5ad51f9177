/*
 * Dialog over two values held on MainForm.MainForm1, flashOtp and flashPcrop, shown on track bars
 * limited to 0–2 and 0–14. Load copies both values in and locks each one that is nonzero. Set
 * writes only the unlocked nonzero levels, and Reset reconnects and runs a queue and chip-reset
 * sequence. A nonzero return from any MainForm call stops the handler and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GARLATIX
{
    public partial class PCROP : Form
    {
        public PCROP()
        {
            InitializeComponent();
        }

        private void PCROP_Load(object sender, EventArgs e)
        {
            trackBar_OTP.Value = MainForm.MainForm1.flashOtp;
            trackBar_PCROP.Value = MainForm.MainForm1.flashPcrop;
            label_OTPVal.Text = trackBar_OTP.Value.ToString();
            // Level n covers 4n sectors ending at 119: n=1 gives "Sector 116-119", n=14 gives
            // "Sector 64-119".
            label_PCROPVal.Text = trackBar_PCROP.Value == 0 ? "0" : "Sector " + (120 - trackBar_PCROP.Value * 4) + "-119";
            bool otpSet = trackBar_OTP.Value != 0;
            bool pcropSet = trackBar_PCROP.Value != 0;
            trackBar_OTP.Enabled = !otpSet;
            trackBar_PCROP.Enabled = !pcropSet;
            // Set stays usable while either level is still 0, and Reset only once at least one is
            // nonzero.
            button_PCROPSet.Enabled = !otpSet | !pcropSet;
            button_PCROPReSet.Enabled = otpSet | pcropSet;
        }

        private void trackBar_OTP_Scroll(object sender, EventArgs e)
        {
            label_OTPVal.Text = trackBar_OTP.Value.ToString();
        }

        private void trackBar_PCROP_Scroll(object sender, EventArgs e)
        {
            label_PCROPVal.Text = trackBar_PCROP.Value == 0 ? "0" : "Sector " + (120 - trackBar_PCROP.Value * 4) + "-119";
        }

        private void button_PCROPReSet_Click(object sender, EventArgs e)
        {
            // The port speed switches to the selected MCU's bootloader rate before connecting.
            MainForm.MainForm1.SerialPort_Communiction.BaudRate = MainForm.MainForm1.SelectedMCU.BootloaderBaudrate;
            if (MainForm.MainForm1.ConnectL031CMD() != 0) return;
            if (!MainForm.MainForm1.rxtxS)
            {
                if (MainForm.MainForm1.Queue(5) != 0) return;
                if (MainForm.MainForm1.ChipReset() != 0) return;
            }
            else
            {
                if (MainForm.MainForm1.QueueS(5) != 0) return;
                if (MainForm.MainForm1.ChipResetS() != 0) return;
            }
            Close();
        }

        private void button_PCROPSet_Click(object sender, EventArgs e)
        {
            // rxtxS picks between two parallel sets of MainForm calls; OTP is written before
            // PCROP, and an OTP failure skips the PCROP write.
            if (!MainForm.MainForm1.rxtxS)
            {
                if (trackBar_OTP.Value != 0 && trackBar_OTP.Enabled) { if (MainForm.MainForm1.SetOTPL050((byte)trackBar_OTP.Value) != 0) return; }
                // The mask keeps 18 bits shifted left by 14−n, then the cast keeps the low 16: n=2
                // gives 0x3F000, stored as 0xF000; n=14 gives 0xFFFF.
                if (trackBar_PCROP.Value != 0 && trackBar_PCROP.Enabled) { UInt16 pcrop = (UInt16)((0x3FFFF << (14 - trackBar_PCROP.Value)) & 0x3FFFF); if (MainForm.MainForm1.SetPCROPL050(pcrop) != 0) return; }
            }
            else
            {
                if (trackBar_OTP.Value != 0 && trackBar_OTP.Enabled) { if (MainForm.MainForm1.SetOTPL050S((byte)trackBar_OTP.Value) != 0) return; }
                if (trackBar_PCROP.Value != 0 && trackBar_PCROP.Enabled) { UInt16 pcrop = (UInt16)((0x3FFFF << (14 - trackBar_PCROP.Value)) & 0x3FFFF); if (MainForm.MainForm1.SetPCROPL050S(pcrop) != 0) return; }
            }
            Close();
        }

        private void PCROP_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every close, including after Set or Reset: RTS and DTR go high, Delay(10),
            // then both go low.
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = true;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = true;
            MainForm.MainForm1.Delay(10);
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = false;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = false;
            MainForm.MainForm1.button_PCROP.Enabled = true;
        }
    }
}
