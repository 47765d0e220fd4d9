/*
 * Checks the Algorithm preprocessing routines and the Matrices helpers on inputs small enough to
 * work by hand. The routines answer through a bool result and ref outputs, so each check passes
 * fresh outputs and compares values, rounding where floating point leaves tiny remainders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriraTia.Algorithm;
using Xunit;

public class AlgorithmTests
{
    private static List<double[]> Rows(params double[][] rows)
    {
        return rows.ToList();
    }

    private static double[] Round(double[] values, int digits)
    {
        return values.Select(v => Math.Round(v, digits)).ToArray();
    }

    [Fact]
    public void SnvOffsetMeanCentering()
    {
        string err = "";
        List<double[]> dest = new List<double[]>();
        // SNV divides by the sample deviation: {1, 2, 3} has mean 2 and deviation √((1 + 0 + 1) /
        // 2) = 1, giving {-1, 0, 1}. {2, 4, 6} gives the same result, since its deviation is 2.
        Assert.True(Algorithm.SNV(Rows(new double[] { 1, 2, 3 }, new double[] { 2, 4, 6 }), ref dest, ref err));
        Assert.Equal(new double[] { -1, 0, 1 }, dest[0]);
        Assert.Equal(new double[] { -1, 0, 1 }, dest[1]);
        Assert.False(Algorithm.SNV(new List<double[]>(), ref dest, ref err));
        Assert.NotEqual("", err);

        double[] offset = new double[3];
        // The row's minimum, 3, is taken from every value, so {3, 5, 4} gives {0, 2, 1}; in the
        // list form each row uses its own minimum.
        Assert.True(Algorithm.BaselineOffset(new double[] { 3, 5, 4 }, ref offset, ref err));
        Assert.Equal(new double[] { 0, 2, 1 }, offset);
        dest = new List<double[]>();
        Assert.True(Algorithm.BaselineOffset(Rows(new double[] { 3, 5 }, new double[] { 10, 7 }), ref dest, ref err));
        Assert.Equal(new double[] { 0, 2 }, dest[0]);
        Assert.Equal(new double[] { 3, 0 }, dest[1]);

        double[] mean = new double[2];
        dest = new List<double[]>();
        Assert.True(Algorithm.MeanCentering(Rows(new double[] { 1, 2 }, new double[] { 3, 6 }), ref dest, ref mean, ref err));
        Assert.Equal(new double[] { 2, 4 }, mean);
        Assert.Equal(new double[] { -1, -2 }, dest[0]);
        Assert.Equal(new double[] { 1, 2 }, dest[1]);
        Assert.Equal(2.5, Algorithm.Mean(new double[] { 1, 2, 3, 4 }));
    }

    [Fact]
    public void BaselineCorrection_KeepsThePeakAndFlattensTheRest()
    {
        string err = "";
        List<double[]> dest = new List<double[]>();
        double[] y = { 1, 1.2, 1.1, 5, 1.3, 1.4, 1.2, 1.5, 1.6, 1.4 };
        // The peak of 5 at index 3 stands about 3.77 above the fitted baseline, checked to one
        // decimal, while the other points end within 0.3 of zero.
        Assert.True(Algorithm.BaselineCorrection(Rows(y), ref dest, ref err, 1, 0.05));
        Assert.Equal(3.77, dest[0][3], 1);
        Assert.All(dest[0].Where((v, i) => i != 3), v => Assert.InRange(v, -0.3, 0.3));
        // With more passes allowed the weights settle instead of the first solve being kept.
        List<double[]> onePass = new List<double[]>();
        Assert.True(Algorithm.BaselineCorrection(Rows(y), ref onePass, ref err, 1, 0.05, 1));
        Assert.NotEqual(Round(onePass[0], 3), Round(dest[0], 3));
    }

    [Fact]
    public void CubicSpline_BothForms()
    {
        double[] x = { 0, 1, 2 }, y = { 0, 1, 0 }, at = { 0, 0.5, 1, 3 };
        double[] single = new double[at.Length];
        Assert.True(Algorithm.CubicSpline(x, y, at, ref single));
        // The values match a natural spline: a second derivative of -3 at x = 1 gives 0.6875 at
        // 0.5. The point 3 lies past the last knot, where -1.5 is the value 0 at x = 2 plus the
        // end slope -1.5 times 1.
        Assert.Equal(new[] { 0, 0.6875, 1, -1.5 }, Round(single, 9));

        List<double[]> rows = new List<double[]>();
        Assert.True(Algorithm.CubicSpline(Rows(x, x), Rows(y, new double[] { 0, 2, 0 }), at, ref rows));
        Assert.Equal(new[] { 0, 0.6875, 1, -1.5 }, Round(rows[0], 9));
        Assert.Equal(new[] { 0, 1.375, 2, -3 }, Round(rows[1], 9));
    }

    [Fact]
    public void DerivativeAndGapSegment()
    {
        string err = "";
        double[] destX = null;
        List<double[]> destY = null;
        Assert.True(Algorithm.Derivative(new double[] { 1, 2, 3, 4 }, Rows(new double[] { 1, 4, 9, 16 }), 1, ref destX, ref destY, ref err));
        // Each difference of neighbours, divided by the x step, is labelled with the later x: (4 -
        // 1) / 1 = 3 at x = 2. The result has one point fewer than the input.
        Assert.Equal(new double[] { 2, 3, 4 }, destX);
        Assert.Equal(new double[] { 3, 5, 7 }, destY[0]);

        double[] x = Enumerable.Range(0, 8).Select(i => (double)i).ToArray();
        destY = new List<double[]>();
        Assert.True(Algorithm.GapSegment(x, Rows(x.Select(v => v * v).ToArray()), 1, 1, 1, ref destX, ref destY, ref err));
        // On x² with the third argument 1, the result is the slope 2x, and one point is lost at
        // each end of x = 0..7.
        Assert.Equal(x.Skip(1).Take(6), destX);
        Assert.Equal(destX.Select(v => 2 * v), Round(destY[0], 9));
        destY = new List<double[]>();
        Assert.True(Algorithm.GapSegment(x, Rows(x.Select(v => v * v * v).ToArray()), 3, 1, 1, ref destX, ref destY, ref err));
        Assert.All(destY[0], v => Assert.Equal(6, v, 5));

        Assert.False(Algorithm.GapSegment(x, Rows(x), 1, 2, 1, ref destX, ref destY, ref err));
        Assert.False(Algorithm.GapSegment(x, Rows(x), 1, 1, 0, ref destX, ref destY, ref err));
        Assert.False(Algorithm.GapSegment(x, Rows(x), 1, 9, 1, ref destX, ref destY, ref err));
    }

    private static double[] SavitzkyGolay(double[] y, int derivative, int order, int window)
    {
        string err = "";
        double[] x = Enumerable.Range(0, y.Length).Select(i => (double)i).ToArray();
        double[] destX = null;
        List<double[]> destY = new List<double[]>();
        Assert.True(Algorithm.SavitzkyGolay(x, Rows(y), derivative, order, window, ref destX, ref destY, ref err), err);
        // Half the window, window / 2, is lost at each end: 7 points with window 5 give x = 2..4.
        Assert.Equal(x.Skip(window / 2).Take(y.Length - window + 1), destX);
        return destY[0];
    }

    [Fact]
    public void SavitzkyGolay_SmoothsAndDifferentiates()
    {
        double[] steps = { 1, 2, 3, 10, 5, 6, 7 };
        // Order 0 is a moving mean: (1 + 2 + 3 + 10 + 5) / 5 = 4.2, then 5.2 and 6.2.
        Assert.Equal(new[] { 4.2, 5.2, 6.2 }, Round(SavitzkyGolay(steps, 0, 0, 5), 9));

        double[] y = Enumerable.Range(0, 30).Select(i => 0.001 * Math.Pow(i - 15, 6) + i).ToArray();
        // An order-6 fit reproduces a degree-6 polynomial, and 30 points with window 25 leave 6
        // values starting at index 12.
        Assert.Equal(Round(y.Skip(12).Take(6).ToArray(), 4), Round(SavitzkyGolay(y, 0, 6, 25), 4));

        double[] cube = Enumerable.Range(0, 10).Select(i => Math.Pow(i, 3)).ToArray();
        Assert.All(SavitzkyGolay(cube, 2, 3, 7), (v, i) => Assert.Equal(6 * (i + 3), v, 9));
        Assert.All(SavitzkyGolay(cube, 3, 3, 7), v => Assert.Equal(6, v, 9));
        Assert.All(SavitzkyGolay(cube.Select((v, i) => v * i).ToArray(), 4, 4, 9), v => Assert.Equal(24, v, 6));
    }

    [Fact]
    public void SavitzkyGolay_RefusesBadParameters()
    {
        string err = "";
        double[] destX = null;
        List<double[]> destY = new List<double[]>();
        double[] x = { 0, 1, 2, 3, 4, 5, 6 };
        // Window 4, order 5 with window 5, derivative 3 with order 2, and window 9 on 7 points are
        // each refused; err is checked after the last call.
        Assert.False(Algorithm.SavitzkyGolay(x, Rows(x), 0, 2, 4, ref destX, ref destY, ref err));
        Assert.False(Algorithm.SavitzkyGolay(x, Rows(x), 0, 5, 5, ref destX, ref destY, ref err));
        Assert.False(Algorithm.SavitzkyGolay(x, Rows(x), 3, 2, 5, ref destX, ref destY, ref err));
        Assert.False(Algorithm.SavitzkyGolay(x, Rows(x), 0, 2, 9, ref destX, ref destY, ref err));
        Assert.Equal("Not valid parameter.", err);
    }

    [Fact]
    public void Matrices_Operations()
    {
        string err = "";
        double[,] a = { { 4, 7 }, { 2, 6 } };
        // Inverse gets a copy, so a stays {{4, 7}, {2, 6}} for the later checks whatever the call
        // does to its argument.
        double[,] inverse = Matrices.Inverse((double[,])a.Clone(), ref err);
        double[,] identity = Matrices.Add(Matrices.Product(a, inverse), new double[2, 2]);
        Assert.Equal(new double[] { 1, 0, 0, 1 }, identity.Cast<double>().Select(v => Math.Round(v, 12)));
        Assert.Equal(new double[,] { { 4, 2 }, { 7, 6 } }, Matrices.Transpose(a));
        // CrossProduct(a, a) equals aᵀ·a: 4·4 + 2·2 = 20, 4·7 + 2·6 = 40 and 7·7 + 6·6 = 85.
        Assert.Equal(new double[,] { { 20, 40 }, { 40, 85 } }, Matrices.CrossProduct(a, a));
        Assert.Equal(new double[,] { { 0, 0 }, { 0, 0 } }, Matrices.Subtract(a, a));
        // For the 3×3 matrix with ones on its diagonal, the second difference of its rows, r2 -
        // 2·r1 + r0, is the single row {1, -2, 1}.
        Assert.Equal(new double[,] { { 1, -2, 1 } }, Matrices.Difference(Matrices.Diagonal(new double[3, 3], 1), 2));
        Assert.Equal(new double[,] { { 4, 0 }, { 0, 6 } }, Matrices.Diagonal(a));
        Assert.Equal(new double[,] { { 1, 2 } }, Matrices.Convert2Matrix(new double[] { 1, 2 }));
        // Multiply scales in place and returns the same array, so a[1, 1] becomes 6·2 = 12.
        Assert.Same(a, Matrices.Multiply(a, 2));
        Assert.Equal(12, a[1, 1]);
    }
}
