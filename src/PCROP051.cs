/*
 * Dialog that creates or deletes a begin–end sector range, picking MainForm.MainForm1 calls by
 * exact match on SelectedMCU.MCUName. Load fills the two decimal boxes from pcropBS and pcropES
 * and decides which buttons and boxes are usable. Create checks the range against the model's
 * limit and calls the matching create method, after an M056PCROPPre or M036PCROPPre call where
 * that branch has one; Delete mirrors this. For any unmatched name the designer defaults stay:
 * read-only boxes showing 0000 and 1023, both buttons enabled.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GARLATIX
{
    public partial class PCROP051 : Form
    {
        public PCROP051()
        {
            InitializeComponent();
        }

        private void PCROP051_Load(object sender, EventArgs e)
        {
            UInt16 bs, es;
            bool pcropE;
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F175")
            {
                bs = MainForm.MainForm1.pcropBS;
                es = MainForm.MainForm1.pcropES;
                // For the first model, begin 0x3FF (1023) with end 0 means no range is set, and
                // the boxes then show 0 and 1023 instead.
                pcropE = !(bs == 0x3FF && es == 0);
                if (pcropE) { textBox_BeginSec.Text = bs.ToString(); textBox_EndSec.Text = es.ToString(); }
                else { textBox_BeginSec.Text = es.ToString(); textBox_EndSec.Text = bs.ToString(); }
                // Create stays disabled and the boxes read-only for this model, so here the dialog
                // can only delete.
                button_PCROPCreate.Enabled = false;
                button_PCROPDelte.Enabled = pcropE;
                textBox_BeginSec.ReadOnly = textBox_EndSec.ReadOnly = true;
            }
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32M458/HC32F436" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32M413" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32F431")
            {
                bs = MainForm.MainForm1.pcropBS;
                es = MainForm.MainForm1.pcropES;
                // The three names here use a separate enable flag, and the boxes are editable only
                // while no range is set.
                pcropE = MainForm.MainForm1.pcropEn;
                textBox_BeginSec.Text = bs.ToString();
                textBox_EndSec.Text = es.ToString();
                button_PCROPCreate.Enabled = !pcropE;
                button_PCROPDelte.Enabled = pcropE;
                textBox_BeginSec.ReadOnly = textBox_EndSec.ReadOnly = pcropE;
            }
        }

        private void button_PCROPCreate_Click(object sender, EventArgs e)
        {
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F175")
            {
                UInt16 bs = 0x3ff, es = 0;
                // A failed parse keeps the defaults, and a failure on the begin box also skips the
                // end box: bs 1023, es 0, which bs > es rejects; text above 65535 such as 99999
                // also throws.
                try { bs = Convert.ToUInt16(textBox_BeginSec.Text, 10); es = Convert.ToUInt16(textBox_EndSec.Text, 10); } catch { }
                if (bs > 0x3ff || bs > es) { MessageBox.Show("数据格式错误", "数据格式错误！！！", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
                MainForm.MainForm1.CreatePcropM051(bs, es);
                Close();
            }
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32M458/HC32F436")
            {
                UInt16 bs = 0, es = 0;
                try { bs = Convert.ToUInt16(textBox_BeginSec.Text, 10); es = Convert.ToUInt16(textBox_EndSec.Text, 10); } catch { }
                // Defaults of 0 mean any failed parse is rejected here or on the next check; e.g.
                // begin 10, end 5 fails the end check.
                if (bs == 0 || bs > 511) { MessageBox.Show("保护起始扇区：1-511", "数据格式错误！！！", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
                if (bs > es || es > 511) { MessageBox.Show("保护结束扇区：保护起始扇区-511", "数据格式错误！！！", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
                // This model calls M056PCROPPre before CreatePcropM056; the two-name branch below
                // makes the same create call after M036PCROPPre, with 255 in place of 511.
                MainForm.MainForm1.M056PCROPPre();
                MainForm.MainForm1.CreatePcropM056(bs, es);
                Close();
            }
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32M413" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32F431")
            {
                UInt16 bs = 0, es = 0;
                try { bs = Convert.ToUInt16(textBox_BeginSec.Text, 10); es = Convert.ToUInt16(textBox_EndSec.Text, 10); } catch { }
                // The else-if chain replaces the early returns used above, so Close runs only when
                // both checks pass.
                if (bs == 0 || bs > 255) { MessageBox.Show("保护起始扇区：1-255", "数据格式错误！！！", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
                else if (bs > es || es > 255) { MessageBox.Show("保护结束扇区：保护起始扇区-255", "数据格式错误！！！", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
                else
                {
                    MainForm.MainForm1.M036PCROPPre();
                    MainForm.MainForm1.CreatePcropM056(bs, es);
                    Close();
                }
            }
        }

        private void button_PCROPDelte_Click(object sender, EventArgs e)
        {
            // Delete uses the same per-model pairing as Create, and Close runs even when no model
            // name matches.
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32F175") MainForm.MainForm1.DelPcropM051();
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32M458/HC32F436")
            {
                MainForm.MainForm1.M056PCROPPre();
                MainForm.MainForm1.DelPcropM056();
            }
            if (MainForm.MainForm1.SelectedMCU.MCUName == "HC32M413" || MainForm.MainForm1.SelectedMCU.MCUName == "HC32F431")
            {
                MainForm.MainForm1.M036PCROPPre();
                MainForm.MainForm1.DelPcropM056();
            }
            Close();
        }

        /// <summary>
        /// Shared by both sector boxes: only backspace and the digits '0' to '9' get through.
        /// </summary>
        private void textBox_BeginSec_KeyPress(object sender, KeyPressEventArgs e)
        {
            char c = Char.ToUpper(e.KeyChar);
            if (c == '\b') return;
            if (c >= '0' && c <= '9') return;
            // Marking the key handled keeps letters, symbols and other control characters out of
            // the box.
            e.Handled = true;
        }

        private void PCROP051_FormClosing(object sender, FormClosingEventArgs e)
        {
            // As in the PCROP dialog, every close pulses RTS and DTR high for Delay(10), drops
            // them, and re-enables button_PCROP.
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = true;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = true;
            MainForm.MainForm1.Delay(10);
            MainForm.MainForm1.SerialPort_Communiction.RtsEnable = false;
            MainForm.MainForm1.SerialPort_Communiction.DtrEnable = false;
            MainForm.MainForm1.button_PCROP.Enabled = true;
        }
    }
}
