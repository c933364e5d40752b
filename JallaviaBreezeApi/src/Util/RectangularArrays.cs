/*
 * Allocates zero-filled jagged arrays of a fixed shape for several element types, so callers index
 * them as arr[i][j] or arr[i][j][k]. Every inner array is a separate object of the same length.
 * Only the two-dimensional int version also tries to hold off garbage collection during its
 * allocations, and it ends that state before returning.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Runtime;

namespace Jallavia.Breeze.Api.Util
{
	public static class RectangularArrays
	{
		public static int[][] ReturnRectangularIntArray(int size1, int size2)
		{
			// Tries to suspend garbage collection for roughly the size of the payload, for example
			// 1000×1000 ints asks for 4,000,000 bytes. The product is computed as long, and a failed
			// or rejected request only means the arrays are allocated normally.
			bool noGc;
			try
			{
				noGc = GC.TryStartNoGCRegion((long)size1 * size2 * sizeof(int));
			}
			catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException)
			{
				noGc = false;
			}
			try
			{
				// A size of 0 gives empty arrays. A negative size throws OverflowException here,
				// and the finally block still runs.
				int[][] newArray = new int[size1][];
				for (int array1 = 0; array1 < size1; array1++)
				{
					newArray[array1] = new int[size2];
				}
				return newArray;
			}
			finally
			{
				// EndNoGCRegion is called only while the region is still active. A collection
				// triggered by allocations past the requested budget has already ended it, and
				// ending it again would throw InvalidOperationException.
				if (noGc && GCSettings.LatencyMode == GCLatencyMode.NoGCRegion)
				{
					GC.EndNoGCRegion();
				}
			}
		}


		/// <summary>
		/// Builds size1·size2 inner arrays of size3 zeros, each a separate object, so 2×3×4 creates
		/// 1 + 2 + 6 arrays.
		/// </summary>
		public static int[][][] ReturnRectangularIntArray3d(int size1, int size2, int size3)
		{
			int[][][] newArray = new int[size1][][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new int[size2][];
				for (int array2 = 0; array2 < size2; array2++)
				{
					newArray[array1][array2] = new int[size3];
				}
			}
			return newArray;
		}


		public static ushort[][][] ReturnRectangularUShortArray(int size1, int size2, int size3)
		{

			ushort[][][] newArray = new ushort[size1][][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new ushort[size2][];
				for (int array2 = 0; array2 < size2; array2++)
				{
					newArray[array1][array2] = new ushort[size3];
				}
			}
			return newArray;
		}


		public static byte[][] ReturnRectangularByteArray(int size1, int size2)
		{
			byte[][] newArray = new byte[size1][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new byte[size2];
			}
			return newArray;
		}

		public static byte[][][] ReturnRectangularByteArray3d(int size1, int size2, int size3)
		{
			byte[][][] newArray = new byte[size1][][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new byte[size2][];
				for (int array2 = 0; array2 < size2; array2++)
				{
					newArray[array1][array2] = new byte[size3];
				}
			}
			return newArray;
		}


		public static float[][] ReturnRectangularFloatArray(int size1, int size2)
		{
			float[][] newArray = new float[size1][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new float[size2];
			}
			return newArray;
		}


		/// <summary>
		/// bool elements start as false; the char version below starts with '\0'.
		/// </summary>
		public static bool[][] ReturnRectangularBoolArray(int size1, int size2)
		{
			bool[][] newArray = new bool[size1][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new bool[size2];
			}
			return newArray;
		}


		public static char[][] ReturnRectangularCharArray(int size1, int size2)
		{
			char[][] newArray = new char[size1][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new char[size2];
			}
			return newArray;
		}
		public static long[][] ReturnRectangularLongArray(int size1, int size2)
		{
			long[][] newArray = new long[size1][];
			for (int array1 = 0; array1 < size1; array1++)
			{
				newArray[array1] = new long[size2];
			}
			return newArray;
		}
	}
}
