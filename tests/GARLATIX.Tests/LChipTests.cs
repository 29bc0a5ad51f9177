/*
 * Tests the HC32L021, HC32L031 and HC32L12xxAxx parts against the simulated chip through the
 * shared Rig. Each test picks a part and the instruction-set box through Select. It then drives
 * the main form or a dialog the way a user would, and reads the outcome from the form's log, the
 * chip's memory and option words, and the chip's command log. AssertSet filters that command log
 * and clears it, so every later call inspects only the commands sent since the previous one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GARLATIX.Tests
{
    /// <summary>
    /// HC32L021, HC32L031 and HC32L12xxAxx: the L and LS instruction sets, checksums, lock-only
    /// runs and HC32L031's PCROP dialog.
    /// </summary>
    [Collection("rig")]
    public class LChipTests
    {
        readonly Rig rig;

        /// <summary>
        /// The one Rig is shared by every test class in the "rig" collection, so each test starts
        /// by blanking the chip's memory and options and emptying its command log; the log is
        /// cleared under the same lock that AssertSet uses.
        /// </summary>
        public LChipTests(Rig rig)
        {
            this.rig = rig;
            rig.Fresh();
            lock (rig.Chip.Log)
            {
                rig.Chip.Log.Clear();
            }
        }

        /// <summary>
        /// Rig.Select resets the job checkboxes and turns LS off, so the LS box has to be set after
        /// it.
        /// </summary>
        void Select(string mcu, bool ls)
        {
            rig.Select(mcu);
            rig.On(() => rig.Form.checkBox_LS.Checked = ls);
        }

        /// <summary>
        /// Every command after the connect went over the chosen instruction set.
        /// </summary>
        void AssertSet(bool ls)
        {
            string[] log;
            lock (rig.Chip.Log)
            {
                // A line counts as a command only if it contains "cmd "; "cmd 01" lines are left
                // out so the connect is not judged against the chosen set.
                log = rig.Chip.Log.Where(l => l.Contains("cmd ") && !l.Contains("cmd 01")).ToArray();
                // Clearing here means the next AssertSet call sees only the commands of the job
                // that follows.
                rig.Chip.Log.Clear();
            }
            // An empty filtered log fails too, so a job that sent no commands cannot pass
            // vacuously.
            Assert.NotEmpty(log);
            // Each command line must start with "LS " exactly when ls is true; with ls false, any
            // "LS " line fails.
            Assert.All(log, l => Assert.Equal(ls, l.StartsWith("LS ")));
        }

        /// <summary>
        /// Writes straight into the simulated flash, under the lock that Rig.Memory and Fresh also
        /// take.
        /// </summary>
        void Preload(uint addr, byte[] data)
        {
            lock (rig.Chip.Memory)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    rig.Chip.Memory[addr + (uint)i] = data[i];
                }
            }
        }

        [Theory]
        [InlineData("HC32L021", false)]
        [InlineData("HC32L031", false)]
        [InlineData("HC32L031", true)]
        [InlineData("HC32L12xxAxx", false)]
        [InlineData("HC32L12xxAxx", true)]
        public void ProgramsAndReadsBack(string mcu, bool ls)
        {
            Select(mcu, ls);
            // The two segments are 1001 bytes at 0 and 4 bytes at 0x4010, with different seeds, so
            // a swapped or shifted segment shows up as a mismatch.
            byte[] a = Rig.Pattern(1001, 3), b = Rig.Pattern(77, 4);
            string log = rig.Program(rig.Hex("l", Rig.Seg(0, a), Rig.Seg(0x4010, b)));
            Assert.Contains("校验成功", log);
            // The pattern accepts either a point or a comma before the decimals, since the Rig
            // runs under a culture that writes a decimal comma.
            Assert.Matches(@"连接时间\d+[.,]\d+秒", log);
            AssertSet(ls);
            string back = Path.Combine(rig.Dir, "l.bin");
            Assert.Contains("读取成功", rig.ReadBack(back));
            AssertSet(ls);
            // The expected file covers the whole flash, 0x200 bytes per page times the part's
            // PageCount (held as a string), filled with 0xFF outside the two segments; a readback
            // that is shorter, longer or not blank outside the segments fails.
            byte[] flash = Enumerable.Repeat((byte)0xFF, 0x200 * int.Parse(rig.Form.SelectedMCU.PageCount)).ToArray();
            a.CopyTo(flash, 0);
            b.CopyTo(flash, 0x4010);
            Assert.Equal(flash, File.ReadAllBytes(back));
        }

        [Theory]
        [InlineData("HC32L021", false)]
        [InlineData("HC32L031", false)]
        [InlineData("HC32L031", true)]
        [InlineData("HC32L12xxAxx", false)]
        [InlineData("HC32L12xxAxx", true)]
        public void ChecksumsPages(string mcu, bool ls)
        {
            Select(mcu, ls);
            // The image is 0x200*9-5 = 4603 bytes, so it fills pages 0 to 8 except the last 5
            // bytes of page 8, which stay blank.
            byte[] image = Rig.Pattern(0x200 * 9 - 5, 9);
            Preload(0, image);
            // Sums every byte of the page range as an unsigned 32-bit total, counting 0xFF past
            // the image's end, and formats it as "0x" plus 8 hex digits; sum(5, 8) covers bytes
            // 0xA00 to 0x11FF, including the 5 blank bytes.
            Func<int, int, string> sum = (first, last) => "0x" + Enumerable.Range(first * 0x200, (last - first + 1) * 0x200)
                .Aggregate(0u, (s, i) => s + (i < image.Length ? image[i] : 0xFFu)).ToString("X8");
            int pages = int.Parse(rig.Form.SelectedMCU.PageCount);
            // An empty page list asks for the whole chip, so the expected sum runs from page 0 to
            // PageCount-1.
            Assert.Contains("全片校验和：" + sum(0, pages - 1), CheckSum(""));
            AssertSet(ls);
            // a page number past the uint range is skipped
            string log = CheckSum("0,3,99999999999,5-8");
            Assert.Contains("第0页校验和：" + sum(0, 0), log);
            Assert.Contains("第3页校验和：" + sum(3, 3), log);
            Assert.Contains("第5-8页校验和：" + sum(5, 8), log);
            AssertSet(ls);
        }

        /// <summary>
        /// What a user does: the CheckSum button, the page list, OK.
        /// </summary>
        string CheckSum(string pages)
        {
            // The click is only posted, so the test thread does not wait on it; the dialog is then
            // found by polling the open forms.
            rig.Form.BeginInvoke((Action)(() => rig.Form.button_CheckSum.PerformClick()));
            CheckSum dialog = rig.Dialog<CheckSum>();
            // Run clears the log, posts the action and returns the log once the job has finished.
            return rig.Run(() =>
            {
                dialog.Controls["TextBox_CheckSum"].Text = pages;
                dialog.Button_CheckSum.PerformClick();
            });
        }

        [Theory]
        [InlineData("HC32L021", false)]
        [InlineData("HC32L031", false)]
        [InlineData("HC32L031", true)]
        public void LocksOnly(string mcu, bool ls)
        {
            Select(mcu, ls);
            byte[] image = Rig.Pattern(600, 5);
            // Data is preloaded at 0x200 so the test can tell whether the lock-only run left flash
            // untouched.
            Preload(0x200, image);
            rig.On(() =>
            {
                // With erase, blank check and program off and only encrypt on, the run must do
                // nothing but set the lock.
                rig.Form.CheckBox_Erase.Checked = rig.Form.CheckBox_BlankCheck.Checked = rig.Form.CheckBox_Program.Checked = false;
                rig.Form.CheckBox_Encrypt.Checked = true;
            });
            Assert.Contains("加密成功", rig.Run(() => rig.Form.button_Program.PerformClick()));
            Assert.Equal(1u, rig.Chip.Option("LOCK"));
            Assert.Equal(image, rig.Memory(0x200, image.Length));
            // The chip log must have no erase lines and no cmd 06 or cmd 86 lines, which together
            // with the unchanged memory shows that flash was never written.
            Assert.DoesNotContain(rig.Chip.Log, l => l.Contains("cmd 06") || l.Contains("cmd 86") || l.StartsWith("erase"));
            AssertSet(ls);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SetsAndResetsPcrop(bool ls)
        {
            Select("HC32L031", ls);
            PCROP dialog = OpenPcrop();
            rig.On(() =>
            {
                // On a blank chip the reset button starts out disabled.
                Assert.False(dialog.Controls["button_PCROPReSet"].Enabled);
                ((TrackBar)dialog.Controls["trackBar_OTP"]).Value = 1;
                ((TrackBar)dialog.Controls["trackBar_PCROP"]).Value = 2;
                ((Button)dialog.Controls["button_PCROPSet"]).PerformClick();
            });
            // The dialog buttons start a job without going through Run, so the test waits for Busy
            // to clear itself.
            Rig.Wait(() => !rig.Form.Busy);
            Assert.Equal(1u, rig.Chip.Option("OTP"));
            Assert.Equal(0xF000u, rig.Chip.Option("PCROP"));
            AssertSet(ls);

            dialog = OpenPcrop();
            rig.On(() =>
            {
                // Reopening the dialog must show the stored settings: the OTP value, the sector
                // range that matches the stored PCROP value, and a disabled set button.
                Assert.Equal(1, ((TrackBar)dialog.Controls["trackBar_OTP"]).Value);
                Assert.Equal("Sector 112-119", dialog.Controls["label_PCROPVal"].Text);
                Assert.False(dialog.Controls["button_PCROPSet"].Enabled);
                ((Button)dialog.Controls["button_PCROPReSet"]).PerformClick();
            });
            Rig.Wait(() => !rig.Form.Busy);
            Assert.Contains(rig.Chip.Log, l => l == "reset L050");
            AssertSet(ls);
            // After the reset job ends, the main form's PCROP button must be enabled again.
            Assert.True(rig.On(() => rig.Form.button_PCROP.Enabled));
        }

        PCROP OpenPcrop()
        {
            // Posted rather than invoked, for the same reason as in CheckSum; the returned dialog
            // is the first open PCROP form.
            rig.Form.BeginInvoke((Action)(() => rig.Form.button_PCROP.PerformClick()));
            return rig.Dialog<PCROP>();
        }
    }
}
