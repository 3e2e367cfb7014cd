/*
 * Checks CheckFor45DotVersion at the edges of its ranges: each label is tested at the smallest key
 * that earns it and, where a next label follows, at one below that label's key.
 */
using VDAValidationTool;
using Xunit;

namespace VDAValidationTool.Tests
{
    public class SystemInformationTests
    {
        [Fact]
        public void ReleaseKeyMapsToTheNewestVersionAtOrBelowIt()
        {
            // 378388 is one below the smallest key that earns a label, so it gets the not-detected
            // message.
            Assert.Equal("No 4.5 or later version detected", SystemInformation.CheckFor45DotVersion(378388));
            Assert.Equal("4.5 or later", SystemInformation.CheckFor45DotVersion(378389));
            Assert.Equal("4.5.1 or later", SystemInformation.CheckFor45DotVersion(378675));
            Assert.Equal("4.5.2 or later", SystemInformation.CheckFor45DotVersion(379893));
            Assert.Equal("4.5.2 or later", SystemInformation.CheckFor45DotVersion(393294));
            Assert.Equal("4.6 or later", SystemInformation.CheckFor45DotVersion(393295));
            // A key far above 393295 still gets the highest label tested.
            Assert.Equal("4.6 or later", SystemInformation.CheckFor45DotVersion(528040));
        }
    }
}
