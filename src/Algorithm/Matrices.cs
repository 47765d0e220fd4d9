/*
 * Static helpers for arithmetic on rectangular double[,] matrices, plus inversion by LU
 * factorization. The Convert2Matrix overloads turn a flat sequence into a one-row matrix, or rows
 * of equal length into a rows-by-columns matrix, for the other methods to use. Inverse copies its
 * input into a jagged array, factors it with MatrixDecompose using row pivoting, and solves one
 * permuted unit vector per column through HelperSolve. Only MatrixDecompose checks shapes (it
 * requires a square matrix), so elsewhere mismatched sizes show up as IndexOutOfRangeException or
 * as results cut to the first argument's size.
 */
using System;

namespace BriraTia.Algorithm
{
  public class Matrices
  {
    /// <summary>
    /// Builds a 1-by-N row matrix; an empty array gives a 1-by-0 matrix.
    /// </summary>
    public static double[,] Convert2Matrix(double[] src)
    {
      int len = src.Length;
      double[,] matrix = new double[1, len];
      for (int i = 0; i < len; i++)
      {
        matrix[0, i] = src[i];
      }
      return matrix;
    }

    public static double[,] Convert2Matrix(System.Collections.Generic.List<double> src)
    {
      int len = src.Count;
      double[,] matrix = new double[1, len];
      for (int i = 0; i < len; i++)
      {
        matrix[0, i] = src[i];
      }
      return matrix;
    }

    /// <summary>
    /// The column count comes from the first row, so src must be non-empty; a shorter later row
    /// throws IndexOutOfRangeException, and the extra entries of a longer row are dropped.
    /// </summary>
    public static double[,] Convert2Matrix(double[][] src)
    {
      int len1 = src.Length;
      int len2 = src[0].Length;
      double[,] matrix = new double[len1, len2];
      for (int i = 0; i < len1; i++)
      {
        for (int j = 0; j < len2; j++)
        {
          matrix[i, j] = src[i][j];
        }
      }
      return matrix;
    }

    public static double[,] Convert2Matrix(System.Collections.Generic.List<double[]> src)
    {
      int len1 = src.Count;
      int len2 = src[0].Length;
      double[,] matrix = new double[len1, len2];
      for (int i = 0; i < len1; i++)
      {
        for (int j = 0; j < len2; j++)
        {
          matrix[i, j] = src[i][j];
        }
      }
      return matrix;
    }

    /// <summary>
    /// The output shape comes from matrixA alone; matrixB must be at least that large in both
    /// dimensions, or indexing throws.
    /// </summary>
    public static double[,] Add(double[,] matrixA, double[,] matrixB)
    {
      double[,] output = new double[matrixA.GetLength(0), matrixA.GetLength(1)];
      for (int i = 0; i < matrixA.GetLength(0); i++)
      {
        for (int j = 0; j < matrixA.GetLength(1); j++)
        {
          output[i, j] = matrixA[i, j] + matrixB[i, j];
        }
      }
      return output;
    }

    public static double[,] Subtract(double[,] matrixA, double[,] matrixB)
    {
      double[,] output = new double[matrixA.GetLength(0), matrixA.GetLength(1)];
      for (int i = 0; i < matrixA.GetLength(0); i++)
      {
        for (int j = 0; j < matrixA.GetLength(1); j++)
        {
          output[i, j] = matrixA[i, j] - matrixB[i, j];
        }
      }
      return output;
    }

    /// <summary>
    /// Scales src in place and returns that same array, so the caller's matrix changes.
    /// </summary>
    public static double[,] Multiply(double[,] src, double value)
    {
      for (int i = 0; i < src.GetLength(0); i++)
      {
        for (int j = 0; j < src.GetLength(1); j++)
        {
          src[i, j] *= value;
        }
      }
      return src;
    }

    /// <summary>
    /// Row-by-column product: A is m-by-k, B needs at least k rows, and the result is m by B's
    /// column count. For example, 2x3 times 3x4 gives 2x4, and each entry is a sum of 3 products.
    /// </summary>
    public static double[,] Product(double[,] matrixA, double[,] matrixB)
    {
      double[,] output = new double[matrixA.GetLength(0), matrixB.GetLength(1)];
      for (int i = 0; i < matrixA.GetLength(0); i++)
      {
        for (int j = 0; j < matrixB.GetLength(1); j++)
        {
          output[i, j] = 0;
          for (int r = 0; r < matrixA.GetLength(1); r++)
          {
            output[i, j] += matrixA[i, r] * matrixB[r, j];
          }
        }
      }
      return output;
    }

