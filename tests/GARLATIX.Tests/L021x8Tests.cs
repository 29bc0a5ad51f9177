/*
 * Runs the main form against the simulated chip set to HC32L021x8xx, which the constructor selects
 * after resetting the shared Rig. One test programs with an automatic serial number and reads the
 * whole flash back. Another starts from a locked chip holding non-erased bytes and asks for
 * encryption. The last writes OTP bytes and reopens the OTP dialog to see them locked. OpenOtp and
 * Box give the OTP test its dialog and the text box for each offset.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GARLATIX.Tests
{
    /// <summary>
    /// HC32L021x8xx over its SY command set: program and read back, a protected chip, the OTP dialog.
    /// </summary>
    [Collection("rig")]
    public class L021x8Tests
    {
        /// <summary>
        /// Start of the OTP area in the simulated chip's memory map.
        /// </summary>
        const uint Otp = 0x00100C00;
        readonly Rig rig;

        public L021x8Tests(Rig rig)
        {
            this.rig = rig;
            rig.Fresh();
            rig.Select("HC32L021x8xx");
        }

        [Fact]
        public void ProgramsWithSerialNumberAndReadsBack()
        {
            rig.On(() =>
            {
                rig.Form.CheckBox_AutoNum.Checked = true;
                // The number 12345678 lands at 0xF000 as 78 56 34 12, so the text is taken as hex
                // and stored little-endian; after programming, the box holds the next value.
                rig.Form.textBox_AutoNumAddr.Text = "F000";
                rig.Form.textBox_AutoNum.Text = "12345678";
            });
            byte[] a = Rig.Pattern(700, 3), b = Rig.Pattern(300, 4);
            string log = rig.Program(rig.Hex("l021x8", Rig.Seg(0, a), Rig.Seg(0x8000, b)));
            Assert.Contains("校验成功", log);
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, rig.Memory(0xF000, 4));
            Assert.Equal("12345679", rig.On(() => rig.Form.textBox_AutoNum.Text));
            string back = Path.Combine(rig.Dir, "l021x8.bin");
            Assert.Contains("读取成功", rig.ReadBack(back));
            byte[] flash = File.ReadAllBytes(back);
            // Read-back covers 0x10000 bytes, and the byte just after b must still read 0xFF.
            Assert.Equal(0x10000, flash.Length);
            Assert.Equal(a, flash.Take(a.Length));
            Assert.Equal(b, flash.Skip(0x8000).Take(b.Length));
            Assert.Equal(0xFF, flash[0x8000 + b.Length]);
        }

        [Fact]
        public void ProtectedChipIsErasedReprogrammedAndLockedAgain()
        {
            // Zeroes the first 0x200 bytes under the same lock the simulated chip's thread takes.
            lock (rig.Chip.Memory)
            {
                rig.Chip.Options["LOCK"] = 1;
                for (uint i = 0; i < 0x200; i++)
                {
                    rig.Chip.Memory[i] = 0;
                }
            }
            rig.On(() => rig.Form.CheckBox_Encrypt.Checked = true);
            byte[] a = Rig.Pattern(0x200, 5);
            string log = rig.Program(rig.Hex("l021x8-locked", Rig.Seg(0, a)));
            Assert.Contains("MCU Flash被加密，擦除后解除加密", log);
            Assert.Contains("加密成功", log);
            // flash bits only clear, so the zeros must have been erased for the image to verify
            Assert.Equal(a, rig.Memory(0, a.Length));
            // The erase removed LOCK on the simulated chip, so reading 1 here means a lock command
            // followed programming.
            Assert.Equal(1u, rig.Chip.Option("LOCK"));
        }

        [Fact]
        public void OtpWriteReachesChipAndIsLockedOnNextOpening()
        {
            lock (rig.Chip.Memory)
            {
                rig.Chip.Memory[Otp + 1] = 0x12;
            }
            OTPForm otp = OpenOtp();
            Assert.Equal("12", Box(otp, 1).Text);
            Assert.True(Box(otp, 1).ReadOnly);
            Assert.Equal("FF", Box(otp, 0x1F).Text);
            Assert.False(Box(otp, 0x1F).ReadOnly);
            rig.On(() =>
            {
                Box(otp, 5).Text = "A5";
                Box(otp, 0x1F).Text = "3C";
                ((Button)otp.Controls.Find("button_Exe", true)[0]).PerformClick();
            });
            Rig.Wait(() => !rig.Form.Busy, 30000);
            Assert.Contains("写OTP成功！", rig.Log());
            // Offsets 0 and 2 to 4 stayed erased, 1 kept its preset and 5 took the new value.
            Assert.Equal(new byte[] { 0xFF, 0x12, 0xFF, 0xFF, 0xFF, 0xA5 }, rig.Memory(Otp, 6));
            Assert.Equal(0x3C, rig.Chip.Peek(Otp + 0x1F));

            // Reopening rereads the chip: written offsets 5 and 0x1F become read-only, while
            // erased offset 6 stays editable.
            otp = OpenOtp();
            Assert.Equal("A5", Box(otp, 5).Text);
            Assert.True(Box(otp, 5).ReadOnly);
            Assert.True(Box(otp, 0x1F).ReadOnly);
            Assert.False(Box(otp, 6).ReadOnly);
            rig.On(() => ((Button)otp.Controls.Find("button_Cancel", true)[0]).PerformClick());
            Rig.Wait(() => !rig.Form.Busy, 30000);
        }

        OTPForm OpenOtp()
        {
            // Waits for any earlier OTP dialog to close, so the dialog found next is the new one.
            Rig.Wait(() => rig.On(() => !Application.OpenForms.OfType<OTPForm>().Any()), 10000);
            rig.Form.BeginInvoke((MethodInvoker)(() => rig.Form.button_OTP.PerformClick()));
            OTPForm otp = rig.Dialog<OTPForm>();
            // Box 0x1F filling in shows the dialog has read the OTP area.
            Rig.Wait(() => rig.On(() => Box(otp, 0x1F).Text != ""), 30000);
            return otp;
        }

        static TextBox Box(OTPForm otp, int offset)
        {
            // Offsets map to two-digit hex names, so 31 becomes textBox1F.
            return (TextBox)otp.Controls.Find("textBox" + offset.ToString("X2"), true)[0];
        }
    }
}
