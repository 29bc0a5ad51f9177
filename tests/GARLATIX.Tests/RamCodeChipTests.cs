/*
 * Runs programming and readback against every listed RAM-code part, then covers error paths on
 * HC32F4A0 and HC32F448: a locked chip, S-record and raw binary input, a missing file, and a port
 * with no chip behind it. All tests share one Rig through the "rig" collection and start from a
 * blank chip; Select resets the job options before each run. Results are judged from the form's
 * log text, the form's button states, the simulated chip's memory and options, and files read back
 * to disk.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GARLATIX.Tests
{
    [Collection("rig")]
    public class RamCodeChipTests
    {
        readonly Rig rig;

        public RamCodeChipTests(Rig rig)
        {
            this.rig = rig;
            rig.Fresh();
        }

        [Theory]
        [InlineData("HC32A448")]
        [InlineData("HC32A472xExx")]
        [InlineData("HC32A4A0")]
        [InlineData("HC32A4A8")]
        [InlineData("HC32F115")]
        [InlineData("HC32F120")]
        [InlineData("HC32F155")]
        [InlineData("HC32F160xAxx")]
        [InlineData("HC32F160xCxx")]
        [InlineData("HC32F334x8xx")]
        [InlineData("HC32F334xAxx")]
        [InlineData("HC32F336x8xx")]
        [InlineData("HC32F336xAxx")]
        [InlineData("HC32F431")]
        [InlineData("HC32F448")]
        [InlineData("HC32F448xAxx/HC32M441xAxx")]
        [InlineData("HC32F448xCxx/HC32M441xCxx")]
        [InlineData("HC32F467")]
        [InlineData("HC32F472xCxx")]
        [InlineData("HC32F472xExx")]
        [InlineData("HC32F4A0")]
        [InlineData("HC32F4A0xGxx")]
        [InlineData("HC32F4A0xIxx/HC32F4A2xIxx")]
        [InlineData("HC32F4A8")]
        [InlineData("HC32M120")]
        [InlineData("HC32M413")]
        [InlineData("HC32M423xAxx")]
        [InlineData("HC32M458/HC32F436")]
        [InlineData("HC32A136")]
        [InlineData("HC32L13xx8/HC32F030x8")]
        [InlineData("HC32M112")]
        [InlineData("HC32IV01J8TA")]
        [InlineData("HC32L110x4xx/HC32F003x4xx")]
        [InlineData("HC32L110x6xx/HC32F005x6xx")]
        [InlineData("HC32F146x8/HC32M140x8")]
        [InlineData("HC32F146xA/HC32M140xA")]
        [InlineData("HC32L15xx8")]
        [InlineData("HC32L15xxA")]
        [InlineData("HC32A460")]
        [InlineData("HC32D391")]
        [InlineData("HC32F460xCxx")]
        [InlineData("HC32F460xExx/HC32F45xxExx")]
        [InlineData("HCWB392")]
        public void ProgramsAndReadsBack(string mcu)
        {
            rig.Select(mcu);
            // 0x418..0x41F stays blank: the F460 group writes its option word there before the image
            byte[] a = Rig.Pattern(700, 1), b = Rig.Pattern(300, 2);
            // Segment a (700 bytes at 0) and segment b (300 bytes at 0x2000) come from different
            // seeds, so they differ from each other.
            string log = rig.Program(rig.Hex("image", Rig.Seg(0, a), Rig.Seg(0x2000, b)));
            Assert.Contains("校验成功", log);
            Assert.Matches(@"连接时间\d+[.,]\d+秒", log);
            Assert.Equal(a, rig.Memory(0, a.Length));
            Assert.Equal(b, rig.Memory(0x2000, b.Length));
            string back = Path.Combine(rig.Dir, "back.bin");
            Assert.Contains("读取成功", rig.ReadBack(back));
            // The readback file holds the whole flash image, so segment offsets in the file equal
            // chip addresses.
            byte[] flash = File.ReadAllBytes(back);
            Assert.Equal(a, flash.Take(a.Length));
            Assert.Equal(b, flash.Skip(0x2000).Take(b.Length));
            // Everything after b must read back blank; Pattern never produces 0xFF, so no pattern
            // byte can pass this check.
            Assert.True(flash.Skip(0x2000 + b.Length).All(x => x == 0xFF));
        }

        [Fact]
        public void LockedChipRefusesReadBackAndIsUnlockedByProgram()
        {
            rig.Select("HC32F4A0");
            // Encrypt is switched on, so the program run ends by setting LOCK, which the next
            // assertion checks.
            rig.On(() => rig.Form.CheckBox_Encrypt.Checked = true);
            string image = rig.Hex("image", Rig.Seg(0, Rig.Pattern(64, 3)));
            Assert.Contains("加密成功", rig.Program(image));
            Assert.Equal(1u, rig.Chip.Option("LOCK"));

            string back = Path.Combine(rig.Dir, "locked.bin");
            string log = rig.ReadBack(back);
            Assert.Contains("MCU Flash被加密！", log);
            Assert.DoesNotContain("读取成功", log);
            // ReadBack deleted any earlier file first, so the file's absence shows the refused
            // readback wrote nothing.
            Assert.False(File.Exists(back));
            // After the refusal the upload button must be enabled again.
            Assert.True(rig.On(() => rig.Form.button_Upload.Enabled));

            // the erase of the next run lifts the lock
            rig.On(() => rig.Form.CheckBox_Encrypt.Checked = false);
            Assert.Contains("校验成功", rig.Program(image));
            // The same path that was refused now reads back, showing the lock is gone.
            Assert.Contains("读取成功", rig.ReadBack(back));
        }

        [Fact]
        public void ProgramsSRecordsAndBinaryFiles()
        {
            rig.Select("HC32F448");
            byte[] s = Rig.Pattern(200, 4);
            // The S-record places its data at 0x1000, so the address must come from the records
            // themselves.
            Assert.Contains("校验成功", rig.Program(rig.Srec("image", 0x1000, s)));
            Assert.Equal(s, rig.Memory(0x1000, s.Length));

            byte[] bin = Rig.Pattern(333, 5);
            string file = Path.Combine(rig.Dir, "image.bin");
            File.WriteAllBytes(file, bin);
            Assert.Contains("校验成功", rig.Program(file));
            // A raw binary has no addresses, and the 333 bytes land at 0.
            Assert.Equal(bin, rig.Memory(0, bin.Length));
            // 0x1000 lies past the 333 bytes, and the erase that Select left on cleared the
            // earlier S-record data there.
            Assert.Equal(0xFF, rig.Chip.Peek(0x1000));
        }

        [Fact]
        public void MissingFileIsReportedAndNotProgrammed()
        {
            rig.Select("HC32F448");
            // Opening the missing path has to log an error at once, before any job runs.
            rig.On(() => rig.Form.OpenTargetFile(Path.Combine(rig.Dir, "missing.hex")));
            Assert.Contains("文件路径不正确或文件无效！", rig.Log());
            string log = rig.Run(() => rig.Form.button_Program.PerformClick());
            Assert.Contains("没有有效的目标文件", log);
            // The refused run must leave the first 64 bytes blank.
            Assert.True(rig.Memory(0, 64).All(x => x == 0xFF));
        }

        [Fact]
        public void SilentChipEndsTheJobAndFreesTheWindow()
        {
            rig.Select("HC32F448");
            // The shared port is saved so the finally block can put it back for later tests on the
            // same Rig.
            string port = rig.On(() => rig.Form.comboBox_Port.Text);
            // socat makes a pty pair where nothing listens on the far end, so the form's requests
            // get no answer.
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=/tmp/silent.tty pty,raw,echo=0") { UseShellExecute = false });
            try
            {
                // socat creates the link asynchronously; the test waits up to 5 s for it to
                // appear.
                Rig.Wait(() => File.Exists("/tmp/silent.tty"), 5000);
                rig.On(() => rig.Form.comboBox_Port.Text = "/tmp/silent.tty");
                string log = rig.Program(rig.Hex("image", Rig.Seg(0, Rig.Pattern(16, 6))));
                // The job must end with the no-response message instead of hanging, and must free
                // the program button.
                Assert.Contains("ConnectL032：芯片无应答", log);
                Assert.True(rig.On(() => rig.Form.button_Program.Enabled));
            }
            finally
            {
                rig.On(() => rig.Form.comboBox_Port.Text = port);
                socat.Kill();
                File.Delete("/tmp/silent.tty");
            }
        }
    }
}
