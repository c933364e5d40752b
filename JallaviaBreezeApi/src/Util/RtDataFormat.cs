/*
 * Converts between numbers and display strings and offers one in-place array increment. Parsing
 * turns commas into periods and reads the result with the invariant culture, giving NaN instead of
 * throwing. ToString(double?) uses Exp10 and CreatePattern to choose a pattern from the value's
 * magnitude, showing about nDigits significant digits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Jallavia.Breeze.Api.Util
{
	public static class RtDataFormat
	{
		/// <summary>
		/// Every comma becomes a period, so "1,5" reads as 1.5, while "1,234.5" becomes "1.234.5"
		/// and does not parse.
		/// </summary>
		public static string ConvertDelimiters(string text)
		{
			return text.Replace(",", ".");
		}

		public static string[] ToString(double[] values, int nDigits = 6)
		{
			if (values == null)
			{
				return ["N/A"];
			}

			string[] sValues = new string[values.Length];

			for (int i = 0; i < values.Length; i++)
			{
				sValues[i] = ToString(values[i], nDigits);
			}
			return sValues;
		}

		public static string? ToString(double? valIn, int nDigits = 6) // NOSONAR
		{
			if (!valIn.HasValue)
			{
				return null;
			}
			double val = valIn.Value;

			if (double.IsInfinity(val))
			{
				return "Inf";
			}
			if (double.IsNaN(val))
			{
				return "NaN";
			}
			if (Math.Abs(val) < 0.00001)
			{
				return "0";
			}
			if (nDigits < 0)
			{
				return val.ToString(CultureInfo.InvariantCulture);
			}

			double posVal = Math.Abs(val);   // "abs" of double is faster than converting to integer and test

			bool above = (int)posVal != 0;

			int nInt = Exp10(posVal, above);

			// For 123.4567 with 6 digits, Exp10 gives 3, the pattern is 0##.### and the text is
			// 123.457; 5.5 gives 1, the pattern 0.##### and the text 5.5.
			string pattern = CreatePattern(nInt, nDigits);

			return val.ToString(pattern, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Each '#' after the point adds one decimal place. When p ≤ 0 the pattern is "0." followed
		/// by nDigits - 1 '#' characters, and when p ≥ nDigits no point is written at all.
		/// </summary>
		private static string CreatePattern(int p, int nDigits)
		{
			var text = new StringBuilder(nDigits);

			if (p <= 0)
			{
				text.Append("0.");
				for (int i = 0; i < nDigits - 1; i++)
				{
					text.Append('#');
				}
			}
			else
			{
				text.Append('0');
				int i = 1;
				while (i < nDigits)
				{
					if (p == 1)
					{
						text.Append('.');
					}
					text.Append('#');
					i++;
					p--;
				}
			}

			return text.ToString();
		}

		/// <summary>
		/// Counts powers of ten: upward until 10ⁿ reaches the value (123.4 gives 3, exactly 100
		/// gives 2), or downward from 0.1 for values below 1 (0.0123 gives -1, 0.5 gives 0).
		/// </summary>
		private static int Exp10(double value, bool up)
		{
			int n = 0;
			double nToTest = 1;
			if (up)
			{
				while (nToTest < value)
				{
					nToTest *= 10;
					n++;
				}
			}
			else
			{
				nToTest /= 10;
				while (nToTest > value)
				{
					nToTest /= 10;
					n--;
				}
			}
			return n;
		}

		public static string InitialLetter(this string str)
		{
			char firstLetter = Char.ToUpper(str[0]);
			return firstLetter + str.Substring(1, str.Length - 1);
		}

		/// <summary>
		/// A string that parses to NaN, such as "NaN", also counts as not a number.
		/// </summary>
		public static bool IsNumber(string text)
		{
			return !double.IsNaN(ToNumber(text));
		}

		/// <summary>
		/// Unparseable text gives 0, and other values are truncated toward zero, so "3,9" gives 3.
		/// </summary>
		public static int ToNumberInt(this string text)
		{
			double value = ToNumber(text);
			if (double.IsNaN(value))
				return 0;
			return (int)value;
		}

		public static float ToNumberFloat(this string? text)
		{
			if (text == null)
				return float.NaN;
			if (float.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
				return result;
			return float.NaN;
		}

		public static double ToNumber(this string? text)
		{
			if (text == null)
				return double.NaN;
			if (double.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
				return result;
			return double.NaN;
		}

		/// <summary>
		/// 0.5 becomes 50 and prints as 50%, formatted with 4 significant digits.
		/// </summary>
		public static string ToPercent(double val, bool addUnit = true)
		{
			string str = ToString(val * 100, 4);
			if (addUnit)
				return str + "%";
			else
				return str;
		}

		/// <summary>
		/// With AVX2, eight ints are added per step and a scalar loop handles the rest, so a
		/// 20-element array takes two vector steps and four single ones. The fixed statement pins
		/// the array while pointers are in use.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void IncrementArrayByOne(in int[] arr)
		{
			if (Avx2.IsSupported)
			{
				fixed (int* ptr = arr)
				{
					int vectorSize = Vector256<int>.Count;
					int length = arr.Length;
					int i = 0;
					Vector256<int> one = Vector256.Create(1);
					for (; i <= length - vectorSize; i += vectorSize)
					{
						var vector = Avx.LoadVector256(ptr + i);
						vector = Avx2.Add(vector, one);
						Avx.Store(ptr + i, vector);
					}
					for (; i < length; i++)
					{
						ptr[i]++;
					}
				}
			}
			else
			{
				for (int i = 0; i < arr.Length; i++)
				{
					arr[i]++;
				}
			}
		}
	}
}
