/*
 * Static spectral preprocessing routines on spectra held as double[] rows, usually as a
 * List<double[]>. They cover per-row normalisation (SNV, baseline offset), column mean centering,
 * iterative asymmetric least squares baseline removal, natural cubic spline resampling, plain
 * finite differences, and gap-segment and Savitzky-Golay derivatives. Several methods report
 * failure through a bool and an errMsg ref, and several append results to a caller-supplied list.
 * GapSegment and SavitzkyGolay each build a kernel and pass it to the shared private Convolution,
 * which shortens every row, so both also return a trimmed X axis. Savitzky-Golay gets its matrix
 * inverse from the private det, minor, cofactor and transpose helpers.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BriraTia.Algorithm
{
    /// <summary>
    /// 前处理的流程标识
    /// </summary>
    public enum PREPROCESS
    {
        /// <summary>
        /// 重采样
        /// </summary>
        Resample = 0,

        /// <summary>
        /// 三次样条重采样——等间距（Cubic Spline Regrid/resample）
        /// </summary>
        Cubic_Resample = 1,

        /// <summary>
        ///  Savitzky-Golay
        /// </summary>
        Savitzky_Golay = 2,

        /// <summary>
        ///  Gap-Segment
        /// </summary>
        Gap_Segment = 3,

        /// <summary>
        /// 求导
        /// </summary>
        Derivative = 4,   

        /// <summary>
        /// PLSR（计算PLS系数）
        /// </summary>
        PLSR = 5,

        /// <summary>
        /// PCA(计算特征向量)
        /// </summary>
        PCA = 6,

        /// <summary>
        /// Moving Average
        /// </summary>
        Moving_Average = 7,

        /// <summary>
        ///  SNV
        /// </summary>
        SNV = 8,

        /// <summary>
        /// SNV+Detrend
        /// </summary>
        SNV_Detrend = 9,

        /// <summary>
        /// Detrend
        /// </summary>
        Detrend = 10,

        /// <summary>
        /// MSC(多元散射校正)
        /// </summary>
        MSC = 11,

        /// <summary>
        /// 数据滤波
        /// </summary>
        Medianfilter = 12,

        /// <summary>
        ///  Mean Centering
        /// </summary>
        Mean_Centering = 13,

        /// <summary>
        /// 数据滤波--高通、低通滤波
        /// </summary>
        Smooth = 14,

        /// <summary>
        /// Linear Baseline Correction
        /// </summary>
        Linear_Baseline_Correction = 15,

        /// <summary>
        /// 基线偏移
        /// </summary>
        Baseline_Offset= 16,
        /// <summary>
        /// Total Counts
        /// </summary>
        Total_Counts = 17
    }

    /// <summary>
    /// Apart from the static logger, the class holds no state, so each result depends only on the
    /// arguments passed in.
    /// </summary>
    public class Algorithm
    {
        /// <summary>
        ///  Logger
        /// </summary>
        private static readonly ILog logFile = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region --------------SNV--------------

        /// <summary>
        /// 矫正标准正态变换
        /// </summary>
        /// <param name="src">原数据</param>
        /// <param name="dest">SNV数据</param>
        /// <param name="errMsg">错误信息</param>
        public static bool SNV(List<double[]> src, ref List<double[]> dest, ref string errMsg)
        {
            // Every public entry point writes the same call marker to the debug writer and the
            // logger, and the marker does not name the method.
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            try
            {
                // Row length comes from the first spectrum, so an empty list makes src[0] throw,
                // which the catch turns into false. Longer rows are cut to this length. A shorter
                // row throws partway through, and rows appended before it stay in dest.
                int rowCount = src.Count;
                int colCount = src[0].Length;
                double[] means = new double[rowCount];
                double[] stds = new double[rowCount];

                //求均值和标准差
                for (int i = 0; i < rowCount; ++i)
                {
                    double[] buffer = src[i];
                    means[i] = buffer.Average();
                    // StDev uses the n - 1 divisor. Example: row [1, 2, 3] has mean 2 and standard
                    // deviation 1, so its SNV row is [-1, 0, 1].
                    stds[i] = StDev(buffer);
                }

                //对原数据进行offset处理
                for (int i = 0; i < rowCount; ++i)
                {
                    double[] arrs = new double[colCount];
                    for (int j = 0; j < colCount; ++j)
                    {
                        // Double division does not throw, so a constant row (std 0) produces NaN
                        // values here and never reaches the catch.
                        arrs[j] = (src[i][j] - means[i]) / stds[i];
                    }

                    // dest must already be a list; new rows are appended after anything it holds.
                    dest.Add(arrs);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the try body lands here: its message goes to errMsg and the
                // log, and the method returns false.
                errMsg = ex.Message;
                Algorithm.logFile.ErrorFormat("Error Message: {0}", errMsg);
                return false;
            }
        }

        /// <summary>  
        /// 求标准差
        /// </summary>  
        private static double StDev(double[] src)
        {
            // Makes two passes, mean first, then the squared deviations divided by Length - 1. A
            // one-element array gives sqrt(0/0), i.e. NaN, and an empty one makes Average throw.
            double avg = src.Average();
            double stdev = 0.0;
            for (int i = 0; i < src.Length; i++)
            {
                stdev = stdev + Math.Pow(src[i] - avg, 2);
            }
            return Math.Sqrt(stdev / (src.Length - 1));
        }

        #endregion

        #region --------------Baseline Offset--------------

        /// <summary>
        /// Shifts one spectrum down by its minimum so its lowest value becomes 0, e.g. [3, 5, 4]
        /// becomes [0, 2, 1]. dest is written in place and not allocated, so it must be at least as
        /// long as src; otherwise the index error is caught and false is returned. An empty src
        /// makes Min throw, which also returns false.
        /// </summary>
        public static bool BaselineOffset(double[] src, ref double[] dest, ref string errMsg)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            try
            {
                double min = src.Min();
                for (int i = 0; i < src.Length; i++)
                {
                    dest[i] = src[i] - min;
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                Algorithm.logFile.ErrorFormat("Error Message: {0}", errMsg);
                return false;
            }

        }

        /// <summary>
        /// Row-wise version: each spectrum subtracts its own minimum into a fresh array appended to
        /// dest, leaving src unchanged.
        /// </summary>
        public static bool BaselineOffset(List<double[]> src, ref List<double[]> dest, ref string errMsg)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            try
            {
                int rowCount = src.Count;
                int colCount = src[0].Length;
                for (int i = 0; i < rowCount; i++)
                {
                    double[] srcItem = src[i];
                    double[] destItem = new double[colCount];
                    double min = srcItem.Min();
                    for (int j = 0; j < colCount; j++)
                    {
                        destItem[j] = srcItem[j] - min;
                    }
                    dest.Add(destItem);
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                Algorithm.logFile.ErrorFormat("Error Message: {0}", errMsg);
                return false;
            }
        }

        #endregion

        #region  --------------Linear Baseline Correction--------------

        /// <summary>
        /// Asymmetric least squares baseline. For each spectrum a smooth curve z is fitted by
        /// reweighted penalised least squares, and dest receives the spectrum minus z. lambda is a
        /// power of ten (6 gives a smoothness weight of 10^6). p weights points above the fit and 1
        /// - p weights points below it. maxit caps the reweighting passes per spectrum.
        /// </summary>
        public static bool BaselineCorrection(List<double[]> src, ref List<double[]> dest, ref string errMsg,
                                              int lambda = 6, double p = 0.05, int maxit = 20)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            try
            {
                int rowCount = src.Count;
                int colCount = src[0].Length;
                double[,] z = new double[rowCount, colCount];

                // The penalty matrix d depends only on the row length and lambda, so it is built
                // once and shared by every spectrum. It is colCount by colCount, so memory grows
                // with the square of the point count.
                double[,] I = Matrices.Diagonal(new double[colCount, colCount], 1);
                double[,] D = Matrices.Difference(I, 2);
                double[,] d = Matrices.Product(Matrices.Multiply(Matrices.Transpose(D), Math.Pow(10, lambda)), D);
                for (int spectra_i = 0; spectra_i < rowCount; spectra_i++)
                {
                    // Weights restart at 1 for every spectrum, so the first pass is an ordinary
                    // smoothing fit through all points.
                    double[] w = new double[colCount];

                    for (int initw_j = 0; initw_j < colCount; initw_j++)
                    {
                        w[initw_j] = 1;
                    }
                    double[] y = src[spectra_i];
                    double[] B = new double[colCount];

                    double[] z_j = new double[colCount];

                    for (int loop = 0; loop < maxit; loop++)
                    {
                        // Each pass solves (diag(w) + D'D)·z = w·y with the current weights. A is
                        // built afresh because Matrices.Inverse writes into its argument.
                        double[,] W = new double[colCount, colCount];
                        // B.GetLength(0) equals colCount. W is a fresh zero matrix, so only its
                        // diagonal needs setting.
                        for (int ywtoB_j = 0; ywtoB_j < B.GetLength(0); ywtoB_j++)
                        {
                            W[ywtoB_j, ywtoB_j] = w[ywtoB_j];
                            B[ywtoB_j] = w[ywtoB_j] * y[ywtoB_j];
                        }
                        double[,] A = Matrices.Add(W, d);
                        // Solve forms the full inverse of the dense colCount-square matrix A and
                        // multiplies it by B.
                        z_j = Solve(A, B, ref errMsg);

                        // The old weights are cloned because w is overwritten in place next, and
                        // the stop test compares old with new.
                        double[] pre_w = (double[])w.Clone();

                        for (int wj= 0; wj< colCount; wj++)
                        {
                            // A point above the fit gets p, a point below gets 1 - p, and a point
                            // exactly on it gets 0 because both comparisons are false. With p =
                            // 0.05 a peak point weighs 0.05 and a valley point 0.95, so the next
                            // fit is pulled toward the lower envelope.
                            w[wj] = p * Convert.ToInt32(y[wj] > z_j[wj]) + (1 - p) * Convert.ToInt32(y[wj] < z_j[wj]);
                        }

                        // Iteration ends early once no weight changes, meaning every point stayed
                        // on the same side of the fit; otherwise the last z_j after maxit passes
                        // is kept. With maxit 0 the loop never runs, z_j stays all zero and the
                        // spectrum passes through unchanged.
                        bool STOP = true;

                        for (int k = 0; k < w.Length; k++)
                        {
                            if (w[k] != pre_w[k])
                            {
                                STOP = false;
                                break;
                            }
                        }

                        if (STOP == true)
                        {
                            break;
                        }
                    }
                    for (int j = 0; j < colCount; j++)
                    {
                        z[spectra_i, j] = z_j[j];
                    }
                }
                // Baselines are removed only after every row is fitted, by subtracting the whole z
                // matrix at once. The difference is then split back into per-row arrays appended
                // to dest.
                double[,] subtractValue = Matrices.Subtract(Matrices.Convert2Matrix(src), z);

                for (int i = 0; i < subtractValue.GetLength(0); i++)
                {
                    double[] destItem = new double[subtractValue.GetLength(1)];

                    for (int j = 0; j < subtractValue.GetLength(1); j++)
                    {
                        destItem[j] = subtractValue[i, j];
                    }
                    dest.Add(destItem);
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                Algorithm.logFile.ErrorFormat("Error Message: {0}", errMsg);
                return false;
            }
        }

        /// <summary>
        /// Solves A·x = b by explicit inversion. b becomes a one-column matrix, is multiplied by
        /// the inverse, and the column is flattened back to an array of b's length.
        /// </summary>
        private static double[] Solve(double[,] matrixA, double[] matrixB, ref string errMsg)
        {
            double[,] inverse = Matrices.Inverse(matrixA, ref errMsg);

            double[,] B = new double[matrixB.Length, 1];

            for (int i = 0; i < matrixB.Length; ++i)
            {
                B[i, 0] = matrixB[i];
            }

            double[,] resultPro = Matrices.Product(inverse, B);
            
            double[] result = new double[resultPro.GetLength(0)];

            for (int i = 0; i < matrixB.Length; ++i)
            {
                result[i] = resultPro[i, 0];
            }
            return result;
        }

        #endregion

        #region  --------------Cubic Spline--------------

        /// <summary>
        /// Natural cubic spline through (srcX, srcY), evaluated at destX. srcX must be increasing
        /// and have at least two points, since x[2] is read. destY must be preallocated with at
        /// least destX.Length slots because results are written into it. There is no try/catch, so
        /// bad input throws to the caller; otherwise the method returns true.
        /// </summary>
        public static bool CubicSpline(double[] srcX, double[] srcY, double[] destX, ref double[] destY)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            int N = srcX.Length;
            // Working arrays are one longer than the input and used 1-based: slot i holds knot i -
            // 1 of srcX/srcY, and x[0] stays 0.
            double[] x = new double[srcX.Length + 1];
            double[] y = new double[srcX.Length + 1];
            double[] b = new double[srcX.Length + 1];

            double[] c = new double[srcX.Length + 1];
            double[] d = new double[srcX.Length + 1];
            int N1 = srcX.Length - 1;

            for (int i = 1; i <= srcX.Length; ++i)
            {
                x[i] = srcX[i - 1];
                y[i] = srcY[i - 1];

                b[i - 1] = 0;
                c[i - 1] = 0;
                d[i - 1] = 0;
            }

            // The first pass sets d[i] to the interval widths h_i and b[i] to the tridiagonal
            // diagonal 2(h_{i-1} + h_i). It sets c[i] to the change of slope between neighbouring
            // intervals, which is the right-hand side of the curvature system.
            d[1] = x[2] - x[1];
            c[2] = (y[2] - y[1]) / d[1];

            for (int i = 2; i < N; ++i)
            {
                d[i] = x[i + 1] - x[i];
                b[i] = 2 * (d[i - 1] + d[i]);
                c[i + 1] = (y[i + 1] - y[i]) / d[i];
                c[i] = c[i + 1] - c[i];
            }

            // Forward elimination of the tridiagonal system, whose off-diagonals are the widths
            // d[i-1]. It starts at 3 because knot 2 is the first unknown; knots 1 and N are fixed
            // by the natural end conditions.
            for (int i = 3; i < N; ++i)
            {
                double temp = d[i - 1] / b[i - 1];
                b[i] = b[i] - temp * d[i - 1];
                c[i] = c[i] - temp * c[i - 1];
            }

            // The last interior knot N - 1 is solved first, then back substitution runs down to 2.
            // When the loop ends, k is 1, which the b[1] line below relies on.
            c[N1] = c[N1] / b[N1];

            int k;
            for (k = N - 2; k > 1; --k)
            {
                c[k] = (c[k] - d[k] * c[k + 1]) / b[k];
            }

            // Natural end conditions: the curvature terms at the first and last knots are zero.
            c[1] = c[N] = 0.0;

            // Since k is 1 here, d[k] is d[1], the first interval width, so this gives the slope
            // at the first knot.
            b[1] = (y[2] - y[1]) / d[1] - d[k] * c[2];

            c[1] = 0.0;
            // d[1] becomes the cubic coefficient of the first interval.
            d[1] = c[2] / d[1];

            // b[N] is the slope at the last knot. Because c[N] and d[N] are zero, the curve beyond
            // the last knot is a straight line with this slope.
            b[N] = (y[N] - y[N1]) / d[N1] + d[N1] * c[N1];

            // Turns the solved values into per-interval Horner coefficients, with b the slope at
            // the left knot, c the quadratic term (scaled by 3) and d the cubic term. Each c[i +
            // 1] is read before its own scaling, so every interval uses consistent values.
            for (int i = 2; i < N; ++i)
            {
                b[i] = (y[i + 1] - y[i]) / d[i] - d[i] * (c[i + 1] + 2.0 * c[i]);
                d[i] = (c[i + 1] - c[i]) / d[i];
                c[i] = 3.0 * c[i];
            }

            c[N] = 0;
            d[N] = 0;

            // jj is the last segment index that still has a right-hand knot. i1 carries over
            // between queries, so ascending destX values reuse the current segment and search only
            // when they leave it.
            int jj = srcX.Length - 1;

            int i1 = 0;
            double x0 = 0;
            for (int i = 0; i < destX.Length; i++)
            {
                // destX is copied into destY first. Each query reads its x from destY[i] and then
                // overwrites that slot with the interpolated value.
                destY[i] = destX[i];
            }
            for (int i = 0; i < destX.Length; ++i)
            {
                x0 = destY[i];

                // A new search happens only when x0 falls left of the current segment's start or
                // right of its end.
                if ((x0 < x[i1]) || (i1 < jj && x[i1 + 1] < x0))
                {
                    i1 = 0;
                    int m = N, j;

                    // Binary search over slots 0..N for i1 with x[i1] <= x0 < x[m]; slot 0 holds 0
                    // and takes part as the lowest bound.
                    do
                    {
                        j = (i1 + m) / 2;
                        if (x0 < x[j])
                        {
                            m = j;
                        }
                        else
                        {
                            i1 = j;
                        }
                    } while (m > i1 + 1);
                }


                double f = x0 - x[i1];
                double s1 = x0 < x[1] ? 0.0 : d[i1];

                // srcY is 0-based, so srcY[i1] is the same knot as y[i1 + 1], and f is measured
                // from that knot. For x0 strictly left of x[1] with i1 = 0, both s1 and c[1] are
                // 0, so the extension is a line with the first-knot slope b[1].
                if (x0 <= x[1])
                {
                    f = x0 - x[i1 + 1];
                    destY[i] = srcY[i1] + f * (b[i1 + 1] + f * (c[i1 + 1] + f * s1));
                    continue;
                }
                else if (x0 > x[x.Length - 1])
                {
                    f = x0 - x[x.Length - 1];
                    s1 = d[d.Length - 1];
                    destY[i] = srcY[srcY.Length - 1] + f * (b[b.Length - 1] + f * (c[c.Length - 1] + f * s1));
                    continue;
                }
                // Example: knots x = 1, 2, 3 with y = 0, 1, 0 give b[1] = 1.5, c[1] = 0 and d[1] =
                // -0.5. At x0 = 1.5, i1 = 1 and f = 0.5, so the result is 0 + 0.5·(1.5 + 0.5·(0 +
                // 0.5·-0.5)) = 0.6875.
                destY[i] = y[i1] + f * (b[i1] + f * (c[i1] + f * s1));
            }
            return true;
        }

        /// <summary>
        /// Row-wise version. Row n uses its own knots srcX[n], and its coefficients are rebuilt for
        /// that row. Every row is evaluated at the same destX, so all output rows share one axis.
        /// srcX needs at least as many rows as srcY. Each result is a new array appended to destY.
        /// </summary>
        public static bool CubicSpline(List<double[]> srcX, List<double[]> srcY, double[] destX, ref List<double[]> destY)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            int rowCount = srcY.Count;
            for (int n = 0; n < rowCount; n++)
            {
                double[] dblSrcX = srcX[n];
                double[] dblSrcY = srcY[n];

                int dblSrcNum = dblSrcX.Length;
                double[] xx = new double[dblSrcX.Length + 1];
                double[] yy = new double[dblSrcX.Length + 1];
                double[] b = new double[dblSrcX.Length + 1];

                double[] c = new double[dblSrcX.Length + 1];
                double[] d = new double[dblSrcX.Length + 1];
                int N1 = dblSrcX.Length - 1;

                for (int i = 1; i <= dblSrcX.Length; ++i)
                {
                    xx[i] = dblSrcX[i - 1];
                    yy[i] = dblSrcY[i - 1];

                    b[i - 1] = 0;
                    c[i - 1] = 0;
                    d[i - 1] = 0;
                }

                d[1] = xx[2] - xx[1];
                c[2] = (yy[2] - yy[1]) / d[1];

                for (int i = 2; i < dblSrcNum; ++i)
                {
                    d[i] = xx[i + 1] - xx[i];
                    b[i] = 2 * (d[i - 1] + d[i]);
                    c[i + 1] = (yy[i + 1] - yy[i]) / d[i];
                    c[i] = c[i + 1] - c[i];
                }

                for (int i = 3; i < dblSrcNum; ++i)
                {
                    double temp = d[i - 1] / b[i - 1];
                    b[i] = b[i] - temp * d[i - 1];
                    c[i] = c[i] - temp * c[i - 1];
                }

                c[N1] = c[N1] / b[N1];

                int k;
                for (k = dblSrcNum - 2; k > 1; --k)
                {
                    c[k] = (c[k] - d[k] * c[k + 1]) / b[k];
                }

                c[1] = c[dblSrcNum] = 0.0;

                b[1] = (yy[2] - yy[1]) / d[1] - d[k] * c[2];

                c[1] = 0.0;
                d[1] = c[2] / d[1];

                b[dblSrcNum] = (yy[dblSrcNum] - yy[N1]) / d[N1] + d[N1] * c[N1];

                for (int i = 2; i < dblSrcNum; ++i)
                {
                    b[i] = (yy[i + 1] - yy[i]) / d[i] - d[i] * (c[i + 1] + 2.0 * c[i]);
                    d[i] = (c[i + 1] - c[i]) / d[i];
                    c[i] = 3.0 * c[i];
                }

                c[dblSrcNum] = 0;
                d[dblSrcNum] = 0;

                int jj = dblSrcX.Length - 1;

                int i1 = 0;
                double x0 = 0;
                // The query positions are copied into a new array per row, which then becomes that
                // row's output, so destX itself is only read.
                double[] dblDestX = new double[destX.Length];
                for (int i = 0; i < destX.Length; ++i)
                {
                    dblDestX[i] = destX[i];
                }

                for (int i = 0; i < destX.Length; ++i)
                {
                    x0 = dblDestX[i];

                    if ((x0 < xx[i1]) || (i1 < jj && xx[i1 + 1] < x0))
                    {
                        i1 = 0;
                        int m = dblSrcNum, j;

                        do
                        {
                            j = (i1 + m) / 2;
                            if (x0 < xx[j])
                            {
                                m = j;
                            }
                            else
                            {
                                i1 = j;
                            }
                        } while (m > i1 + 1);
                    }


                    double f = x0 - xx[i1];
                    double s1 = x0 < xx[1] ? 0.0 : d[i1];

                    if (x0 <= xx[1])
                    {
                        f = x0 - xx[i1 + 1];
                        dblDestX[i] = dblSrcY[i1] + f * (b[i1 + 1] + f * (c[i1 + 1] + f * s1));
                        continue;
                    }
                    else if (x0 > xx[xx.Length - 1])
                    {
                        f = x0 - xx[xx.Length - 1];
                        s1 = d[d.Length - 1];
                        dblDestX[i] = dblSrcY[dblSrcY.Length - 1] + f * (b[b.Length - 1] + f * (c[c.Length - 1] + f * s1));
                        continue;
                    }
                    dblDestX[i] = yy[i1] + f * (b[i1] + f * (c[i1] + f * s1));
                }

                destY.Add(dblDestX);
            }
            return true;
        }
        #endregion

        #region  --------------Derivative--------------
        /// <summary>
        /// Applies plain finite differences derivative times, with no division by the x step, so
        /// values are per-sample changes. Example: srcX [0, 1, 2, 3], row [1, 4, 9, 16] and
        /// derivative 1 give destX [1, 2, 3] and row [3, 5, 7]. destY is replaced, not appended;
        /// with derivative 0 it is the same list object as srcY. There is no try/catch, and errMsg
        /// is never set.
        /// </summary>
        public static bool Derivative(double[] srcX, List<double[]> srcY, int derivative, ref double[] destX, ref List<double[]> destY, ref string errMsg)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            List<double[]> absorb = srcY;

            for (int i = 0; i < derivative; ++i)
            {
                absorb = diff(absorb); //获得 1次差分矩阵
            }
            destY = absorb;

            // Each differencing drops one point, and each difference is labelled with the x of its
            // right-hand sample, so the first derivative x values are dropped.
            destX = new double[srcX.Length - derivative];
            for (int i = 0; i < srcX.Length - derivative; ++i)
            {
                destX[i] = srcX[i + derivative];
            }

            return true;
        }

        /// <summary>
        ///  差分计算
        /// </summary>
        private static List<double[]> diff(List<double[]> source)
        {
            // Every output row has the first row's length minus one. A one-column input yields
            // empty rows, and an empty list yields an empty result.
            List<double[]> temp = new List<double[]>();
            for (int j = 0; j < source.Count; j++)
            {
                double[] tempArry = new double[source[0].Length - 1];
                for (int i = 1; i < source[0].Length; i++)
                {
                    tempArry[i - 1] = source[j][i] - source[j][i - 1];
                }
                temp.Add(tempArry);
            }
            return temp;
        }
        #endregion

        #region  --------------Mean Centering--------------

        /// <summary>
        /// Subtracts each column's mean, taken over all spectra. mean is filled in place and not
        /// allocated, so it must have at least colCount entries, and the means stay with the
        /// caller. Example: rows [1, 2] and [3, 6] give mean [2, 4] and dest rows [-1, -2] and [1,
        /// 2].
        /// </summary>
        public static bool MeanCentering(List<double[]> src, ref List<double[]> dest, ref double[] mean, ref string errMsg)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            try
            {
                int rowCount = src.Count;
                int colCount = src[0].Length;

                // One buffer is reused for every column, and every row must be at least colCount
                // long.
                double[] colSrc = new double[rowCount];

                for (int i = 0; i < colCount; ++i)
                {
                    for (int j = 0; j < rowCount; ++j)
                    {
                        colSrc[j] = src[j][i];
                    }
                    mean[i] = colSrc.Average();
                }

                for (int i = 0; i < rowCount; ++i)
                {
                    double[] arrs = new double[colCount];
                    for (int j = 0; j < colCount; ++j)
                    {
                        arrs[j] = src[i][j] - mean[j];
                    }
                    dest.Add(arrs);
                }
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                Algorithm.logFile.ErrorFormat("Error Message: {0}", errMsg);
                return false;
            }
        }

        /// <summary>
        /// LINQ's Average throws InvalidOperationException on an empty array, and nothing here
        /// catches it.
        /// </summary>
        public static double Mean(double[] src)
        {
            return src.Average();
        }


        /// <summary>
        /// Column means that skip NaN and infinite entries. Each column divides by its own count of
        /// finite values, so a column with none gives 0/0, i.e. NaN.
        /// </summary>
        private static double[] ColMeans(double[,] src)
        {
            double[] nonNA = new double[src.GetLength(1)];
            double[] suM = new double[src.GetLength(1)];
            double[] result = new double[src.GetLength(1)];

            for (int i = 0; i < src.GetLength(1); i++)
            {
                for (int j = 0; j < src.GetLength(0); j++)
                {
                    if (!(double.IsNaN(src[j, i])) && !(double.IsInfinity(src[j, i])))
                    {
                        suM[i] += src[j, i];
                        ++nonNA[i];
                    }
                }
            }

            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = suM[i] / nonNA[i];
            }

            return result;
        }

        #endregion

        #region  --------------Derivative--------------
        /// <summary>
        ///  卷积函数 
        /// </summary>
        /// <param name="originabsorb">吸光度的数据</param>
        /// <param name="f">卷积核</param>
        /// <param name="absorb">新的吸光度的数据</param>
        /// <param name="errorMessage">错误信息</param>
        private static bool Convolution(List<double[]> originabsorb, double[] f, ref List<double[]> absorb, ref string errorMessage)
        {
            #region 卷积
            // Valid-mode sliding dot product. The kernel is not reversed, so output j is the sum
            // over a of row[j + a]·f[a], and each row shrinks by f.Length - 1. Example: f = [-0.5,
            // 0, 0.5] on [1, 4, 9] gives the single value 4. absorb must be non-null, since rows
            // are appended.
            int sLength = originabsorb.Count;
            int xValLength = originabsorb[0].Length;
            int filterLength = f.Length;
            int wLength = xValLength - filterLength + 1;
            // The length check uses only the first row, so the other rows must be at least as
            // long.
            if (wLength <= 0)
            {
                errorMessage = "Not valid parameter.";
                Algorithm.logFile.Warn("Not valid parameter.");
                return false;
            }
            double[,] A = new double[sLength, xValLength];
            double[,] c = new double[sLength, wLength];
            #region 转换为矩阵
            for (int i = 0; i < sLength; i++)
            {
                for (int j = 0; j < xValLength; j++)
                {
                    // Each value is copied into a rectangular matrix through its string form.
                    A[i, j] = double.Parse(originabsorb[i].GetValue(j).ToString());
                }
            }
            #endregion
            #region 卷积运算
            for (int i = 0; i < sLength; i++)
            {
                double[] intermediate = new double[wLength];
                for (int j = 0; j < wLength; j++)
                {
                    for (int a = 0; a < filterLength; a++)
                    {
                        // c starts at zero as a new array, so it can accumulate directly.
                        c[i, j] = c[i, j] + A[i, j + a] * f[a];
                    }
                    intermediate[j] = c[i, j];
                }
                absorb.Add(intermediate);
            }
            #endregion
            #endregion

            return true;
        }

        /// <summary>
        ///  卷积函数 
        /// </summary>
        /// <param name="originabsorb">吸光度的数据</param>
        /// <param name="f">卷积核</param>
        /// <param name="absorb">新的吸光度的数据</param>
        /// <param name="factor">结果的乘数</param>
        /// <param name="errorMessage">错误信息</param>
        private static bool Convolution(List<double[]> originabsorb, double[] f, ref List<double[]> absorb, int factor, ref string errorMessage)
        {
            #region 卷积
            // Same as the previous overload, except each summed value is multiplied by factor;
            // SavitzkyGolay uses this for its k! scaling.
            int sLength = originabsorb.Count;
            int xValLength = originabsorb[0].Length;
            int filterLength = f.Length;
            int wLength = xValLength - filterLength + 1;
            if (wLength <= 0)
            {
                errorMessage = "Not valid parameter.";
                Algorithm.logFile.Warn("Not valid parameter.");
                return false;
            }
            double[,] A = new double[sLength, xValLength];
            double[,] c = new double[sLength, wLength];
            #region 转换为矩阵
            for (int i = 0; i < sLength; i++)
            {
                for (int j = 0; j < xValLength; j++)
                {
                    A[i, j] = double.Parse(originabsorb[i].GetValue(j).ToString());
                }
            }
            #endregion
            #region 卷积运算
            for (int i = 0; i < sLength; i++)
            {
                double[] intermediate = new double[wLength];
                for (int j = 0; j < wLength; j++)
                {
                    for (int a = 0; a < filterLength; a++)
                    {
                        c[i, j] = c[i, j] + A[i, j + a] * f[a];
                    }
                    intermediate[j] = c[i, j] * factor;
                }
                absorb.Add(intermediate);
            }
            #endregion
            #endregion

            return true;
        }

        #endregion

        #region ------------------Gap Segment------------------


        /// <summary>
        /// Gap-segment derivative. Blocks of segment equal weights, separated by gap zero weights,
        /// are combined with alternating binomial signs. The weights are [-1, 1] for derivative 1,
        /// [1, -2, 1] for 2 and [-1, 3, -3, 1] for 3. Any other derivative value gets [1, -4, 6,
        /// -4, 1].
        /// </summary>
        public static bool GapSegment(double[] srxX, List<double[]> srcY, int derivative, int gap, int segment,
                                                                ref double[] destX, ref List<double[]> destY, ref string errMsg)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            /*************** 参数Check *******************/
            if (gap < 1 | gap % 2 == 0)
            {
                errMsg = "Gap should be odd and >= 1.";
                Algorithm.logFile.Warn("Gap should be odd and >= 1.");
                return false;
            }
            if (segment < 1)
            {
                errMsg = "Segment should be  >=1.";
                Algorithm.logFile.Warn("Segment should be  >=1.");
                return false;
            }
            /**************** 参数check end  **********************/
            double[] gap_os_vector = new double[gap];
            for (int i = 0; i < gap_os_vector.Length; ++i)
            {
                gap_os_vector[i] = 0;
            }
            double[] segment_os_vector = new double[segment];
            for (int i = 0; i < segment_os_vector.Length; ++i)
            {
                segment_os_vector[i] = 1;
            }
            // index is the write cursor shared by FillSegment and FillGap. For derivative d from 1
            // to 4 the kernel length is (d + 1)·segment + d·gap; for example, derivative 2,
            // segment 3 and gap 1 give 11.
            int index = 0;
            double[] fp;
            int factorial;
            // factorial is d! for the chosen layout and feeds the normalisation below.
            if (derivative == 1)
            {
                fp = new double[segment_os_vector.Length * 2 + gap_os_vector.Length];
                FillSegment(ref fp, ref index, -1, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, 1, segment_os_vector.Length);
                factorial = 1;
            }
            else if (derivative == 2)
            {
                fp = new double[segment_os_vector.Length * 3 + gap_os_vector.Length * 2];
                FillSegment(ref fp, ref index, 1, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, -2, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, 1, segment_os_vector.Length);
                factorial = 2;
            }
            else if (derivative == 3)
            {
                fp = new double[segment_os_vector.Length * 4 + gap_os_vector.Length * 3];
                FillSegment(ref fp, ref index, -1, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, 3, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, -3, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, 1, segment_os_vector.Length);
                factorial = 6;
            }
            else
            {
                fp = new double[segment_os_vector.Length * 5 + gap_os_vector.Length * 4];
                FillSegment(ref fp, ref index, 1, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, -4, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, 6, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, -4, segment_os_vector.Length);
                FillGap(ref fp, ref index, gap_os_vector.Length);
                FillSegment(ref fp, ref index, 1, segment_os_vector.Length);
                factorial = 24;
            }

            // Positions jj run from -(L - 1)/2 to +(L - 1)/2 in steps of 1, centred on the
            // kernel's middle. For an even length they are half-integers: derivative 2, segment 2
            // and gap 1 give L = 8 and positions -3.5 to 3.5.
            decimal dec = Math.Round((decimal)(fp.Length - 1) / 2, 1);

            double[] jj = new double[fp.Length];

            dec = -dec;
            for (int i = 0; i < jj.Length; ++i)
            {
                jj[i] = (double)dec;
                dec += 1;
            }

            // The kernel is divided by the sum of j^derivative times its weight, over derivative
            // factorial (1, 2, 6 or 24). This makes the kernel return exactly 1 on
            // j^derivative/derivative!, so the output is a derivative per sample step. Example:
            // derivative 1, segment 1, gap 1 gives fp = [-1, 0, 1] and sssm = 2, so f = [-0.5, 0,
            // 0.5], a central difference. 1/6 is rounded to 0.1666667 first.
            double sssm = (double)Math.Round(1 / (decimal)factorial, 7) * Sum(jj, derivative, fp);


            double[] f = new double[fp.Length];

            for (int i = 0; i < f.Length; ++i)
            {
                f[i] = fp[i] / sssm;
            }

            // destY receives rows that are L - 1 points shorter than those of srcY.
            if (!(Convolution(srcY, f, ref destY, ref errMsg)))
            {
                return false;
            }

            // gap_len is the half width (L - 1)/2. destX takes srcX from index (int)gap_len, one
            // value per output point, so each value sits at its window's centre, or just left of
            // it for even L. Example: L = 3 with 10 points gives destX = srcX[1..8].
            decimal gap_len = Math.Round((decimal)(f.Length - 1) / 2, 1);
            index = 0;

            destX = new double[(int)(srxX.Length - 2 * gap_len)];

            for (int i = (int)gap_len; i < destY[0].Length + (int)gap_len; i++)
            {
                destX[index] = srxX[i];
                index++;
            }

            return true;
        }

        /// <summary>
        /// Writes length copies of weight from index on and moves index past them, so consecutive
        /// calls lay blocks end to end.
        /// </summary>
        private static void FillSegment(ref double[] fp, ref int index, int weight, int length)
        {
            for (int i = 0; i < length; i++)
            {
                fp[index] = weight;
                index++;
            }
        }

        /// <summary>
        /// Writes length zeros from index on and advances index; these are the skipped points
        /// between segments.
        /// </summary>
        private static void FillGap(ref double[] fp, ref int index, int length)
        {
            for (int i = 0; i < length; i++)
            {
                fp[index] = 0;
                index++;
            }
        }

        /// <summary>
        /// Weighted moment of the kernel, the sum of jj[i]^deri·fp[i]. With fp = [-1, 0, 1], jj =
        /// [-1, 0, 1] and deri 1 it is 2.
        /// </summary>
        private static double Sum(double[] jj, int deri, double[] fp)
        {
            double sum = 0;
            for (int i = 0; i < jj.Length; i++)
            {
                sum += Math.Pow(jj[i], deri) * fp[i];
            }
            return sum;
        }
        #endregion

        #region ------------------SavitzkyGolay------------------

        /// <summary>
        /// Savitzky-Golay smoothing or derivative. A polynomial of degree polyorder is
        /// least-squares fitted over each window of winsize points, and each row is convolved with
        /// the fit row for the requested derivative. Output rows are winsize - 1 points shorter,
        /// and destX is trimmed to the window centres. destY must be non-null, since rows are
        /// appended.
        /// </summary>
        public static bool SavitzkyGolay(double[] srcX, List<double[]> srcY, int derivative,
                                                                   int polyorder, int winsize, ref double[] destX,
                                                                   ref List<double[]> destY, ref string errMsg)
        {
            DBG.WriteLine("API Calling...");
            Algorithm.logFile.Info("API Calling...");

            /* ***** 参数Check ***** */
            if (winsize % 2 == 0)
            {
                errMsg = "Window size should be odd.";
                Algorithm.logFile.Warn("Window size should be odd.");
                return false;
            }
            // Keeping polyorder below winsize gives more distinct offsets than polynomial terms,
            // so the normal matrix inverted below is nonsingular.
            if (polyorder >= winsize)
            {
                errMsg = "Window size should be greater than polynomial order.";
                Algorithm.logFile.Warn("Window size should be greater than polynomial order.");
                return false;
            }
            if (polyorder < derivative)
            {
                errMsg = "Polynomial Order should be geater or equal to derivative.";
                Algorithm.logFile.Warn("Polynomial Order should be geater or equal to derivative.");
                return false;
            }
            /* ***** 参数Check 完毕 ***** */

            int gap = (winsize - 1) / 2;
            // basis is the Vandermonde matrix of offsets -gap..gap, and T is its transpose. f =
            // (T·basis)⁻¹·T, so row k of f gives the fitted x^k coefficient at offset 0 as a
            // weighted sum of the window values.
            double[,] basis = outer(gap, polyorder);
            int gaplen = 2 * gap + 1;
            double[,] T = GetTbasis(basis, gaplen, polyorder);

            // 求矩阵的逆矩阵
            double[,] TT = Matrices.Product(T, basis);
            double[,] temp = new double[TT.GetLength(0), TT.GetLength(0)];
            // The inverse is the adjugate divided by the determinant. The helpers use fixed
            // 100×100 scratch arrays, so polyorder must stay below 100.
            double dp = det(TT, TT.GetLength(0));
            inverse(TT, temp, TT.GetLength(0), dp);

            double[,] f = Matrices.Product(temp, T);

            double[] ss = new double[f.GetLength(1)];

            // Example: winsize 5, polyorder 2 and derivative 0 give the smoothing kernel [-3, 12,
            // 17, 12, -3]/35.
            for (int i = 0; i < ss.Length; ++i)
            {
                ss[i] = f[derivative, i];
            }

            // The x^k coefficient is the k-th derivative over k!, so output from the second
            // derivative on is multiplied by k! (2, 6, 24).
            int factorial = 1;
            for (int k = 2; k <= derivative; k++)
                factorial *= k;
            // For derivatives 0 and 1, k! is 1, so the unscaled overload is enough.
            if (derivative >= 2)
            {
                #region 卷积2
                if (!(Convolution(srcY, ss, ref destY, factorial, ref errMsg)))
                {
                    return false;
                }
                #endregion
            }
            else
            {
                #region 卷积1
                if (!(Convolution(srcY, ss, ref destY, ref errMsg)))
                {
                    return false;
                }
                #endregion
            }

            int index = 0;

            // destX takes srcX from index gap, one value per output point, which centres each
            // window; winsize 5 with 10 points gives srcX[2..7].
            destX = new double[destY[0].Length];

            for (int i = gap; i < destY[0].Length + gap; i++)
            {
                destX[index] = srcX[i];
                index++;
            }

            return true;
        }

         #region 有关于SavitzkyGolay  矩阵函数

        /// <summary>
        /// Row i raises offset i - gap to the powers 0..polyorder; Math.Pow gives 0^0 = 1, so
        /// column 0 is all ones. Example: gap 1 and polyorder 2 give rows [1, -1, 1], [1, 0, 0],
        /// [1, 1, 1].
        /// </summary>
        private static double[,] outer(int gap, int polyorder)
        {
            double[,] basis = new double[gap * 2 + 1, polyorder + 1];
            int length = gap * 2 + 1;
            int[] X = new int[length];
            int num = -gap;

            for (int i = 0; i < length; i++)
            {
                X[i] = num;
                num += 1;
            }

            for (int i = 0; i < length; i++)
            {
                for (int j = 0; j < polyorder + 1; j++)
                {
                    basis[i, j] = Math.Pow(X[i], j);
                }
            }

            return basis;
        }

        /// <summary>
        /// Transposes basis into a (poly + 1) by gaplen matrix.
        /// </summary>
        private static double[,] GetTbasis(double[,] basis, int gaplen, int poly)
        {
            double[,] T = new double[poly + 1, gaplen];
            for (int i = 0; i < gaplen; i++)
            {
                for (int j = 0; j < poly + 1; j++)
                {
                    T[j, i] = basis[i, j];
                }
            }
            return T;
        }

        /// <summary>  
        /// 方阵求行列式的值  
        /// </summary>  
        /// <param name="matrix">方阵矩阵</param>  
        /// <returns>返回行列式的值</returns>  
        static double DetValue(double[,] matrix)
        {
            // Laplace expansion along the first row with alternating signs, recursing down to the
            // 2×2 case. Each minor drops row 0 and column i.
            double result = 0;

            int sign = 1;

            if (matrix.GetLength(0) == 2)
            {
                return (matrix[0, 0] * matrix[1, 1] - matrix[0, 1] * matrix[1, 0]);
            }

            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                double[,] tmpMatrix = new double[matrix.GetLength(0) - 1, matrix.GetLength(1) - 1];

                for (int j = 0; j < matrix.GetLength(0) - 1; j++)
                {
                    for (int k = 0; k < matrix.GetLength(1) - 1; k++)
                    {
                        tmpMatrix[j, k] = matrix[j + 1, k >= i ? k + 1 : k];
                    }
                }
                result = result + sign * matrix[0, i] * DetValue(tmpMatrix);
                sign = -1 * sign;
            }

            return result;
        }


        /// <summary>
        /// Writes the inverse of the n×n matrix a into d, given its determinant. A 1×1 matrix is a
        /// plain reciprocal; larger ones go through cofactor and transpose. A zero det gives
        /// infinities or NaN, because the division is in doubles.
        /// </summary>
        static void inverse(double[,] a, double[,] d, int n, double det)
        {
            if (n == 1)
            {
                d[0, 0] = 1 / a[0, 0];
                return;
            }

            cofactor(a, d, n, det);
        }

        /// <summary>
        /// For each entry (h, p), copies a without row h and column p into b and stores (-1)^(h+p)
        /// times that minor's determinant in c. transpose then turns this cofactor matrix into the
        /// adjugate divided by determinte.
        /// </summary>
        static void cofactor(double[,] a, double[,] d, int n, double determinte)
        {
            double[,] b = new double[100, 100];
            double[,] c = new double[100, 100];
            int p, h = 0, i, j;
            for (h = 0; h < n; h++)
            {
                for (p = 0; p < n; p++)
                {
                    int m = 0;
                    int n1 = 0;
                    for (i = 0; i < n; i++)
                    {
                        for (j = 0; j < n; j++)
                        {
                            if (i != h && j != p)
                            {
                                b[m, n1] = a[i, j];
                                // n1 wraps after n - 1 columns to start the next row of b. For n =
                                // 2 it wraps after every element, so b holds the single remaining
                                // entry.
                                if (n1 < (n - 2))
                                {
                                    n1++;
                                }
                                else
                                {
                                    n1 = 0;
                                    m++;
                                }
                            }
                        }
                    }
                    c[h, p] = Math.Pow(-1, h + p) * det(b, n - 1);
                }
            }
            transpose(c, d, n, determinte);
        }

        /// <summary>
        /// Recursive Laplace expansion along row 0 that reads only the top-left n×n part of a, so
        /// cofactor's larger scratch arrays can be passed in. The work grows factorially with n.
        /// </summary>
        static double det(double[,] a, int n)
        {
            int j;
            double[,] b = new double[n, n];
            double d = 0;

            if (n == 1)
            {
                return (a[0, 0]);
            }

            if (n == 2)
            {
                return (a[0, 0] * a[1, 1] - a[0, 1] * a[1, 0]);
            }

            for (j = 0; j < n; j++)
            {
                // b is reused for every column j. minor overwrites its (n-1)×(n-1) part before
                // each recursive call, so nothing from the previous column carries over.
                minor(b, a, j, n);
                d = d + a[0, j] * Math.Pow(-1, j) * det(b, n - 1);
            }

            return d;
        }

        /// <summary>
        /// Copies rows 1..n-1 of a, skipping column i, into b row by row with n - 1 columns per
        /// row.
        /// </summary>
        static void minor(double[,] b, double[,] a, int i, int n)
        {
            int j, p, m, n1;
            m = 0;
            n1 = 0;
            for (p = 1; p < n; p++)
            {
                for (j = 0; j < n; j++)
                {

                    if (j != i)
                    {
                        b[m, n1] = a[p, j];
                        n1++;
                        if (n1 == (n - 1))
                        {
                            m++;
                            n1 = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Transposes the cofactor matrix and divides by det, leaving the inverse in d. at is fixed
        /// at 100×100, so n must not exceed 100.
        /// </summary>
        static void transpose(double[,] c, double[,] d, int n, double det)
        {
            int i, j;
            double[,] at = new double[100, 100];
            for (i = 0; i < n; i++)
            {
                for (j = 0; j < n; j++)
                {
                    at[i, j] = c[j, i];
                }
            }

            for (i = 0; i < n; i++)
            {
                for (j = 0; j < n; j++)
                {
                    d[i, j] = at[i, j] / det;
                }
            }
        }
        #endregion
        #endregion
    }
}
