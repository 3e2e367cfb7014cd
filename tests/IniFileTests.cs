using VDAValidationTool;
using Xunit;

namespace VDAValidationTool.Tests
{
    public class IniFileTests
    {
        // Saving the vendor debug settings packs each entry as "[section]key=value" and IniWrite.exe
        // unpacks it again; what comes out must be what went in, a Windows path among them.
        [Theory]
        [InlineData("VendorInformation", "DebugLevel", "3")]
        [InlineData("VendorInformation", "DebugFile", @"C:\Program Files (x86)\Vendor\debug log.txt")]
        [InlineData("VendorInformation", "DebugFileSize", "1024")]
        public void PackedDebugEntryUnpacksToItsParts(string section, string key, string value)
        {
            IniFile ini = new IniFile("no-such-file.ini");

            string packed = ini.PackSectionKeyValueEntry(section, key, value);

            Assert.Equal(new[] { section, key, value }, ini.UnPackSectionKeyValueEntry(packed));
        }
    }
}
