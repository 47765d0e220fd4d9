/*
 * Exercises the device API through SdkFixture in the order a caller would: connection and
 * reconnection, a refused scan, config lists and their rules, another model, scan settings, button
 * scans, full results, references, bin and CSV files, helper conversions and the motor. The
 * fixture collects raised events in Raised, which tests clear before the step they watch and then
 * wait on with WaitFor. Device state carries from test to test, so a test that changes the
 * connected model, takes SDK.mut or empties an event restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BriraTia;
using Xunit;
using static BriraTia.Scan;
using static BriraTia.ScanConfig;

/// <summary>
/// The device's uses against the stand-in, in the order a caller takes them (the stand-in keeps
/// its state, so the first scan test runs before any config is set).
/// </summary>
[Collection("SDK")]
[TestCaseOrderer("InDeclarationOrderer", "BriraTia.Tests")]
public class DeviceTests
{
    private readonly SdkFixture fx;

    public DeviceTests(SdkFixture fx)
    {
        // xUnit builds a new instance for each test, so every test starts with automatic gain and
        // the lamp on AUTO, whatever the last test set.
        this.fx = fx;
        Scan.SetFixedPGAGain(false, 0);
        Scan.SetLamp(LAMP_CONTROL.AUTO);
    }

    private static SlewScanConfig WithPatterns(SlewScanConfig cfg, ushort patterns)
    {
        // The section array is cloned before the change, so the config passed in keeps its pattern
        // count.
        cfg.section = (SlewScanSection[])cfg.section.Clone();
        cfg.section[0].num_patterns = patterns;
        return cfg;
    }

    private static int Nearest(double nm)
    {
        // Index of the wavelength closest to nm; a tie takes the first one in list order.
        return Scan.WaveLength.IndexOf(Scan.WaveLength.OrderBy(w => Math.Abs(w - nm)).First());
    }

    private List<string> RaisedWithoutBusy()
    {
        // The connection check can report busy whenever a scan holds the lock, so those entries
        // are dropped before comparing exact event sequences.
        return fx.Raised.Where(e => e != "Busy").ToList();
    }

    [Fact]
    public void Connection_FindsLosesAndRefindsTheDevice()
    {
        Assert.True(Device.IsConnected());
        Assert.Equal("T13", Device.Get_Model_Identifier(false));

        fx.Clear();
        SdkFixture.StandIn_SetAttached(0);
        // Detaching makes the next check's IsConnected fail, which raises the loss and empties the
        // identifier.
        Assert.True(fx.WaitFor("Lost"));
        Assert.False(Device.IsConnected());
        Assert.Equal("", Device.Get_Model_Identifier(false));

        // Without AutoSearch, only the first check after the start searches.
        SdkFixture.StandIn_SetAttached(1);
        // 2.5 s of rounds pass without a search, since isFirstCheck was cleared after the first
        // round and AutoSearch is off.
        Thread.Sleep(2500);
        Assert.DoesNotContain(fx.Raised, e => e.StartsWith("Connected:"));

        fx.Clear();
        SDK.AutoSearch = true;
        Assert.True(fx.WaitFor("Connected:"));
        SDK.AutoSearch = false;
        // The events follow ConnectDevice's order: found, then the model name read before opening,
        // then the serial number.
        Assert.Equal(new[] { "Found", "Begin:NIR-S-T13", "Connected:5100123" }, RaisedWithoutBusy());
        Assert.True(Device.IsConnected());
        Assert.Equal("T13", Device.Get_Model_Identifier(false));
        Assert.Equal("NIR-S-T13", Device.DevInfo.ModelName);
        Assert.Equal(900, Device.DevInfo.MinWavelength);
        Assert.Equal(1700, Device.DevInfo.MaxWavelength);

        // A scan holding the lock makes the check report a busy connection.
        Mutex mut = (Mutex)typeof(SDK).GetField("mut", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        fx.Clear();
        // The private mutex, fetched by reflection, is held by this thread, so the check's
        // non-blocking WaitOne fails. It is released in finally, or every later round would report
        // busy.
        mut.WaitOne();
        try
        {
            Assert.True(fx.WaitFor("Busy", 3000));
            Assert.True(SDK.IsUsbConnectionBusy);
        }
        finally
        {
            mut.ReleaseMutex();
        }
        // Polls for up to 60 × 50 ms = 3 s for a round that finds the lock free again.
        for (int i = 0; i < 60 && SDK.IsUsbConnectionBusy; i++)
            Thread.Sleep(50);
        Assert.False(SDK.IsUsbConnectionBusy);
        Assert.True(Device.IsConnected());
    }

    [Fact]
    public void ScanBeforeAnyConfig_FailsAndRaisesErrorStatus()
    {
        fx.Clear();
        Assert.Equal(SDK.RETURN_FAIL, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
        // Without a config the scan fails but still raises its begin and completed events, with
        // the error status between them.
        Assert.Equal(new[] { "BeginScan", "ErrorStatus", "ScanCompleted" }, RaisedWithoutBusy());
        Assert.NotEqual(0u, Device.ErrorStatus);
        Assert.NotEqual(0u, Device.ErrorCode);
    }

    [Fact]
    public void ConfigList_GoesToTheDeviceAndBack()
    {
        List<SlewScanConfig> defaults = ScanConfig.GetDefaultConfig();
        Assert.Equal(new[] { "Column 13", "Hadamard 13" }, defaults.Select(c => c.head.config_name));
        Assert.All(defaults, c => Assert.Equal("5100123", c.head.ScanConfig_serial_number));

        ScanConfig.TargetConfig = new List<SlewScanConfig>(defaults);
        // The list is written to the device, TargetConfig is emptied, and GetConfigList refills it
        // from the device, names and the Hadamard config's 228 patterns included.
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetConfigList());
        Assert.Equal(2, ScanConfig.GetTargetCfgListNum());
        ScanConfig.TargetConfig.Clear();
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.GetConfigList());
        Assert.Equal(new[] { "Column 13", "Hadamard 13" }, ScanConfig.TargetConfig.Select(c => c.head.config_name));
        Assert.Equal(228, ScanConfig.TargetConfig[1].section[0].num_patterns);

        // With two configs, index 1 is accepted and 2 is refused; SetDefaultActiveConfig puts the
        // T13 back on index 0.
        Assert.Equal(0, ScanConfig.SetTargetActiveScanIndex(1));
        Assert.Equal(1, ScanConfig.GetTargetActiveScanIndex());
        Assert.Equal(SDK.RETURN_FAIL, ScanConfig.SetTargetActiveScanIndex(2));
        Assert.Equal(0, ScanConfig.SetDefaultActiveConfig());
        Assert.Equal(0, ScanConfig.GetTargetActiveScanIndex());

        SlewScanConfig factory = ScanConfig.GetFactoryReferenceConfig();
        Assert.Equal("UserReference", factory.head.config_name);
        Assert.Equal(30, factory.head.num_repeats);
        Assert.Equal(0, factory.section[0].section_scan_type);
        Assert.Equal(9, factory.section[0].width_px);
    }

    [Fact]
    public void ConfigRules_ResolutionPatternsAndRefusal()
    {
        List<SlewScanConfig> defaults = ScanConfig.GetDefaultConfig();
        SlewScanConfig column = defaults[0];
        double[] p2w = Device.Calib_Coeffs.PixelToWavelength;
        // The number of columns spanned by 900 to 1700 nm under the device calibration; a 9-pixel
        // pattern fits span - 9 + 1 times.
        int span = (int)(Scan.Transfer_NmToColumn(1700, p2w) - Scan.Transfer_NmToColumn(900, p2w));
        int max = ScanConfig.GetMaxResolutions(column, 0);
        Assert.Equal(span - 9 + 1, max);
        Device.CalibCoeffs linear = new Device.CalibCoeffs { ShiftVector = new double[3], PixelToWavelength = new double[] { 890, 1, 0 } };
        // Under 890 + 1·column, 900 nm is column 10 and 1700 nm is column 810, so 800 - 9 + 1 =
        // 792 patterns fit.
        Assert.Equal(800 - 9 + 1, ScanConfig.GetMaxResolutions(column, 0, linear));

        Assert.Equal(228, ScanConfig.GetHadamardUsedPatterns(column, 0));
        Assert.Equal(231, ScanConfig.GetHadamardUsedPatterns(defaults[1], 0));
        Assert.Equal(231, ScanConfig.GetHadamardUsedPatterns(defaults[1], 0, linear));

        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(column));
        Assert.Equal("Column 13", ScanConfig.GetCurrentConfig().head.config_name);
        // One pattern more than the maximum makes SetScanConfig refuse the config.
        Assert.Equal(SDK.RETURN_FAIL, ScanConfig.SetScanConfig(WithPatterns(column, (ushort)(max + 1))));
    }

    [Fact]
    public void OtherModel_GetsItsOwnConfigs()
    {
        Device.DeviceInfo t13 = Device.DevInfo;
        Device.DeviceInfo r11 = t13;
        r11.ModelName = "NIR-S-R11";
        r11.ModelIdentifier = "R11";
        // Reconnects with the T13 info changed only in name and identifier, and switches back in
        // finally so the tests after this one see the T13.
        fx.Reconnect(r11);
        try
        {
            Assert.Equal("R11", Device.Get_Model_Identifier(false));
            SlewScanConfig factory = ScanConfig.GetFactoryReferenceConfig();
            Assert.Equal(12, factory.head.num_repeats);
            Assert.Equal(1, factory.section[0].section_scan_type);
            Assert.Equal(160, factory.section[0].num_patterns);

            ScanConfig.TargetConfig = ScanConfig.GetDefaultConfig();
            Assert.Equal(new[] { "Column 2", "Hadamard 2" }, ScanConfig.TargetConfig.Select(c => c.head.config_name));
            Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetConfigList());
            Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetDefaultActiveConfig());
            // Unlike the T13, the R11's default active config is index 1.
            Assert.Equal(1, ScanConfig.GetTargetActiveScanIndex());
        }
        finally
        {
            fx.Reconnect(t13);
        }
    }

    [Fact]
    public void ScanSettings_TakeEffect()
    {
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(ScanConfig.GetDefaultConfig()[0]));
        Assert.Equal(SDK.RETURN_FAIL, Scan.SetLampDelay(300));
        Assert.Equal(SDK.RETURN_PASS, Scan.SetLampDelay(500));
        Assert.Equal(6, Scan.GetScanNumRepeats());
        // The estimated time in seconds is (patterns × exposure ms × repeats + lamp delay ms) /
        // 1000: (228 × 0.635 × 6 + 500) / 1000 = 1.36868.
        Assert.Equal((228 * 0.635 * 6 + 500) / 1000, Scan.GetEstimatedScanTime(), 6);
        Assert.Equal(SDK.RETURN_PASS, Scan.SetScanNumRepeats(12));
        Assert.Equal(12, Scan.GetScanNumRepeats());
        Assert.Equal((228 * 0.635 * 12 + 500) / 1000, Scan.GetEstimatedScanTime(), 6);

        // Gains 3 and 5 are refused while 8 and 16 are accepted, and the scan below reports the
        // last gain set.
        Assert.Equal(SDK.RETURN_FAIL, Scan.SetFixedPGAGain(true, 3));
        Assert.Equal(SDK.RETURN_PASS, Scan.SetFixedPGAGain(true, 8));
        Assert.Equal(8, Scan.GetPGAGain());
        Assert.Equal(SDK.RETURN_FAIL, Scan.SetPGAGain(5));
        Assert.Equal(SDK.RETURN_PASS, Scan.SetPGAGain(16));
        Assert.Equal(16, Scan.GetPGAGain());

        // With the lamp off the scan holds the dark level only.
        Scan.SetLamp(LAMP_CONTROL.OFF_SCAN);
        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
        Assert.Equal(16, Scan.PGA);
        Assert.Single(Scan.Intensity.Distinct());
        Scan.SetLamp(LAMP_CONTROL.AUTO);
        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
        // With the lamp back on AUTO, more than 100 distinct intensities show a varying spectrum
        // again.
        Assert.True(Scan.Intensity.Distinct().Count() > 100);
    }

    [Fact]
    public void ButtonScan_RaisesOnButtonScanWithItsResult()
    {
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(WithPatterns(ScanConfig.GetDefaultConfig()[0], 200)));
        Scan.ClearData();
        fx.Clear();
        // 2.5 s of check rounds without a press must raise no button event.
        Thread.Sleep(2500);
        Assert.DoesNotContain("Button", fx.Raised);

        Assert.Equal(SDK.RETURN_PASS, SdkFixture.StandIn_PressButton());
        // The connection check polls the button status on each free round and raises the event;
        // the result is then fetched with GetScanResult(false).
        Assert.True(fx.WaitFor("Button", 3000));
        Assert.True(Scan.GetScanResult(false));
        Assert.Equal(200, Scan.ScanDataLen);
        Assert.Equal(200, Scan.Absorbance.Count);
    }

    [Fact]
    public void Scan_GivesTheWholeResult()
    {
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(ScanConfig.GetDefaultConfig()[0]));
        fx.Clear();
        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
        // With a config set, the scan passes with only its begin and completed events and no error
        // status.
        Assert.Equal(new[] { "BeginScan", "ScanCompleted" }, RaisedWithoutBusy());
        Assert.Equal(0u, Device.ErrorStatus);

        Assert.Equal(228, Scan.ScanDataLen);
        Assert.Equal(900, Scan.WaveLength[0], 6);
        Assert.Equal(1700, Scan.WaveLength[227], 6);
        Assert.Equal(228, Scan.Intensity.Count);
        Assert.Equal(228, Scan.ReferenceIntensity.Count);
        // A reflectance of 0.6 at 1000 nm gives an absorbance of -log10 0.6 ≈ 0.222.
        Assert.Equal(-Math.Log10(0.6), Scan.Absorbance[Nearest(1000)], 3);
        Assert.Equal(0.6, Scan.Reflectance[Nearest(1000)], 3);
        Assert.True(Scan.Absorbance[Nearest(1200)] > Scan.Absorbance[Nearest(1000)] + 0.1);

        // 228 points with one black-level reading per 24 give 228 / 24 = 9 extra raw values.
        Assert.Equal(228 + 228 / 24, Scan.RawData.Count);
        Assert.Equal(228 / 24, Scan.BlackLevel.Count);
        Assert.True(Scan.BlackLevel.All(b => b < Scan.Intensity.Min()));
        Assert.Equal("5100123", Scan.ScanSerialNumber);
        Assert.Equal(64, Scan.PGA);
        Assert.Equal("Column 13", Scan.ScanConfigData.head.config_name);
        // The first date field holds the two-digit year.
        Assert.Equal(DateTime.Now.Year % 100, Scan.ScanDateTime[0]);
        Assert.InRange(Scan.SensorData[0], 10, 60);
        Assert.InRange(Scan.SensorData[1], 1, 100);
        Assert.Equal(0.95, Device.Calib_Coeffs.PixelToWavelength[1]);
        Assert.Equal("NIR-S-T13", Device.DevInfo.ModelName);

        Scan.ClearData();
        Assert.Empty(Scan.Intensity);
        Assert.Empty(Scan.Absorbance);
        // ClearData empties the measured values but keeps the wavelengths.
        Assert.Equal(228, Scan.WaveLength.Count);

        // With no handler on OnBeginScan, the scan still runs.
        FieldInfo begin = typeof(SDK).GetField("OnBeginScan", BindingFlags.Static | BindingFlags.NonPublic);
        object handlers = begin.GetValue(null);
        // The event's private backing field is emptied by reflection and restored in finally, so
        // the other tests keep their handlers.
        begin.SetValue(null, null);
        try
        {
            Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
        }
        finally
        {
            begin.SetValue(null, handlers);
        }
    }

    [Fact]
    public void References_NewPreviousAndSaved()
    {
        SlewScanConfig cfg = WithPatterns(ScanConfig.GetDefaultConfig()[0], 200);
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(cfg));
        Assert.False(Scan.IsLocalRefExist);
        // Before any new reference exists, a previous-reference scan fails and leaves an error
        // status.
        Assert.Equal(SDK.RETURN_FAIL, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_PREV));
        Assert.NotEqual(0u, Device.ErrorStatus);

        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_NEW));
        // A new-reference scan fills intensities but no absorbance; its intensities are kept to
        // compare with the reference later.
        Assert.Empty(Scan.Absorbance);
        List<int> white = new List<int>(Scan.Intensity);
        Assert.True(Scan.IsLocalRefExist);
        Assert.Equal(SDK.RETURN_PASS, Scan.IsLocalReferenceExist());
        Assert.Equal(SDK.RETURN_PASS, Scan.CheckLocalReferenceExist(cfg));
        // The local reference matches only the 200-pattern config it was taken with, not the
        // 228-pattern default.
        Assert.Equal(SDK.RETURN_FAIL, Scan.CheckLocalReferenceExist(ScanConfig.GetDefaultConfig()[0]));
        Assert.Equal(1, Scan.IsLocalRefScanAutoPGA());

        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_PREV));
        // The previous-reference scan uses the white intensities as its reference, and that
        // reference's own PGA of 32, serial number and 200 patterns are kept with it.
        Assert.Equal(white, Scan.ReferenceIntensity);
        Assert.Equal(-Math.Log10(0.6), Scan.Absorbance[Nearest(1000)], 3);
        Assert.Equal("5100123", Scan.ReferenceScanSerialNumber);
        Assert.Equal(32, Scan.ReferencePGA);
        Assert.Equal(200, Scan.ReferenceScanConfigData.section[0].num_patterns);
        Assert.Equal(DateTime.Now.Year % 100, Scan.ReferenceScanDateTime[0]);
        Assert.InRange(Scan.ReferenceSensorData[0], 10, 60);
        Assert.Equal(SDK.RETURN_PASS, Scan.GetRefTime(SCAN_REF_TYPE.SCAN_REF_PREV));
        Assert.Equal(32, Scan.ReferencePGA);

        // The sample just scanned becomes the reference, so the sample reads as no absorbance.
        Assert.Equal(SDK.RETURN_PASS, Scan.SaveReferenceScan());
        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_PREV));
        Assert.All(Scan.Absorbance, a => Assert.Equal(0, a, 3));
    }

    [Fact]
    public void BinFile_ReadsBackTheSavedScan()
    {
        Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(ScanConfig.GetDefaultConfig()[0]));
        Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
        List<double> absorbance = new List<double>(Scan.Absorbance);
        List<int> intensity = new List<int>(Scan.Intensity);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
        try
        {
            Assert.Equal(SDK.RETURN_PASS, Scan.SaveScanResultToBinFile(path, 'A', 'A'));
            // A 150-point scan replaces the current data, so the comparisons below can only pass
            // if the file was read.
            Assert.Equal(SDK.RETURN_PASS, ScanConfig.SetScanConfig(WithPatterns(ScanConfig.GetDefaultConfig()[0], 150)));
            Assert.Equal(SDK.RETURN_PASS, Scan.PerformScan(SCAN_REF_TYPE.SCAN_REF_BUILT_IN));
            Assert.Equal(150, Scan.ScanDataLen);

            Assert.Equal(SDK.RETURN_PASS, Scan.ReadScanResultFromBinFile(path));
            Assert.Equal(15, Scan.Imported_Data_Content_Idx);
            // GetScanResult(true) takes the file's data, not the last scan's, as the current
            // result.
            Assert.True(Scan.GetScanResult(true));
            Assert.Equal(absorbance, Scan.Absorbance);
            Assert.Equal(intensity, Scan.Intensity);
            Assert.Equal(228, Scan.ReferenceIntensity.Count);
            Assert.Equal(228, Scan.Reflectance.Count);
        }
        finally
        {
            File.Delete(path);
        }
        // Once the file is deleted, reading it fails.
        Assert.Equal(SDK.RETURN_FAIL, Scan.ReadScanResultFromBinFile(path));
    }

    [Fact]
    public void CsvThroughLibrary_FollowsTheContentMask()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        try
        {
            string good = Path.Combine(dir, "sample.csv");
            // Fields are separated by semicolons, and the file holds reflectance and sample signal
            // but no reference column.
            File.WriteAllLines(good, new[] {
                "***Scan Config Information***;;;;;;;",
                "Scan Config Name:;Column 13;;;;;;",
                "Wavelength (nm);Reflectance (unitless);Sample Signal (unitless)",
                "900;0.5;5000", "1000;0.25;2500", "1100;0.1;1000", "" });
            Assert.Equal(10, Scan.ReadScanResultFromCsvFile(good));
            Assert.Equal(10, Scan.Imported_Data_Content_Idx);
            Assert.True(Scan.GetScanResult(true));
            Assert.Equal(new[] { 900.0, 1000, 1100 }, Scan.WaveLength);
            Assert.Equal(new[] { 5000, 2500, 1000 }, Scan.Intensity);
            Assert.Empty(Scan.ReferenceIntensity);
            Assert.Equal(new[] { 0.5, 0.25, 0.1 }, Scan.Reflectance);
            // Absorbance comes from reflectance: -log10 0.1 = 1.
            Assert.Equal(1, Scan.Absorbance[2], 9);

            string rejected = Path.Combine(dir, "sample_Error.csv");
            File.Copy(good, rejected);
            // The same content under a name ending in _Error is refused.
            Assert.Equal(SDK.RETURN_FAIL, Scan.ReadScanResultFromCsvFile(rejected));
            string narrow = Path.Combine(dir, "narrow.csv");
            File.WriteAllLines(narrow, new[] { "Wavelength (nm),Absorbance (AU)", "900,0.1" });
            // A comma-separated file with only wavelength and absorbance is refused.
            Assert.Equal(SDK.RETURN_FAIL, Scan.ReadScanResultFromCsvFile(narrow));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void NativeConversions()
    {
        Assert.Equal(new[] { "Column", "Hadamard", "Slew" }, Enumerable.Range(0, 3).Select(Helper.ScanTypeIndexToMode));
        Assert.Null(Helper.ScanTypeIndexToMode(3));
        Assert.Equal(1, Helper.ScanTypeModeToIndex(Helper.ScanTypeIndexToMode(1)));

        // There are 59 widths starting at 2 pixels: index 58 is 60 pixels, index 59 is past the
        // end, and 1 pixel has no index.
        Assert.Equal(59, Helper.CfgWidthItemsCount());
        Assert.Equal(2, Helper.CfgWidthIndexToPixel(0));
        Assert.Equal(-1, Helper.CfgWidthIndexToPixel(59));
        Assert.Equal(58, Helper.CfgWidthPixelToIndex(60));
        Assert.Equal(-1, Helper.CfgWidthPixelToIndex(1));
        // Index 7 is 9 pixels, which on the connected T13 is 9 nm.
        Assert.Equal(9, Helper.CfgWidthIndexToNM(7));

        Assert.Equal(7, Helper.CfgExpItemsCount());
        // Every exposure index maps to a time and back to the same index.
        for (int i = 0; i < Helper.CfgExpItemsCount(); i++)
            Assert.Equal(i, Helper.CfgExpTimeToIndex(Helper.CfgExpIndexToTime(i)));
        Assert.Equal(-1, Helper.CfgExpIndexToTime(7));
    }

    [Fact]
    public void Motor_WorksOnlyWhileOpen()
    {
        // Start fails before Open, and SetSpeed fails again after Close.
        Assert.False(Motor.Start());
        Assert.True(Motor.Open());
        Assert.True(Motor.IsConnected());
        Assert.Equal(SDK.RETURN_PASS, Motor.SetSpeed(100));
        Assert.True(Motor.Start());
        Assert.True(Motor.Stop());
        Assert.True(Motor.Close());
        Assert.False(Motor.IsConnected());
        Assert.Equal(SDK.RETURN_FAIL, Motor.SetSpeed(100));
    }
}
