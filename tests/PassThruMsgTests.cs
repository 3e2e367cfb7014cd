using System.Runtime.InteropServices;
using J2534;
using Xunit;

namespace VDAValidationTool.Tests
{
    public class PassThruMsgTests
    {
        // The J2534 04.04 DLLs read six 32-bit fields and 4128 data bytes per message.
        [Fact]
        public void MarshalsToTheSizeTheDllsRead()
        {
            Assert.Equal(6 * 4 + 4128, Marshal.SizeOf(typeof(PASSTHRU_MSG)));
            Assert.Equal(20, (int)Marshal.OffsetOf(typeof(PASSTHRU_MSG), "ExtraDataIndex"));
        }
    }
}
