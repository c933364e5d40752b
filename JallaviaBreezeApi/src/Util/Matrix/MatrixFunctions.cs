namespace Jallavia.Breeze.Api.Util.Matrix
{
    /// <summary>
    /// Element-wise functions that change the given matrix in place and return it.
    /// </summary>
    public static class MatrixFunctions
    {
        public static FloatMatrix Powi(FloatMatrix matrix, float exponent)
        {
            matrix.Matrix.PointwisePower(exponent, matrix.Matrix);
            return matrix;
        }

        public static FloatMatrix Sqrti(FloatMatrix matrix)
        {
            matrix.Matrix.PointwiseSqrt(matrix.Matrix);
            return matrix;
        }
    }
}
