using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Helper class for various formating and interpretation of text numbers
    /// </summary>
    public class DataFormat
    {
        /// <summary>
        /// Comma is replaced by a dot so "1,5" parses as 1.5 under the invariant culture; thousands
        /// separators such as "1,000.5" become "1.000.5" and no longer parse.
        /// </summary>
        public static string ConvertDelimiters(string text)
        {
            return text
                .Replace(",", ".");
        }


        public static string[] ToString(double[] values, int nDigits = 6)
        {
            if (values == null)
            {
                // A null array yields a single "N/A" entry rather than null or an empty array, so
                // callers always get at least one element.
                return new[] { "N/A" };
            }

            var data = new string[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                data[i] = ToString(values[i], nDigits);
            }

            return data;
        }

        /// <summary>
        /// Formats a double value to a string with a specific number of digits
        /// The last digit is automatically rounded up
        /// </summary>
        /// <param name="val">The value to format</param>
        /// <param name="nDigits">The number of digits to end up with</param>
        /// <returns></returns>
        public static string ToString(double val, int nDigits = 6)
        {
            if (double.IsInfinity(val))
            {
                return "Inf";
            }

            if (double.IsNaN(val))
            {
                return "NaN";
            }

            // Magnitudes below 1e-5 print as "0" whatever nDigits is, so small nonzero values lose
            // their sign and size.
            if (Math.Abs(val) < 0.00001D)
            {
                return "0";
            }

            // A negative nDigits skips the digit-limiting pattern and prints the full round-trip
            // invariant form.
            if (nDigits < 0)
            {
                return val.ToString(CultureInfo.InvariantCulture);
            }

            var xVal = Math.Abs(val);
            // Values of magnitude 1 or more count decades upward from 1; smaller ones count
            // downward from 0.1, giving a zero or negative exponent.
            var up = ((int)xVal != 0);
            var exp = Exp10(xVal, up);
            return val.ToString(CreatePattern(exp, nDigits), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For p &gt; 0 the pattern puts p digit places before the dot and the rest after, for
        /// nDigits places in all. For 123.456 with 6 digits, p is 3 and the pattern is "0##.###",
        /// giving "123.456".
        /// </summary>
        private static string CreatePattern(int p, int nDigits)
        {
            var sb = new StringBuilder(nDigits);
            // Values below 1 get "0." plus nDigits-1 optional places, so leading zeros after the
            // dot count against the digit budget: 0.0012345 with 6 digits gives "0.00123".
            if (p <= 0)
            {
                sb.Append("0.");
                for (var i = 0; i < (nDigits - 1); i++)
                {
                    sb.Append('#');
                }
            }
            else
            {
                sb.Append('0');
                var i = 1;
                while (i < nDigits)
                {
                    if (p == 1)
                    {
                        sb.Append('.');
                    }

                    sb.Append('#');
                    i++;
                    p--;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the number of decades: for 123, t runs 1, 10, 100, 1000 and 3 is returned; for
        /// an exact power such as 100 it returns 2. For 0.05 it returns -1.
        /// </summary>
        private static int Exp10(double value, bool up)
        {
            var exp = 0;
            var t = 1D;
            if (up)
            {
                while (t < value)
                {
                    t *= 10D;
                    exp++;
                }
            }
            else
            {
                t /= 10D;
                while (t > value)
                {
                    t /= 10D;
                    exp--;
                }
            }

            return exp;
        }


        /// <summary>
        /// Returns a string with the first letter converted to upper case
        /// </summary>
        /// <param name="str">The string to convert.</param>
        /// <returns></returns>
        public static string InitialLetter(string str)
        {
            // Throws on null or empty input because the first character is read without a check.
            var c = char.ToUpper(str[0]);
            return c + str[1..];
        }


        /// <summary>
        /// Returns true if the text is parseable to a number, i.e. not NaN
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static bool IsNumber(string text)
        {
            return !double.IsNaN(ToNumber(text));
        }

        /// <summary>
        /// Returns the number if the string is parseable to a number, or 0 if the string is NaN
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static int ToNumberInt(string text)
        {
            var num = ToNumber(text);
            if (double.IsNaN(num))
            {
                return 0;
            }
            else
            {
                // The cast truncates toward zero, so "2.9" gives 2 and "-2.9" gives -2; values
                // outside the int range do not throw.
                return (int)num;
            }
        }

        /// <summary>
        /// Returns the number if the string is parseable to a number, or NaN
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static float ToNumberFloat(string text)
        {
            if (text == null)
            {
                return float.NaN;
            }

            // NumberStyles.Any accepts currency symbols, exponents and surrounding whitespace as
            // well as plain numbers.
            if (float.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out var res))
            {
                return res;
            }
            else
            {
                return float.NaN;
            }
        }

        /// <summary>
        /// Returns double.NaN if the string is not parseable to a number, otherwise the number
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static double ToNumber(string text)
        {
            if (text == null)
            {
                return double.NaN;
            }

            if (double.TryParse(ConvertDelimiters(text), NumberStyles.Any, CultureInfo.InvariantCulture, out var res))
            {
                return res;
            }
            else
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Converts a value to percentage with a number of max 4 digits not counting <see cref="CultureInfo.InvariantCulture"/> delimiter
        /// </summary>
        /// <param name="val">The value to convert</param>
        /// <param name="addUnit"></param>
        public static string ToPercent(double val, bool addUnit = true)
        {
            // ToPercent uses 4 digits in total, so 0.123456 becomes 12.35, then "12.35%".
            var str = ToString(val * 100, 4);
            if (addUnit)
            {
                return str + '%';
            }

            return str;
        }

        public static string FormatTemperature(double celsius)
        {
            // Negative Celsius values are shown in Kelvin instead; -10 becomes "263.15K".
            if (celsius < 0)
            {
                return ToString(celsius + 273.15, 6) + "K";
            }
            else
            {
                return ToString(celsius, 6) + "°C";
            }
        }
    }
}
