/*
 * These tests check Scan.ReadTestReportData on two CSV layouts, each passed in as lines and handed
 * to the reader as a file path by CsvImportTests.WithCsvFile. In the report layout, the scan
 * config block and the reference config block sit side by side, starting at columns 0 and 5.
 * General information, calibration coefficients and scan data follow. In the method layout,
 * key-value lines are followed directly by the data header. The tests compare the parsed fields
 * and the derived reflectance, and expect null when the NaN row is refused or the config name is
 * empty.
 */
using System;
using BriraTia;
using Xunit;

public class ReportTests
{
    /// <summary>
    /// skipNanInfinity is passed straight through to ReadTestReportData. The refusal test expects a
    /// true value to make the NaN row fail the whole read.
    /// </summary>
    private static Scan.ScanReportInfo Read(string[] lines, bool skipNanInfinity = false)
    {
        return CsvImportTests.WithCsvFile(lines, path => Scan.ReadTestReportData(path, skipNanInfinity));
    }

    /// <summary>
    /// The data block ends at the blank line, so the "Not data" row must not be read. The
    /// assertions expect exactly two wavelengths.
    /// </summary>
    private static readonly string[] Report = {
        "***Scan Config Information***,,,,,***Reference Scan Information***",
        "Scan Config Name:,Column 13,,,,Scan Config Name:,UserReference",
        "Scan Config Type:,Slew,Num Section:,1,,Scan Config Type:,Slew,Num Section:,1",
        "Section Config Type:,Column,,,,Section Config Type:,Hadamard",
        "Start Wavelength (nm):,900,,,,Start Wavelength (nm):,901",
        "End Wavelength (nm):,1700,,,,End Wavelength (nm):,1699",
        "Digital Resolution:,228,,,,Digital Resolution:,231",
        "PGA Gain:,32,Auto,,,PGA Gain:,16",
        "Lamp ADC:,100,200,,x",
        "",
        "***General Information***",
        "Model Name:,NIR-S-T13",
        "Serial Number:,5100123,(M42)",
        "",
        "***Calibration Coefficients***",
        "Pixel to Wavelength Coefficients:,895,0.95,0.00001",
        "Versions:,3,4,5",
        "",
        "***Scan Data***",
        "Wavelength (nm),Absorbance (AU),Reference Signal (unitless),Sample Signal (unitless)",
        "900,0.2,1000,630",
        "1000,NaN,2000,1125",
        "",
        "Not data,1,2,3" };

    [Fact]
    public void ReportLayout_BlocksAndData()
    {
        Scan.ScanReportInfo report = Read(Report);
        Assert.Equal("Column 13", report.ScanConfig.ConfigName);
        Assert.Equal(1, report.ScanConfig.NumSection);
        Assert.Equal("Column", report.ScanConfig.Sections[0].ConfigType);
        Assert.Equal(1700, report.ScanConfig.Sections[0].WavelengthEnd);
        Assert.Equal(228, report.ScanConfig.Sections[0].DigResolution);
        Assert.Equal(32, report.ScanConfig.PGA);
        Assert.True(report.ScanConfig.IsAutoPGA);
        // Only two lamp ADC values are present. The other two of the four slots are expected as
        // -1, and the "x" in column 4, just before the reference block, is not counted.
        Assert.Equal(new[] { 100, 200, -1, -1 }, report.ScanConfig.LampADC);
        Assert.Equal("UserReference", report.RefScanConfig.ConfigName);
        Assert.Equal("Hadamard", report.RefScanConfig.Sections[0].ConfigType);
        Assert.Equal(901, report.RefScanConfig.Sections[0].WavelengthStart);
        Assert.Equal(231, report.RefScanConfig.Sections[0].DigResolution);
        Assert.Equal(16, report.RefScanConfig.PGA);
        Assert.Equal("NIR-S-T13", report.GeneralData.ModelName);
        // The manufacturer serial is expected to be the text inside the parentheses of the third
        // field, without the brackets.
        Assert.Equal("M42", report.GeneralData.MFGSerialNumber);
        Assert.Equal(new[] { 895, 0.95, 0.00001 }, report.Coeffs.PixelToWavelength);
        // CfgVersion is expected to be 5, the last of the three version numbers.
        Assert.Equal(5, report.Coeffs.CfgVersion);

        Assert.Equal(new[] { 900.0, 1000 }, report.ScanData.Wavelength);
        Assert.Equal(0.2, report.ScanData.Absorbance[0]);
        Assert.True(double.IsNaN(report.ScanData.Absorbance[1]));
        // Reflectance is expected to be 10^-absorbance. For 0.2 that is about 0.631, compared to
        // 12 digits.
        Assert.Equal(Math.Pow(10, -0.2), report.ScanData.Reflectance[0], 12);
        Assert.Equal(new[] { 1000.0, 2000 }, report.ScanData.Reference);
        Assert.Equal(new[] { 630.0, 1125 }, report.ScanData.Intensity);
    }

