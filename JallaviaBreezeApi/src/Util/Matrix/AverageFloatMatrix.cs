namespace Jallavia.Breeze.Api.Util.Matrix
{
    /// <summary>
    /// The element-wise mean of matrices of one size.
    /// </summary>
    public class AverageFloatMatrix : FloatMatrix
    {
        public AverageFloatMatrix(FloatMatrix[] matrices) : base(matrices[0].Rows, matrices[0].Columns)
        {
            foreach (var matrix in matrices)
            {
                Addi(matrix);
            }
            Divi(matrices.Length);
        }

        /// <summary>
        /// A column vector with the mean of each row.
        /// </summary>
        public FloatMatrix RowMeans()
        {
            var means = new FloatMatrix(Rows);
            for (int r = 0; r < Rows; r++)
            {
                double sum = 0;
                for (int c = 0; c < Columns; c++)
                {
                    sum += this[r, c];
                }
                means[r] = (float)(sum / Columns);
            }
            return means;
        }

        /// <summary>
        /// Averages the matrices after checking that they all have the size of the first, then
        /// keeps only the rows of incIdxArray, in its order, when it is given. The name tells
        /// which matrices failed the check.
        /// </summary>
        public static AverageFloatMatrix CreateCheckArray(FloatMatrix[] matrices, int[]? incIdxArray, string name)
        {
            if (matrices.Length == 0)
            {
                throw new Exception($"No {name} matrices to average");
            }
            foreach (var matrix in matrices)
            {
                if (matrix.Rows != matrices[0].Rows || matrix.Columns != matrices[0].Columns)
                {
                    throw new Exception($"The {name} matrices differ in size: {matrix.Columns}p x {matrix.Rows}w and " +
                                        $"{matrices[0].Columns}p x {matrices[0].Rows}w");
                }
            }

            var average = new AverageFloatMatrix(matrices);
            if (incIdxArray == null)
            {
                return average;
            }

            var included = new FloatMatrix(incIdxArray.Length, average.Columns);
            for (int i = 0; i < incIdxArray.Length; i++)
            {
                for (int c = 0; c < average.Columns; c++)
                {
                    included[i, c] = average[incIdxArray[i], c];
                }
            }
            return new AverageFloatMatrix(new[] { included });
        }
    }
}