    public static double[,] Transpose(double[,] src)
    {
      double[,] matrix = new double[src.GetLength(1), src.GetLength(0)];
      for (int i = 0; i < src.GetLength(0); i++)
      {
        for (int j = 0; j < src.GetLength(1); j++)
        {
          matrix[j, i] = src[i, j];
        }
      }
      return matrix;
    }

    /// <summary>
    /// Computes transpose(A) times B, so A and B need the same row count; A 3x2 with B 3x4 gives
    /// 2x4.
    /// </summary>
    public static double[,] CrossProduct(double[,] matrixA, double[,] matrixB)
    {
      return Product(Transpose(matrixA), matrixB);
    }

    /// <summary>
    /// Returns a new matrix of src's shape with zeros off the diagonal. With value set, every
    /// diagonal entry is that value, so Diagonal(src, 1.0) on a 3x3 gives the identity. Without
    /// value, src's own diagonal is copied.
    /// </summary>
    public static double[,] Diagonal(double[,] src, double? value = null)
    {
      double[,] diag = new double[src.GetLength(0), src.GetLength(1)];
      if (value != null)
      {
        for (int i = 0; i < src.GetLength(0); i++)
        {
          for (int j = 0; j < src.GetLength(1); j++)
          {
            if (i == j)
            {
              diag[i, j] = (double)value;
            }
            else
            {
              diag[i, j] = 0;
            }
          }
        }
      }
      else
      {
        for (int i = 0; i < src.GetLength(0); i++)
        {
          for (int j = 0; j < src.GetLength(1); j++)
          {
            if (i == j)
            {
              diag[i, j] = src[i, j];
            }
            else
            {
              diag[i, j] = 0;
            }
          }
        }
      }
      return diag;
    }

    /// <summary>
    /// Subtracts each row from the next, giving one row fewer per pass, and recurses until
    /// differences reaches 1. For example, rows 1, 4, 9, 16 give 3, 5, 7 after one pass and 2, 2
    /// after two. differences should lie between 1 and the row count.
    /// </summary>
    public static double[,] Difference(double[,] src, int differences = 1)
    {
      double[,] matrix = new double[src.GetLength(0) - 1, src.GetLength(1)];
      for (int i = 1; i < src.GetLength(0); i++)
      {
        for (int j = 0; j < src.GetLength(1); j++)
        {
          matrix[i - 1, j] = src[i, j] - src[i - 1, j];
        }
      }
      if (differences == 1)
      {
        return matrix;
      }
      else
      {
        return Difference(matrix, differences - 1);
      }
    }

    /// <summary>
    /// The inverse is written column by column into matrix itself, and that same array is returned.
    /// Column i solves A x = e_i. Because the factors belong to the row-permuted matrix, b gets its
    /// 1 at the position j where perm[j] equals i.
    /// </summary>
    public static double[,] Inverse(double[,] matrix, ref string errMsg)
    {
      int n = matrix.GetLength(0);
      double[][] result = MatrixCreate(matrix.GetLength(0), matrix.GetLength(1));

      for (int i = 0; i < matrix.GetLength(0); ++i)
      {
        for (int j = 0; j < matrix.GetLength(1); ++j)
        {
          result[i][j] = matrix[i, j];
        }
      }

      int[] perm;
      int toggle;
      double[][] lum = MatrixDecompose(result, out perm, out toggle);
      if (lum == null)
      {
        errMsg = "Unable to compute inverse.";
        return matrix;
      }

      double[] b = new double[n];
      for (int i = 0; i < n; ++i)
      {
        double[] x;
        for (int j = 0; j < n; ++j)
        {
          if (i == perm[j])
            b[j] = 1.0;
          else
            b[j] = 0.0;
        }
        x = HelperSolve(lum, b);
        for (int j = 0; j < n; ++j)
        {
          matrix[j, i] = x[j];
        }
      }
      return matrix;
    }

