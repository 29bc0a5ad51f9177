using System.IO;
using Xunit;

namespace GARLATIX.Tests
{
    // Placeholder that checks the pipeline: the RAM code files lie beside GARLATIX.exe.
    public class PlaceholderTests
    {
        [Fact]
        public void RamCodeLiesBesideTheExe()
        {
            string dir = Path.GetDirectoryName(typeof(CheckSum).Assembly.Location);
            Assert.True(File.Exists(Path.Combine(dir, "m_flash.hc001")));
        }
    }
}
