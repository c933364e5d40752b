/*
 * Runs principal component analysis with MathNet on dense float matrices whose rows are
 * observations and columns are variables. The constructor decomposes the smaller Gram matrix,
 * keeps loadings p and scores t = p·Xᵀ (one row per component in both) and fills
 * ExplainedVariance. Static helpers build and center the input, and WithPca chains pixel
 * selection, matrix filling, centering and construction before a callback. Several helpers cast
 * storage to DenseColumnMajorMatrixStorage, so matrices given to them must be dense, and
 * Q2xCum(Vector) must be called before Q2x or Q2xCum(int) are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.RealTime.Frames.RtFrameStackList;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Util
{
	public class BreezePca
	{


		/// <summary>
		/// X is a column within a frame and Y the frame's index in the list; Label sits outside the
		/// positional parameters, starts at 0 and still takes part in record equality.
		/// </summary>
		public record struct Point(int X, int Y)
		{
			public int Label = 0;
			
		}
		public float[] ExplainedVariance;
		private readonly Matrix<float> t;
		private readonly Matrix<float> p;
		private Vector<float> q2xCum;

		public BreezePca(Matrix<float> matrix)
		{
			try
			{
				// MathNet's threading switch is process-wide, and the finally block resets it to
				// single-threaded even if the SVD throws.
				Control.UseMultiThreading();

				MathNet.Numerics.LinearAlgebra.Factorization.Svd<float> svd;

				int rows = matrix.RowCount;
				int columns = matrix.ColumnCount;

				var matrixTransposed = ParallelTranspose(matrix);

				// Decomposes whichever Gram matrix is smaller, so 100 observations of 5000
				// variables give a 100×100 SVD instead of a 5000×5000 one.
				if (rows < columns)
				{
					svd = matrix.Multiply(matrixTransposed).Svd(true);

					// Row i of VT·X equals (Xᵀuᵢ)ᵀ, whose squared length is S[i], so dividing it
					// by sqrt(S[i]) scales it to a unit-length eigenvector of XᵀX.
					p = svd.VT.Multiply(matrix);

					var singularValues = svd.S;
					for (int i = 0; i < singularValues.Count; i++)
					{
						float s = (float)(1 / Math.Sqrt(singularValues[i]));

						for (int j = 0; j < columns; j++)
						{
							p[i, j] *= s;
						}
					}
				}
				else
				{
					svd = matrixTransposed.Multiply(matrix).Svd(true);
					p = svd.VT;
				}

				// p is k×columns and Xᵀ is columns×rows, so t holds each component's score for
				// every observation.
				t = p.Multiply(matrixTransposed);

				var singularValuesCopy = svd.S;
				int minRowCol = Math.Min(rows, columns);
				// The values in S are used as they are, because they come from decomposing a Gram
				// matrix.
				float eigValsSum = singularValuesCopy.Take(minRowCol).Sum(x => x);

				// S = [6, 3, 1] gives shares of 0.6, 0.3 and 0.1.
				ExplainedVariance = new float[minRowCol];
				for (int i = 0; i < minRowCol; i++)
				{
					ExplainedVariance[i] = singularValuesCopy[i] / eigValsSum;
				}
			}
			finally
			{
				Control.UseSingleThread();
			}
		}

		/// <summary>
		/// Element (r, c) is at c·rows + r in the input and at r·cols + c in the output; each
		/// parallel iteration owns one source column, so no two iterations write the same slot.
		/// </summary>
		public static Matrix<float> ParallelTranspose(Matrix<float> matrix)
		{
			// Access the raw data storage of the original matrix
			var inputData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)matrix.Storage).Data;
			int rows = matrix.RowCount;
			int cols = matrix.ColumnCount;

			// Create a new transposed matrix
			var transposedMatrix = CreateMatrix.Dense<float>(cols, rows);
			var outputData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)transposedMatrix.Storage).Data;

			Parallel.For(0, cols, c =>
			{
				for (int r = 0; r < rows; r++)
				{
					outputData[r * cols + c] = inputData[c * rows + r];
				}
			});

			return transposedMatrix;
		}

		/// <summary>
		/// t has one column per input row, so this is the observation count.
		/// </summary>
		public int Components()
		{
			return t.ColumnCount;
		}

		public Vector<float> T(int componentIndex)
		{
			int t_ColumnCount = t.ColumnCount;
			Vector<float> scoreComponent = CreateVector.Dense<float>(t_ColumnCount);
			for (int j = 0; j < t_ColumnCount; j++)
			{
				scoreComponent[j] = t[componentIndex, j];
			}
			return scoreComponent;
		}

		/// <summary>
		/// Result column i is t row componentIndex + i, so componentIndex + nComponents must not
		/// exceed t.RowCount.
		/// </summary>
		public Matrix<float> T(int componentIndex, int nComponents)
		{
			int totalComponents = Components();
			Matrix<float> scoreComponents = CreateMatrix.Dense<float>(totalComponents, nComponents);

			for (int i = 0; i < nComponents; i++)
			{
				for (int j = 0; j < totalComponents; j++)
				{
					scoreComponents[j, i] = t[componentIndex + i, j];
				}
			}
			return scoreComponents;
		}
		public Matrix<float> T()
		{
			return t;
		}
		public double ValueT(int componentIndex, int index)
		{
			return t[componentIndex, index];
		}

		/// <summary>
		/// Retrieves the specified component (row) of the loading matrix.
		/// </summary>
		/// <param name="componentIndex">The index of the component to retrieve.</param>
		/// <returns>A vector containing the values of the specified component.</returns>
		public Vector<float> P(int componentIndex)
		{
			int p_ColumnCount = p.ColumnCount;
			Vector<float> loadingComponent = CreateVector.Dense<float>(p_ColumnCount);
			for (int j = 0; j < p_ColumnCount; j++)
			{
				loadingComponent[j] = p[componentIndex, j];
			}
			return loadingComponent;
		}
		public Matrix<float> P(int componentIndex, int nComponents)
		{
			int p_ColumnCount = p.ColumnCount;
			Matrix<float> loadingComponent = CreateMatrix.Dense<float>(p_ColumnCount, nComponents);
			for (int j = 0; j < nComponents; j++)
			{
				for (int i = 0; i < p_ColumnCount; i++)
				{
					loadingComponent[i, j] = p[componentIndex + j, i];
				}
			}
			return loadingComponent;
		}

		/// <summary>
		/// Retrieves a single value of the loading matrix.
		/// </summary>
		/// <param name="componentIndex">The index of the component.</param>
		/// <param name="index">The index of the value within the component.</param>
		/// <returns>The loading value.</returns>
		public double ValueP(int componentIndex, int index)
		{
			return p[componentIndex, index];
		}
		public Matrix<float> P()
		{
			return p;
		}

		public void Q2xCum(Vector<float> vec)
		{
			q2xCum = vec;
		}


		public double Q2xCum(int componentIndex)
		{
			return q2xCum[componentIndex];
		}



		/// <summary>
		/// Cumulative values of 0.5, 0.8 and 0.9 give Q2x(2) ≈ 0.1.
		/// </summary>
		public double Q2x(int componentIndex)
		{
			if (componentIndex == 0)
			{
				return Q2xCum(componentIndex);
			}
			else
			{
				return Q2xCum(componentIndex) - Q2xCum(componentIndex - 1); //Difference compared to previous component
			}
		}

		/// <summary>
		/// Each pixel column of each frame becomes a row and each band a column, so 10 frames of
		/// width 640 with 200 bands give a 6400×200 matrix; each frame needs Width columns and at
		/// most BandCount rows for the writes to line up.
		/// </summary>
		public static Matrix<float> CreateAndCenterXmatrix(RealtimeFrameList xFrames)
		{
			var matrix = CreateMatrix.Dense<float>(xFrames.Count * (int)xFrames.Width!, (int)xFrames.BandCount!);

			int row = 0;
			foreach (var frame in xFrames)
			{
				var columns = (int)frame.Columns!;
				for (int column = 0; column < columns; column++)
				{
					for (int band = 0; band < frame.Rows!.Value; band++)
					{
						var col_data = frame[band, column];
						matrix[row, band] = col_data;
					}
					row++;
				}
			}
			CenterMatrix(matrix);
			return matrix;
		}


		/// <summary>
		/// Uses two parallel passes over the columns, so that every mean exists before any value
		/// changes; each iteration touches only its own column.
		/// </summary>
		public static void CenterMatrix(Matrix<float> xMatrix)
		{
			var rawData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)xMatrix.Storage).Data;
				
			int rows = xMatrix.RowCount;
			int cols = xMatrix.ColumnCount;

			float[] columnMeans = new float[cols];

			Parallel.For(0, cols, col =>
			{
				float sum = 0;
				for (int row = 0; row < rows; row++)
				{
					sum += rawData[col * rows + row];
				}
				columnMeans[col] = sum / rows;
			});

			Parallel.For(0, cols, col =>
			{
				for (int row = 0; row < rows; row++)
				{
					rawData[col * rows + row] -= columnMeans[col];
				}
			});
		}

		/// <summary>
		/// Transposes the first components rows of t, so t of 200×6400 with components 3 gives
		/// 6400×3.
		/// </summary>
		public Matrix<float> Scores(int components = 3)
		{
			return Components(T(), components);
		}

		public static Matrix<float> Components(Matrix<float> scores, int components)
		{
			var comp = CreateMatrix.Dense<float>(scores.ColumnCount, Math.Min(scores.RowCount, components));
			for (int j = 0; j < comp.RowCount; j++)
			{
				for (int i = 0; i < comp.ColumnCount; i++)
				{
					comp[j, i] = scores[i, j];
				}
			}
			return comp;
		}

		/// <summary>
		/// Overwrites the file, writing semicolon-separated rows as ISO-8859-1, with each float
		/// formatted by the writer's current culture.
		/// </summary>
		public static void SaveCsv(Matrix<float> matrix, string file)
		{
			System.IO.Directory.CreateDirectory(new System.IO.FileInfo(file).Directory!.FullName);
			using var sw = new System.IO.StreamWriter(System.IO.File.Open(file, System.IO.FileMode.Create), System.Text.Encoding.GetEncoding("ISO-8859-1"));
			for (int row = 0; row < matrix.RowCount; row++)
			{
				for (int column = 0; column < matrix.ColumnCount; column++)
				{
					if (column > 0)
					{
						sw.Write(";");
					}
					sw.Write(matrix[row, column]);
				}
				sw.WriteLine("");
			}
		}
		/// <summary>
		/// Row i of the PCA input, and so of its scores, belongs to points[i]. The band count comes
		/// from the first frame, and the callback is skipped when no pixel varies.
		/// </summary>
		public static void WithPca(ISpatialObject baseArea, RealtimeFrameList frameList, Action<BreezePca, List<Point>, List<Point>> action)
		{
			int bands = frameList[0].Rows!.Value;
			List<Point> points = new(baseArea.Count);
			List<Point> noVariancePoints = [];

			baseArea.ForEveryPixel((int x, int y) =>
			{
				if (frameList[y].HasVariance(x))
				{
					points.Add(new Point(x, y));
				}
				else
				{
					noVariancePoints.Add(new Point(x, y));
				}
			});


			if (points.Count > 0)
			{
				int pointsCount = points.Count;
				var matrix = CreateMatrix.Dense<float>(pointsCount, bands);

				// Element (i, channel) sits at i + channel·pointsCount, so each parallel iteration
				// writes only its own row.
				var rawData = ((MathNet.Numerics.LinearAlgebra.Storage.DenseColumnMajorMatrixStorage<float>)matrix.Storage).Data;

				Parallel.For(0, pointsCount, i =>
				{
					Point point = points[i];
					var frame = frameList[point.Y];
					int x = point.X;
					FloatMatrix frameD = frame.FloatMatrix[frame.Block[x]];
					int frameDx = frame.Index[x];
					for (int channel = 0; channel < bands; channel++)
					{
						rawData[i + channel * pointsCount] = frameD[channel, frameDx];
					}
				});

				CenterMatrix(matrix);

				var pca = new BreezePca(matrix);


				action(pca, points, noVariancePoints);
			}
		}

		/// <summary>
		/// Centers X in place with X's own column means, which changes the caller's matrix, then
		/// projects it onto the loadings; X needs p.ColumnCount columns.
		/// </summary>
		public Matrix<float> Predict(Matrix<float> X)
		{
			CenterMatrix(X);
			return X.Multiply(p.Transpose());
		}

		/// <summary>
		/// Variance here is the unnormalised sum of squared deviations from each row's mean.
		/// OrderByDescending is stable, so tied rows keep their order, and a sampleSize above
		/// RowCount makes trainIndices[i] throw.
		/// </summary>
		public static BreezePca CreatePcaFromSubset(Matrix<float> matrix, int sampleSize)
		{
			List<Tuple<int, float>> variances = [];

			for (int i = 0; i < matrix.RowCount; i++)
			{
				float variance = 0;
				var row = matrix.Row(i);
				var mean = row.Average();

				for (int j = 0; j < row.Count; j++)
					variance += (row[j] - mean) * (row[j] - mean);

				variances.Add(Tuple.Create(i, variance));
			}

			var trainIndices = variances
					.OrderByDescending(x => x.Item2)
					.Take(sampleSize)
					.Select(x => x.Item1) // Get original indices
					.ToList();

			var samples = CreateMatrix.Dense<float>(sampleSize, matrix.ColumnCount);
			for (int i = 0; i < sampleSize; i++)
			{
				samples.SetRow(i, matrix.Row(trainIndices[i]));
			}

			return new BreezePca(samples);
		}

		public Matrix<float> PredictRemainingRows(Matrix<float> fullMatrix, int sampleSize)
		{
			// Projects with a fresh PCA built from fullMatrix's highest-variance rows, not with
			// this instance's loadings.
			var pca = CreatePcaFromSubset(fullMatrix, sampleSize);

			return pca.Predict(fullMatrix);
		}


	}
}