    /// <summary>
    /// Solves L U x = b with both factors packed in one matrix, as MatrixDecompose leaves them. L
    /// has an implied unit diagonal, so the forward pass divides by nothing, and the backward pass
    /// divides by U's diagonal. b must already be in permuted row order; it is copied, not
    /// modified.
    /// </summary>
    static double[] HelperSolve(double[][] luMatrix, double[] b) // helper
    {
      int n = luMatrix.Length;
      double[] x = new double[n];
      b.CopyTo(x, 0);
      for (int i = 1; i < n; ++i)
      {
        double sum = x[i];
        for (int j = 0; j < i; ++j)
          sum -= luMatrix[i][j] * x[j];
        x[i] = sum;
      }
      x[n - 1] /= luMatrix[n - 1][n - 1];
      for (int i = n - 2; i >= 0; --i)
      {
        double sum = x[i];
        for (int j = i + 1; j < n; ++j)
          sum -= luMatrix[i][j] * x[j];
        x[i] = sum / luMatrix[i][i];
      }
      return x;
    }

    static double[][] MatrixDuplicate(double[][] matrix) // allocates/creates a duplicate of a matrix
    {
      double[][] result = MatrixCreate(matrix.Length, matrix[0].Length);
      for (int i = 0; i < matrix.Length; ++i)
        for (int j = 0; j < matrix[i].Length; ++j)
          result[i][j] = matrix[i][j];
      return result;
    }

    static double[][] MatrixCreate(int rows, int cols) // allocates/creates a matrix.
    {
      double[][] result = new double[rows][];
      for (int i = 0; i < rows; ++i)
        result[i] = new double[cols];
      return result;
    }

    /// <summary>
    /// Doolittle LU factorization with partial pivoting, done on a copy of the input. For each
    /// column j, the row with the largest absolute entry is swapped up, and the multipliers are
    /// stored below the diagonal, leaving U on and above it. perm[i] records which original row now
    /// sits at row i. toggle flips at each swap, ending as +1 or -1.
    /// </summary>
    static double[][] MatrixDecompose(double[][] matrix, out int[] perm, out int toggle)
    {
      int rows = matrix.Length;
      int cols = matrix[0].Length;
      if (rows != cols)
        throw new Exception("Attempt to decompose a non-square m");
      int n = rows;
      double[][] result = MatrixDuplicate(matrix);
      perm = new int[n];
      for (int i = 0; i < n; ++i)
      {
        perm[i] = i;
      }
      toggle = 1;
      for (int j = 0; j < n - 1; ++j)
      {
        double colMax = Math.Abs(result[j][j]);
        int pRow = j;
        for (int i = j + 1; i < n; ++i)
        {
          if (Math.Abs(result[i][j]) > colMax)
          {
            colMax = Math.Abs(result[i][j]);
            pRow = i;
          }
        }
        if (pRow != j)
        {
          double[] rowPtr = result[pRow];
          result[pRow] = result[j];
          result[j] = rowPtr;
          int tmp = perm[pRow];
          perm[pRow] = perm[j];
          perm[j] = tmp;
          toggle = -toggle;
        }
        // A zero pivot is swapped with a lower row that has a nonzero entry in this column; if
        // there is none, the method throws.
        if (result[j][j] == 0.0)
        {
          int goodRow = -1;
          for (int row = j + 1; row < n; ++row)
          {
            if (result[row][j] != 0.0)
              goodRow = row;
          }
          if (goodRow == -1)
            throw new Exception("Cannot use Doolittle's method");
          double[] rowPtr = result[goodRow];
          result[goodRow] = result[j];
          result[j] = rowPtr;
          int tmp = perm[goodRow];
          perm[goodRow] = perm[j];
          perm[j] = tmp;
          toggle = -toggle;
        }
        // Each multiplier is stored in place of the entry it eliminates, which is where
        // HelperSolve reads L from.
        for (int i = j + 1; i < n; ++i)
        {
          result[i][j] /= result[j][j];
          for (int k = j + 1; k < n; ++k)
            result[i][k] -= result[i][j] * result[j][k];
        }
      }
      return result;
    }
  }
}
