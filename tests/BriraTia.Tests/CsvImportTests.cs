/*
 * Imports hand-written CSV scan files through Scan.GetScanResult and checks which rows and config
 * values are kept. Each file lives in a GUID-named temporary file only for the length of the read,
 * so tests never share files.
 */
using System;
using System.IO;
using BriraTia;
using Xunit;

/// <summary>
/// The C# CSV import reads widths through Helper, which counts them for the connected model, so
/// it runs beside the device tests.
/// </summary>
[Collection("SDK")]
public class CsvImportTests
{
    /// <summary>
    /// Writes the lines to a temporary CSV file and hands its path to read.
    /// </summary>
    internal static T WithCsvFile<T>(string[] lines, Func<string, T> read)
    {
        // The file is deleted in finally, even when read throws.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        File.WriteAllLines(path, lines);
        try
        {
            return read(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Reads the lines as a scan file.
    /// </summary>
    internal static bool ReadCsv(params string[] lines)
    {
        // Passes the path as the third argument of GetScanResult, the form that imports a file.
        return WithCsvFile(lines, path => Scan.GetScanResult(true, true, path));
    }

    [Fact]
    public void ScanDataAndConfigBlocks()
    {
        Assert.True(ReadCsv(
            "***Scan Config Information***,,,,,,",
            "Scan Config Name:,Column 13",
            "Scan Config Type:,Slew",
            "Num Section:,2",
            "Section Config Type:,Column,Hadamard",
            "Start Wavelength (nm):,900,1300",
            "End Wavelength (nm):,1300,1700",
            "Pattern Width (nm):,9,12",
            "Exposure (ms):,0.635,2.54",
            "Digital Resolution:,100,120",
            "Num Repeats:,6",
            "",
            "***Scan Data***",
            "Wavelength (nm),Absorbance (AU),Reference Signal (unitless),Sample Signal (unitless)",
            "900,0.2,1000,630",
            "950,n/a,1500,900",
            "1000,0.25,2000,1125",
            "Total,,,",
            "1100,0.3,2100,1050"));
        // The 950 row, whose absorbance is n/a, and every row after the Total line are left out,
        // leaving two points.
        Assert.Equal(new[] { 900.0, 1000 }, Scan.WaveLength);
        Assert.Equal(new[] { 0.2, 0.25 }, Scan.Absorbance);
        // Reflectance is 10 to the power of minus the absorbance: 10^-0.25 ≈ 0.562.
        Assert.Equal(Math.Pow(10, -0.25), Scan.Reflectance[1], 12);
        Assert.Equal(new[] { 1000, 2000 }, Scan.ReferenceIntensity);
        Assert.Equal(new[] { 630, 1125 }, Scan.Intensity);
        Assert.Equal(2, Scan.ScanDataLen);

        ScanConfig.SlewScanConfig cfg = Scan.ScanConfigData;
        Assert.Equal("Column 13", cfg.head.config_name);
        // Slew is stored as 2, and the section types Column and Hadamard as 0 and 1.
        Assert.Equal(2, cfg.head.scan_type);
        Assert.Equal(6, cfg.head.num_repeats);
        Assert.Equal(2, cfg.head.num_sections);
        Assert.Equal(new byte[] { 0, 1 }, new[] { cfg.section[0].section_scan_type, cfg.section[1].section_scan_type });
        Assert.Equal(1300, cfg.section[1].wavelength_start_nm);
        Assert.Equal(1300, cfg.section[0].wavelength_end_nm);
        // With the T13 connected, at one nm per pixel, 12 nm stays 12 pixels; the 2.54 ms exposure
        // is stored as 2, and the digital resolution becomes the pattern count.
        Assert.Equal(12, cfg.section[1].width_px);
        Assert.Equal(2, cfg.section[1].exposure_time);
        Assert.Equal(120, cfg.section[1].num_patterns);
    }

    [Fact]
    public void NoKnownColumn_ReadFails()
    {
        Assert.False(ReadCsv("***Scan Data***", "Lambda,Signal,Dark", "900,1,2", "901,1,2"));
    }
}
