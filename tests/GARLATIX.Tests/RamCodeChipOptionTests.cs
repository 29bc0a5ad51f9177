/*
 * Checks option-word behaviour of RAM-code parts through the shared Rig: a read lock that blocks
 * readback until programming erases it, the crystal choice passed to the RAM code, the disorder
 * value written into the option word at 0x418, and the PCROP dialog of HC32M458/HC32M413. Each
 * test blanks the chip, selects a part, runs jobs through the main form or the PCROP051 dialog,
 * and then checks the simulated chip's option words and memory.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GARLATIX.Tests
{
    /// <summary>
    /// The read-protected, crystal-clocked and 0x418-option-word RAM-code chips, and PCROP on HC32M458.
    /// </summary>
    [Collection("rig")]
    public class RamCodeChipOptionTests
    {
        readonly Rig rig;
        // 0x418..0x41F stays blank: the F460 group writes its option word there before the image
        readonly byte[] a = Rig.Pattern(700, 3), b = Rig.Pattern(300, 4);

        /// <summary>
        /// Unlike LChipTests, this only blanks the chip and leaves its command log alone, because
        /// no test here reads that log.
        /// </summary>
        public RamCodeChipOptionTests(Rig rig)
        {
            this.rig = rig;
            rig.Fresh();
        }

        string Image()
        {
            return rig.Hex("image2", Rig.Seg(0, a), Rig.Seg(0x2000, b));
        }

        void AssertImage()
        {
            Assert.Equal(a, rig.Memory(0, a.Length));
            Assert.Equal(b, rig.Memory(0x2000, b.Length));
        }

        /// <summary>
        /// A locked chip: read back ends in RunErrorDisplay; Program decrypts (erases), which lifts the lock.
        /// </summary>
        [Theory]
        [InlineData("HC32A136")]
        [InlineData("HC32L110x6xx/HC32F005x6xx")]
        public void ProtectedChipIsRefusedOnReadBackAndUnlockedByProgram(string mcu)
        {
            // The lock is set before Select, so the chip is already protected before the form
            // touches it.
            rig.Chip.Options["LOCK"] = 1;
            rig.Select(mcu);
            string back = Path.Combine(rig.Dir, "locked.bin");
            string log = rig.ReadBack(back);
            Assert.Contains("MCU Flash被加密！", log);
            Assert.Contains("操作失败！", log);
            // A refused readback must leave no file behind; ReadBack deletes any earlier one, so
            // this check cannot pass on a stale file.
            Assert.False(File.Exists(back));
            // After the failure the upload button has to be usable again.
            Assert.True(rig.On(() => rig.Form.button_Upload.Enabled));
            Assert.Contains("校验成功", rig.Program(Image()));
            // Programming erases the chip, which clears LOCK back to 0, and the image must then
            // match.
            Assert.Equal(0u, rig.Chip.Option("LOCK"));
            AssertImage();
        }

        [Fact]
        public void CrystalChoiceReachesTheRamCode()
        {
            rig.Select("HC32L15xx8");
            // On this part the crystal frequency is picked in the baud-rate combo; the chosen
            // 12MHz must reach the chip as 12000000 in RAMPARAM.
            rig.On(() => rig.Form.comboBox_BaudRate.SelectedItem = "12MHz");
            Assert.Contains("校验成功", rig.Program(Image()));
            Assert.Equal(12000000u, rig.Chip.Option("RAMPARAM"));
            Assert.Equal(230400u, rig.Chip.Rate);
        }

        [Fact]
        public void DisorderValueGoesToTheOptionWordAt0x418()
        {
            rig.Select("HC32F460xCxx");
            rig.On(() => rig.Form.textBox_Disorder.Text = "A55A");
            Assert.Contains("校验成功", rig.Program(Image()));
            // The typed value A55A ends up at 0x41C as 5A A5, low byte first, and 0x41E..0x41F
            // stay blank.
            Assert.Equal(new byte[] { 0x63, 0x78, 0x77, 0x40, 0x5A, 0xA5, 0xFF, 0xFF }, rig.Memory(0x418, 8));
            // The run must also have written a CHECKSUM option on the chip.
            Assert.True(rig.Chip.Options.ContainsKey("CHECKSUM"));
            AssertImage();
        }

        PCROP051 OpenPcrop()
        {
            // The log is cleared before the dialog opens, so later log checks see only this
            // dialog's output.
            rig.On(() => rig.Form.richTextBox_Log.Clear());
            rig.Form.BeginInvoke((System.Action)(() => rig.Form.button_PCROP.PerformClick()));
            return rig.Dialog<PCROP051>();
        }

        /// <summary>
        /// Posted with BeginInvoke so a message box raised by the click does not block the test
        /// thread.
        /// </summary>
        void Click(Form form, string button)
        {
            form.BeginInvoke((System.Action)(() => ((Button)form.Controls[button]).PerformClick()));
        }

        void Sectors(Form form, string begin, string end)
        {
            rig.On(() =>
            {
                form.Controls["textBox_BeginSec"].Text = begin;
                form.Controls["textBox_EndSec"].Text = end;
            });
        }

        /// <summary>
        /// Refused: sector 0, and an empty end sector.
        /// </summary>
        [Theory]
        [InlineData("HC32M458/HC32F436")]
        [InlineData("HC32M413")]
        public void PcropIsCreatedRefusedAtSector0OrWithoutEndAndDeleted(string mcu)
        {
            rig.Select(mcu);
            PCROP051 dialog = OpenPcrop();
            // Two inputs are refused: a begin sector of 0, and a blank end sector.
            foreach (string[] refused in new[] { new[] { "0", "5" }, new[] { "1", "" } })
            {
                Sectors(dialog, refused[0], refused[1]);
                Click(dialog, "button_PCROPCreate");
                Form box = null;
                // The refusal is shown in a form with that title; the test polls the open forms
                // for up to 10 s to find it.
                Rig.Wait(() => (box = rig.On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "数据格式错误！！！"))) != null, 10000);
                // Setting DialogResult on a form shown modally closes it, which stands in for the
                // user pressing OK.
                rig.On(() => box.DialogResult = DialogResult.OK);
                Rig.Wait(() => rig.On(() => !box.Visible), 10000);
                // A refused create must not have set PCROP_EN on the chip.
                Assert.False(rig.Chip.Options.ContainsKey("PCROP_EN"));
            }
            Sectors(dialog, "3", "9");
            Click(dialog, "button_PCROPCreate");
            Rig.Wait(() => !rig.Form.Busy);
            // Sectors 3 to 9 are accepted and stored as PCROP_EN 1, PCROP_BS 3 and PCROP_ES 9.
            Assert.Equal(new uint[] { 1, 3, 9 }, new[] { "PCROP_EN", "PCROP_BS", "PCROP_ES" }.Select(rig.Chip.Option));

            dialog = OpenPcrop();
            // Reopening the dialog shows the stored begin sector, and create stays disabled while
            // a range exists.
            Assert.Equal("3", rig.On(() => dialog.Controls["textBox_BeginSec"].Text));
            Assert.False(rig.On(() => dialog.Controls["button_PCROPCreate"].Enabled));
            Click(dialog, "button_PCROPDelte");
            Rig.Wait(() => !rig.Form.Busy);
            // Deleting sets PCROP_EN back to 0 rather than removing the option.
            Assert.Equal(0u, rig.Chip.Option("PCROP_EN"));
        }
    }
}
