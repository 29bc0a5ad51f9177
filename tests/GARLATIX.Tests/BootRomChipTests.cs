/*
 * Drives the main form against the simulated chip for the boot-ROM chip families. Each test picks
 * a chip model, presets the simulated chip's memory or option words, runs one job, and checks both
 * the log text and the chip's resulting state. The shared Rig is reset in the constructor, which
 * xUnit runs before every test. Jobs that open a dialog go through Through, which starts the click
 * on the UI thread, answers the dialog from the test thread and waits for the form to stop being
 * busy. Image builds the expected flash that read-back files are compared with.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GARLATIX.Tests
{
    /// <summary>
    /// The boot-ROM chips (no RAM helper, or one loaded through the boot ROM): program and read
    /// back, page checksums, the OTP dialog, HC32F175's PCROP dialog and a protected chip.
    /// </summary>
    [Collection("rig")]
    public class BootRomChipTests
    {
        readonly Rig rig;

        public BootRomChipTests(Rig rig)
        {
            this.rig = rig;
            // xUnit builds a new instance for each test, so this runs before every test.
            rig.Fresh();
        }

        /// <summary>
        /// Clicks the button, hands the dialog that it opens to answer (on this thread), and
        /// returns the log once the job has ended.
        /// </summary>
        string Through<T>(Button button, Action<T> answer) where T : Form
        {
            // Clearing first makes the returned text hold only this job's lines.
            rig.On(() => rig.Form.richTextBox_Log.Clear());
            // BeginInvoke queues the click instead of running it, because the click opens a modal
            // dialog and a synchronous call would not return until that dialog closed, leaving the
            // test no chance to answer it.
            rig.Form.BeginInvoke((Action)(() => button.PerformClick()));
            T dialog = null;
            // Polls on the UI thread for any open form of type T other than the main window; the
            // assignment inside the condition keeps the form that was found for answer.
            Rig.Wait(() => (dialog = rig.On(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f != rig.Form))) != null, 10000);
            answer(dialog);
            // Waiting on Busy means the log is read after the whole job has ended, not just after
            // the dialog closed.
            Rig.Wait(() => !rig.Form.Busy);
            // Mono's MessageBox never disposes its form, which stays owned by the main window and,
            // finalized at unload, throws from the finalizer thread
            rig.On(() => dialog.Dispose());
            return rig.Log();
        }

        static Control Find(Form form, string name)
        {
            // Searches nested controls too; a missing name throws and so fails the test.
            return form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// The chip's flash as the programmed image leaves it (erased bytes 0xFF).
        /// </summary>
        static byte[] Image(int size, params (int addr, byte[] data)[] segs)
        {
            // Every byte starts at 0xFF, as an erased chip reads, and segments are copied in
            // order, so a later overlapping segment wins.
            byte[] flash = Enumerable.Repeat((byte)0xFF, size).ToArray();
            foreach (var seg in segs)
            {
                seg.data.CopyTo(flash, seg.addr);
            }
            return flash;
        }

        [Theory]
        [InlineData("HC32F052/HC32A052")]
        [InlineData("HC32F002x4xx")]
        [InlineData("HC32F175")]
        [InlineData("HC32F420")]
        [InlineData("HC32L18xxAxx/HC32L16xxAxx")]
        [InlineData("HC32L18xxCxx/HC32L16xxCxx")]
        [InlineData("HC32x19xxCxx")]
        [InlineData("HC32x07xxAxx/HC32x17xxAxx")]
        public void ProgramsAndReadsBack(string mcu)
        {
            rig.Select(mcu);
            // lengths that none of the pads (4, 8, 16 bytes) divides
            byte[] a = Rig.Pattern(701, 1), b = Rig.Pattern(299, 2);
            string log = rig.Program(rig.Hex("image", Rig.Seg(0, a), Rig.Seg(0x2000, b)));
            Assert.Contains("校验成功", log);
            Assert.Matches(@"连接时间\d+[.,]\d+秒", log);
            string back = Path.Combine(rig.Dir, "back.bin");
            log = rig.ReadBack(back);
            Assert.Contains("读取成功", log);
            byte[] flash = File.ReadAllBytes(back);
            // The comparison spans the whole read-back length, so the gap between the segments and
            // everything past 0x2000 + 299 must read erased.
            Assert.Equal(Image(flash.Length, (0, a), (0x2000, b)), flash);
        }

        [Theory]
        [InlineData("HC32F175", 1024)]
        [InlineData("HC32L18xxAxx/HC32L16xxAxx", 256)]
        [InlineData("HC32L18xxCxx/HC32L16xxCxx", 512)]
        public void LogsPageChecksums(string mcu, int pages)
        {
            rig.Select(mcu);
            byte[] a = Rig.Pattern(4700, 3);
            Assert.Contains("校验成功", rig.Program(rig.Hex("sums", Rig.Seg(0x100, a))));
            byte[] flash = Image(pages * 512, (0x100, a));
            // Adds the bytes of pages first through last, 512 bytes each, into a 32-bit hex
            // string; sum(5, 8) adds bytes 2560 to 4607. The 4700-byte pattern at 0x100 ends at
            // byte 4955, inside page 9, so pages 0, 3 and 5 to 8 all hold pattern bytes.
            Func<int, int, string> sum = (first, last) => "0x" + flash.Skip(first * 512).Take((last - first + 1) * 512).Aggregate(0u, (s, x) => s + x).ToString("X8");

            string log = Through<CheckSum>(rig.Form.button_CheckSum, d => rig.On(() => d.Button_CheckSum.PerformClick()));
            Assert.Contains("全片校验和：" + sum(0, pages - 1), log);
            // 0x0007F800 is 2048 × 255, i.e. 2048 erased bytes, logged only for HC32F175.
            Assert.Equal(mcu == "HC32F175", log.Contains("DataFlash校验和：0x0007F800"));

            log = Through<CheckSum>(rig.Form.button_CheckSum, d => rig.On(() =>
            {
                // Mixes single pages, an entry too large for a 32-bit integer, a range, and the
                // page number just past the last page.
                Find(d, "TextBox_CheckSum").Text = "0,3,99999999999,5-8," + pages;
                d.Button_CheckSum.PerformClick();
            }));
            Assert.Contains("第0页校验和：" + sum(0, 0), log);
            Assert.Contains("第3页校验和：" + sum(3, 3), log);
            Assert.Contains("第5-8页校验和：" + sum(5, 8), log);
            // HC32F175 sums a page past its end (erased), the others skip it
            Assert.Equal(mcu == "HC32F175", log.Contains("第" + pages + "页校验和：0x0001FE00"));
        }

        [Theory]
        [InlineData("HC32F002x4xx")]
        [InlineData("HC32F420")]
        [InlineData("HC32F052/HC32A052")]
        public void WritesOtpBytes(string mcu)
        {
            rig.Select(mcu);
            const uint otp = 0x00100C00;
            // Takes the same lock that Handle holds on Memory, since the simulated chip serves
            // requests from its own thread.
            lock (rig.Chip.Memory)
            {
                // Marks offsets 1 and 31 as already written; 0x00 at offset 31 still differs from
                // the erased 0xFF.
                rig.Chip.Memory[otp + 1] = 0x12;
                rig.Chip.Memory[otp + 31] = 0x00;
            }
            string log = Through<OTPForm>(rig.Form.button_OTP, d =>
            {
                Func<int, TextBox> box = i => (TextBox)Find(d, "textBox" + i.ToString("X2"));
                // Box 31 filling in shows the dialog has finished reading the OTP area.
                Rig.Wait(() => rig.On(() => box(31).Text) != "", 10000);
                rig.On(() =>
                {
                    Assert.Equal("12", box(1).Text);
                    Assert.True(box(1).ReadOnly && box(31).ReadOnly);
                    Assert.False(box(0).ReadOnly || box(2).ReadOnly);
                    Assert.Equal("FF", box(2).Text);
                    box(0).Text = "A5";
                    box(2).Text = "3C";
                    box(3).Text = "";
                    ((Button)Find(d, "button_Exe")).PerformClick();
                });
            });
            Assert.Contains("写OTP成功！", log);
            // Offsets 0 and 2 took the new values, 1 kept its preset, and 3, left empty, stayed
            // erased.
            Assert.Equal(new byte[] { 0xA5, 0x12, 0x3C, 0xFF }, rig.Memory(otp, 4));
            Assert.Equal(0x00, rig.Chip.Peek(otp + 31));
        }

        [Fact]
        public void OtpWriteThatFailsIsNotReportedAsWritten()
        {
            rig.Select("HC32F002x4xx");
            string log = Through<OTPForm>(rig.Form.button_OTP, d =>
            {
                Rig.Wait(() => rig.On(() => Find(d, "textBox1F").Text) != "", 10000);
                rig.On(() =>
                {
                    // the cable is pulled
                    rig.Form.SerialPort_Communiction.Close();
                    Find(d, "textBox00").Text = "A5";
                    ((Button)Find(d, "button_Exe")).PerformClick();
                });
            });
            Assert.Contains("WriteL022", log);
            Assert.DoesNotContain("写OTP成功！", log);
            // The port was closed before the write, so the first OTP byte still reads erased.
            Assert.Equal(0xFF, rig.Chip.Peek(0x00100C00));
        }

        [Fact]
        public void DeletesF175Pcrop()
        {
            rig.Select("HC32F175");
            // With protection enabled over sectors 10 to 20, the dialog must show those bounds and
            // disable creating another area.
            rig.Chip.Options["PCROP_BS"] = 10;
            rig.Chip.Options["PCROP_ES"] = 20;
            rig.Chip.Options["PCROP_EN"] = 1;
            Through<PCROP051>(rig.Form.button_PCROP, d => rig.On(() =>
            {
                Assert.Equal("10", Find(d, "textBox_BeginSec").Text);
                Assert.Equal("20", Find(d, "textBox_EndSec").Text);
                Assert.False(Find(d, "button_PCROPCreate").Enabled);
                ((Button)Find(d, "button_PCROPDelte")).PerformClick();
            }));
            Assert.Equal(0u, rig.Chip.Option("PCROP_EN"));
        }

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void AsksBeforeErasingAProtectedChip(DialogResult answer)
        {
            bool yes = answer == DialogResult.Yes;
            rig.Select("HC32F002x4xx");
            rig.Chip.Options["LOCK"] = 1;
            // A zero at address 0 makes the chip non-blank, so after a No the byte shows nothing
            // was erased.
            rig.Chip.Memory[0] = 0x00;
            byte[] a = Rig.Pattern(300, 4);
            rig.On(() => rig.Form.OpenTargetFile(rig.Hex("locked", Rig.Seg(0, a))));
            // Through<Form> takes the first form other than the main window, here the question
            // box; setting DialogResult closes it with that answer.
            string log = Through<Form>(rig.Form.button_Program, box => rig.On(() => box.DialogResult = answer));
            Assert.Equal(yes, log.Contains("校验成功"));
            // Yes leads to an erase, which on the simulated chip removes LOCK so it reads 0; No
            // leaves it at 1.
            Assert.Equal(yes ? 0u : 1u, rig.Chip.Option("LOCK"));
            Assert.Equal(yes ? a : new byte[] { 0x00 }, rig.Memory(0, yes ? a.Length : 1));
            const string refused = "MCU Flash被加密，已取消";
            Assert.Equal(!yes, log.Contains(refused));
            Assert.True(yes || rig.On(() =>
            {
                // Selecting the message lets SelectionColor report the colour it was written in.
                rig.Form.richTextBox_Log.Select(log.IndexOf(refused), refused.Length);
                return rig.Form.richTextBox_Log.SelectionColor == Color.Red;
            }));
        }
    }
}
