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
        public void ProgramsAndReadsBack(string mcu)
        {
            rig.Select(mcu);
            byte[] a = Rig.Pattern(700, 1), b = Rig.Pattern(300, 2);
            string log = rig.Program(rig.Hex("image", Rig.Seg(0, a), Rig.Seg(0x2000, b)));
            Assert.Contains("校验成功", log);
            Assert.Equal(a, rig.Memory(0, a.Length));
            Assert.Equal(b, rig.Memory(0x2000, b.Length));
            string back = Path.Combine(rig.Dir, "back.bin");
            log = rig.ReadBack(back);
            Assert.Contains("读取成功", log);
            byte[] flash = File.ReadAllBytes(back);
            Assert.Equal(a, flash.Take(a.Length));
            Assert.Equal(b, flash.Skip(0x2000).Take(b.Length));
            Assert.Equal(0xFF, flash[0x2000 + b.Length]);
        }
    }
}
