/*
 * Walks the wavelength calibration path on a computed lamp spectrum. It finds the peaks, refines
 * each with a three-point fit, fits a linear map from measured to reference wavelengths, folds
 * that map into the pixel-to-wavelength coefficients and converts a wavelength back to a column.
 * It then checks the failure codes of each step.
 */
using System;
using System.Linq;
using BriraTia;
using Xunit;

[Collection("SDK")]
public class CalibrationTests
{
    [Fact]
    public void PeaksToFineTunedCoefficients()
    {
        // Three lines of a calibration lamp, at columns 40, 100 and 160, each brighter than the last.
        int[] truePeaks = { 40, 100, 160 };
        double[] values = Enumerable.Range(0, 200)
            .Select(i => 10 + truePeaks.Sum(p => 5 * p * Math.Exp(-Math.Pow((i - p) / 15.0, 2)))).ToArray();
        int[] peaks;
        Assert.Equal(3, Scan.Find_N_Peaks(values, values.Length, 3, out peaks));
        Assert.Equal(truePeaks, peaks);

        double[] oldCoeffs = { 900, 2, 0 };
        double[] measured = new double[3];
        double[] expected = new double[3];
        for (int k = 0; k < 3; k++)
        {
            int i = peaks[k];
            double xe, ye, d2;
            Assert.Equal(SDK.RETURN_PASS, Scan.Find_Peak_Interp(i - 1, i, i + 1, values[i - 1], values[i], values[i + 1], out xe, out ye, out d2));
            Assert.Equal(i, xe, 3);
            Assert.True(d2 < 0);
            // With the old coefficients {900, 2, 0}, the peaks at 40, 100 and 160 read 980, 1100
            // and 1220 nm.
            measured[k] = oldCoeffs[0] + oldCoeffs[1] * xe;
            // The reference lines sit 1% further out and 3 nm higher than the old coefficients say.
            expected[k] = 3 + 1.01 * measured[k];
        }
        double[] w2w;
        Assert.Equal(SDK.RETURN_PASS, Scan.Generate_W2W_Coeffs(3, measured, expected, out w2w));
        Assert.Equal(3, w2w[0], 3);
        Assert.Equal(1.01, w2w[1], 9);
        double[] newCoeffs;
        Assert.Equal(SDK.RETURN_PASS, Scan.FineTune_P2W_Coeffs(oldCoeffs, w2w, out newCoeffs));
        // Folding 3 + 1.01·(900 + 2x) gives 912 + 2.02x, and (992.8 - 912) / 2.02 = 40 takes the
        // first reference line back to its column.
        Assert.Equal(new[] { 912.0, 2.02, 0 }, newCoeffs.Select(c => Math.Round(c, 3)));
        Assert.Equal(40, Scan.Transfer_NmToColumn(expected[0], newCoeffs), 3);
    }

    [Fact]
    public void Calibration_ErrorPaths()
    {
        Assert.Equal(-6, Scan.Transfer_NmToColumn(1000, null));
        Assert.Equal(-2, Scan.Transfer_NmToColumn(1000, new double[] { 900, 0, 0 }));
        // 900 + x + 0.001x² = 1010 is solved by x = 100, since 100 + 10 = 110.
        Assert.Equal(100, Scan.Transfer_NmToColumn(1010, new[] { 900, 1, 0.001 }), 9);
        Assert.Equal(-1, Scan.Transfer_NmToColumn(5000, new[] { 900, 1, 0.001 }));

        double xe, ye, d2;
        // Three points on a straight line have no peak, so the fit refuses them.
        Assert.Equal(-2, Scan.Find_Peak_Interp(0, 1, 2, 0, 1, 2, out xe, out ye, out d2));
        Assert.Equal(-2, Scan.Find_Peak_Interp(0, 1, 1, 0, 1, 0, out xe, out ye, out d2));
        int[] peaks;
        Assert.Equal(-1, Scan.Find_N_Peaks(new double[] { 1, 2, 3, 4, 5 }, 5, 1, out peaks));
        double[] w2w;
        Assert.Equal(SDK.RETURN_FAIL, Scan.Generate_W2W_Coeffs(0, new double[0], new double[0], out w2w));
    }
}