    [Fact]
    public void ReportLayout_RefusesNanWhenAskedAndMissingValues()
    {
        Assert.Null(Read(Report, true));
        // Clone makes a new array, so changing element 1 leaves the shared Report lines intact for
        // the other tests.
        string[] unnamed = (string[])Report.Clone();
        unnamed[1] = "Scan Config Name:,,,,,Scan Config Name:,UserReference";
        Assert.Null(Read(unnamed));
    }

    [Fact]
    public void MethodLayout_OneSectionAndAllColumns()
    {
        // The method layout has no block headers. Its keys are written "Start wavelength" in lower
        // case, and its Sample and Reference Signal columns come in the opposite order to the
        // report layout. The assertions expect each column to be matched by header name.
        Scan.ScanReportInfo report = Read(new[] {
            "Method:,Column 13",
            "Model Name:,NIR-S-T13",
            "Serial Number:,5100123",
            "Scan Config Name:,Column 13",
            "Scan Config Type:,Column",
            "Start wavelength (nm):,900",
            "End wavelength (nm):,1700",
            "Pattern Pixel Width (nm):,9",
            "Number of Measurement points:,228",
            "Num Repeats:,6",
            "Wavelength (nm),Absorbance (AU),Sample Signal,Reference Signal",
            "900,0.2,630,1000",
            "1000,0.25,1125,2000" });
        // Here the top-level type is expected to be "Slew" while the file's "Column" goes to the
        // single section. "Number of Measurement points" is expected to fill DigResolution, and
        // the reference section, given no values, stays at 0.
        Assert.Equal("Slew", report.ScanConfig.ConfigType);
        Assert.Equal(1, report.ScanConfig.NumSection);
        Assert.Equal("Column", report.ScanConfig.Sections[0].ConfigType);
        Assert.Equal(900, report.ScanConfig.Sections[0].WavelengthStart);
        Assert.Equal(9, report.ScanConfig.Sections[0].PtnWidth);
        Assert.Equal(228, report.ScanConfig.Sections[0].DigResolution);
        Assert.Equal(0, report.RefScanConfig.Sections[0].DigResolution);
        Assert.Equal(6, report.ScanConfig.Repeats);
        // In this layout the plain serial number lands in SerialNumber, whereas in the report
        // layout the parenthesised code filled MFGSerialNumber.
        Assert.Equal("5100123", report.GeneralData.SerialNumber);

        Assert.Equal(new[] { 900.0, 1000 }, report.ScanData.Wavelength);
        Assert.Equal(new[] { 0.2, 0.25 }, report.ScanData.Absorbance);
        Assert.Equal(new[] { 630.0, 1125 }, report.ScanData.Intensity);
        Assert.Equal(new[] { 1000.0, 2000 }, report.ScanData.Reference);
        Assert.Equal(Math.Pow(10, -0.25), report.ScanData.Reflectance[1], 12);
    }
}
