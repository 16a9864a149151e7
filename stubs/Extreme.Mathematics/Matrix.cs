// Replacement for the Extreme.Mathematics library (not served here): a dense matrix that hands
// its linear algebra (pseudo-inverse) on to MathNet.Numerics.
using System;
using Extreme.Mathematics.LinearAlgebra;
using MathNetMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;

namespace Extreme.Mathematics
{
    public enum MatrixElementOrder
    {
        RowMajor,
        ColumnMajor
    }

    public class Matrix
    {
        internal readonly MathNetMatrix Inner;

        internal Matrix(MathNetMatrix inner)
        {
            Inner = inner;
        }

        public static Matrix Create(int rowCount, int columnCount, double[] components, MatrixElementOrder elementOrder)
        {
            if (components.Length < rowCount * columnCount)
                throw new DimensionMismatchException(DimensionType.MatrixOrVectorDimensions, "components", "dimensionMismatchNotEnoughElements");
            var copy = new double[rowCount * columnCount];
            Array.Copy(components, copy, copy.Length);
            return new Matrix(elementOrder == MatrixElementOrder.ColumnMajor
                ? MathNetMatrix.Build.DenseOfColumnMajor(rowCount, columnCount, copy)
                : MathNetMatrix.Build.DenseOfRowMajor(rowCount, columnCount, copy));
        }

        /// <summary>Moore-Penrose pseudo-inverse (through the singular value decomposition).</summary>
        public Matrix GetPseudoInverse()
        {
            return new Matrix(Inner.PseudoInverse());
        }

        public Vector GetRow(int row)
        {
            return new DenseVector(Inner.Row(row).ToArray());
        }

        public Vector GetDiagonal()
        {
            return new DenseVector(Inner.Diagonal().ToArray());
        }
    }
}
