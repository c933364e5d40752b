using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;
using MathNet.Numerics.Providers.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Matrix
{
    /// <summary>
    /// Dense float matrix on MathNet with jblas-style names: a trailing i works in place (Muli,
    /// Divi, Addi) or into the given result (Mmuli, Subi). Data is the column-major storage, so
    /// element (r, c) is Data[c * Rows + r] and the single index walks down a column first.
    /// </summary>
    public class FloatMatrix
    {
        public FloatMatrix(int rows, int columns) : this(Matrix<float>.Build.Dense(rows, columns))
        {
        }

        /// <summary>
        /// A column vector of the given length.
        /// </summary>
        public FloatMatrix(int length) : this(length, 1)
        {
        }

        /// <summary>
        /// A column vector on the given array, which is used as the storage, not copied.
        /// </summary>
        public FloatMatrix(float[] data) : this(Matrix<float>.Build.Dense(data.Length, 1, data))
        {
        }

        public FloatMatrix(Matrix<float> matrix)
        {
            Matrix = matrix.Storage is DenseColumnMajorMatrixStorage<float> ? matrix : Matrix<float>.Build.DenseOfMatrix(matrix);
            Data = ((DenseColumnMajorMatrixStorage<float>)Matrix.Storage).Data;
        }

        public Matrix<float> Matrix { get; private set; }
        public float[] Data { get; private set; }

        public int Rows => Matrix.RowCount;
        public int Columns => Matrix.ColumnCount;
        public int Length => Data.Length;
        public int MatrixArea => Rows * Columns;

        public static string NativeProvider => LinearAlgebraControl.Provider.ToString() ?? "";

        public float this[int row, int column]
        {
            get => Data[column * Rows + row];
            set => Data[column * Rows + row] = value;
        }

        public float this[int index]
        {
            get => Data[index];
            set => Data[index] = value;
        }

        public float Get(int row, int column) => this[row, column];

        public void Put(int index, float value) => Data[index] = value;

        public void Put(int row, int column, float value) => this[row, column] = value;

        public void Fill(float value) => Array.Fill(Data, value);

        /// <summary>
        /// Copies the values of a matrix of the same size into this one.
        /// </summary>
        public void CopyFrom(FloatMatrix source) => Array.Copy(source.Data, Data, Data.Length);

        public FloatMatrix Transpose() => new(Matrix.Transpose());

        public FloatMatrix Pinv() => new(Matrix.PseudoInverse());

        public FloatMatrix Mmul(FloatMatrix other) => new(Matrix.Multiply(other.Matrix));

        /// <summary>
        /// result = this * other; result must not be one of the operands.
        /// </summary>
        public FloatMatrix Mmuli(FloatMatrix other, FloatMatrix result)
        {
            Matrix.Multiply(other.Matrix, result.Matrix);
            return result;
        }

        public FloatMatrix Muli(float value)
        {
            Matrix.Multiply(value, Matrix);
            return this;
        }

        /// <summary>
        /// Multiplies every column element-wise by the vector, so row r is scaled by vector[r].
        /// </summary>
        public FloatMatrix MuliColumnVector(FloatMatrix vector)
        {
            int rows = Rows;
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] *= vector.Data[i % rows];
            }
            return this;
        }

        /// <summary>
        /// A new matrix with row r divided by vector[r].
        /// </summary>
        public FloatMatrix DivColumnVector(FloatMatrix vector)
        {
            var result = new FloatMatrix(Rows, Columns);
            int rows = Rows;
            for (int i = 0; i < Data.Length; i++)
            {
                result.Data[i] = Data[i] / vector.Data[i % rows];
            }
            return result;
        }

        public FloatMatrix Divi(FloatMatrix other)
        {
            Matrix.PointwiseDivide(other.Matrix, Matrix);
            return this;
        }

        public FloatMatrix Divi(float value)
        {
            // Element by element, so dividing by zero gives infinity or NaN as float division does.
            Matrix.MapInplace(v => v / value);
            return this;
        }

        public FloatMatrix Addi(FloatMatrix other)
        {
            Matrix.Add(other.Matrix, Matrix);
            return this;
        }

        public FloatMatrix Sub(FloatMatrix other) => new(Matrix.Subtract(other.Matrix));

        /// <summary>
        /// result = this - other.
        /// </summary>
        public FloatMatrix Subi(FloatMatrix other, FloatMatrix result)
        {
            Matrix.Subtract(other.Matrix, result.Matrix);
            return result;
        }

        /// <summary>
        /// Mean of all elements.
        /// </summary>
        public double Mean()
        {
            double sum = 0;
            foreach (float value in Data)
            {
                sum += value;
            }
            return sum / Data.Length;
        }

        /// <summary>
        /// Lets go of the storage; the matrix is not usable afterwards.
        /// </summary>
        public void CleanUp()
        {
            Matrix = null!;
            Data = null!;
        }
    }
}
