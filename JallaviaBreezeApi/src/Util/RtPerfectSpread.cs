/*
 * Turns indexes and text into SkiaSharp colors and back. GenerateColor uses the fixed Colorscheme
 * for the first indexes and then the PerfectIndex and Rainbow tables. GetColorFromString accepts
 * #rrggbb, rgba(r,g,b,a) or a name from Colormap, GetStringFromColor writes #rrggbb, and
 * CleanColorString chains the two to normalise input.
 */
using System;
using System.Globalization;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util
{

	/// <summary>
	/// Generates visually equidistant colors in RGB space
	/// </summary>
	public class RtPerfectSpread
	{
		/// <summary>
		/// Name lookups ignore case. green maps to Lime (0, 255, 0), purple has the same value as
		/// magenta, and none and transparent are white with alpha 0.
		/// </summary>
		static readonly object[][] Colormap = [
			new object[] { "red", SKColors.Red },
			new object[] { "green", SKColors.Lime },
			new object[] { "blue", SKColors.Blue },
			new object[] { "yellow", SKColors.Yellow },
			new object[] { "orange", SKColors.Orange },
			new object[] { "white", SKColors.White },
			new object[] { "black", SKColors.Black },
			new object[] { "cyan", SKColors.Cyan },
			new object[] { "darkgray", SKColors.DarkGray },
			new object[] { "gray", SKColors.Gray },
			new object[] { "lightgray", SKColors.LightGray },
			new object[] { "magenta", SKColors.Magenta },
			new object[] { "pink", SKColors.Pink },
			new object[] { "brown", new SKColor(165, 42, 42) },
			new object[] { "purple", new SKColor(255, 0, 255) },
			new object[] { "none", new SKColor(255, 255, 255, 0) },
			new object[] { "transparent", new SKColor(255, 255, 255, 0) }
			];
		/// <summary>
		/// These are the 12 fixed RGB triples returned for indexes 0 to 11.
		/// </summary>
		static readonly int[][] Colorscheme =
		[
			[237, 32, 36],
				[58, 210, 58],
				[70, 100, 190],
				[246, 247, 109],
				[115, 225, 250],
				[207, 75, 207],
				[217, 145, 40],
				[255, 255, 225],
				[128, 128, 128],
				[32, 32, 32],
				[0, 255, 153],
				[255, 176, 224]
		];

		private const int Maxindx = 900;
		/// <summary>
		/// Both tables have Maxindx entries and start zero-filled; GenerateColor only reads them.
		/// </summary>
		internal static float[] PerfectIndex = new float[Maxindx];
		internal static char[][] Rainbow = RectangularArrays.ReturnRectangularCharArray(Maxindx, 3);

		public static SKColor GenerateColor(int index)
		{
			if (index < Colorscheme.Length)
				return new SKColor((byte)Colorscheme[index][0], (byte)Colorscheme[index][1], (byte)Colorscheme[index][2]);
			index -= Colorscheme.Length;
			// Index 15 reads PerfectIndex[3], truncates it to int and wraps it below 900 to pick
			// the Rainbow row, whose chars are then cast to bytes.
			index = (int)PerfectIndex[index % Maxindx] % Maxindx;
			return new SKColor((byte)Rainbow[index][0], (byte)Rainbow[index][1], (byte)Rainbow[index][2]);
		}

		public static string GenerateStringColor(int index)
		{
			return GetStringFromColor(GenerateColor(index));
		}

		/// <summary>
		/// Parses different formats of color strings
		/// </summary>
		public static SKColor GetColorFromString(string colorString)
		{
			// An empty string gives the default SKColor, with all channels 0.
			if (colorString.Length == 0)
				return new SKColor();
			if (colorString[0] == '#')
			{
				// Only the six-digit form is accepted, and non-hex digits make byte.Parse throw
				// FormatException.
				if (colorString.Length != 7)
				{
					throw new System.Exception("Illegal color option: " + colorString);
				}
				byte r = byte.Parse(colorString.Substring(1, 2), NumberStyles.HexNumber);
				byte g = byte.Parse(colorString.Substring(3, 2), NumberStyles.HexNumber);
				byte b = byte.Parse(colorString.Substring(5, 2), NumberStyles.HexNumber);
				return new SKColor(r, g, b);
			}
			if (colorString.StartsWith("rgba(", StringComparison.Ordinal))
			{
				// The text between "rgba(" and the last character is split on commas. Alpha is a
				// fraction read with en-US rules and scaled, so 0.5 gives 127. Red, green and blue
				// values above 255 make byte.Parse throw.
				var rgba = StringHelper.Split(colorString[5..(colorString.Length - 1)], ",", true);
				return new SKColor(byte.Parse(rgba[0]), byte.Parse(rgba[1]), byte.Parse(rgba[2]), (byte)(double.Parse(rgba[3], CultureInfo.GetCultureInfo("en-US")) * 255));
			}
			foreach (object[] colorValuePair in Colormap)
			{
				string name = colorValuePair[0].ToString()!;
				if (colorString.Equals(name,StringComparison.CurrentCultureIgnoreCase))
				{
					return (SKColor)colorValuePair[1];
				}
			}

			throw new System.Exception("Illegal color option: " + colorString);
		}

		/// <summary>
		/// Alpha is dropped and each channel becomes two lowercase hex digits, so (255, 8, 0) gives
		/// #ff0800.
		/// </summary>
		public static string GetStringFromColor(SKColor c)
		{
			char[] colorString = new char[7];
			colorString[0] = '#';

			//Red
			var str = c.Red.ToString("x");
			if (str.Length == 1)
			{
				colorString[1] = '0';
				colorString[2] = str[0];
			}
			else
			{
				colorString[1] = str[0];
				colorString[2] = str[1];
			}
			//Green
			str = c.Green.ToString("x");
			if (str.Length == 1)
			{
				colorString[3] = '0';
				colorString[4] = str[0];
			}
			else
			{
				colorString[3] = str[0];
				colorString[4] = str[1];
			}
			//Blue
			str = c.Blue.ToString("x");
			if (str.Length == 1)
			{
				colorString[5] = '0';
				colorString[6] = str[0];
			}
			else
			{
				colorString[5] = str[0];
				colorString[6] = str[1];
			}
			return new string(colorString);
		}

		/// <summary>
		/// Red gives #ff0000, and rgba(0,0,255,0.3) gives #0000ff.
		/// </summary>
		public static string CleanColorString(string colorString)
		{
			return GetStringFromColor(GetColorFromString(colorString));
		}

		/// <summary>
		/// Scales color toward black by offset + (1 - offset)·percent, so 200 with percent 0.5 and
		/// offset 0.2 gives 200·0.6 = 120.
		/// </summary>
		public static byte BlendDark(int color, double percent, double offset)
		{
			double p = CalcPercent(percent, offset);
			return (byte)(color * p + (1 - p) * 0);
		}
		private static double CalcPercent(double percent, double offset)
		{
			return offset + (1.0 - offset) * percent;
		}
	}

}
