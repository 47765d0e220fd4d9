/*
 * Checks the conversions that need no device: scan-type names, exposure times, name filtering, and
 * pattern widths between pixels and nm for several model identifiers.
 */
using BriraTia;
using Xunit;

public class ConversionTests
{
    [Fact]
    public void ManagedConversions()
    {
        Assert.Equal(2, Helper.ScanTypeModeToIndex("Slew"));
        // The name match is case-sensitive.
        Assert.Equal(-1, Helper.ScanTypeModeToIndex("slew"));
        Assert.Equal(6, Helper.CfgExpTimeToIndex(60.96));
        Assert.Equal(1000, Helper.CfgExpTimeToIndex(1.0));
        Assert.Equal("abc d_e-f", Helper.CheckRegex("a.b/c d_e-f"));
        Assert.Equal("ab", Helper.CheckRegex_Chinese("a,.b"));
        Assert.Equal("a,b", Helper.CheckRegex_Chinese("a,b"));
    }

    [Fact]
    public void WidthNmToPixel_RoundTripsOnEveryRange()
    {
        // DevInfo is a static shared by every test, so it is saved here and restored in finally;
        // because it is a field, its ModelIdentifier can be set directly below.
        Device.DeviceInfo saved = Device.DevInfo;
        try
        {
            Device.DevInfo = new Device.DeviceInfo { ModelIdentifier = "F25", MinWavelength = 1600, MaxWavelength = 2400 };
            Assert.Equal(3, Helper.CfgWidthNMToPixel(Helper.CfgWidthPixelToNM(3, true), true));
            Device.DevInfo = new Device.DeviceInfo { ModelIdentifier = "R11", MinWavelength = 900, MaxWavelength = 1700 };
            // On the R11 range of 900 to 1700 nm, 3 pixels read as 3.51 nm and convert back to 3.
            Assert.Equal(3.51, Helper.CfgWidthPixelToNM(3, true), 2);
            Assert.Equal(3, Helper.CfgWidthNMToPixel(3.51, true));
            // T13, R13 and F13 count one nm per pixel.
            Device.DevInfo.ModelIdentifier = "T13";
            Assert.Equal(7, Helper.CfgWidthPixelToNM(7, true));
            Assert.Equal(7, Helper.CfgWidthNMToPixel(7, true));
        }
        finally
        {
            Device.DevInfo = saved;
        }
    }
}
