/*
 * Holds reference target values, one float per entry, with an optional file name, and writes them
 * as a brace-enclosed "reference target" header block.
 */
using System.Globalization;
using System.Text;

namespace Jallavia.Hardware.Device.Util
{
    public class RtReferenceTarget
    {
        public RtReferenceTarget(float[] values, string file = null)
        {
            Values = values;
            File = file;
        }

        public float[] Values { get; }

        public string File { get; }

        public string ToEnviHdrString()
        {
            var sb = new StringBuilder();
            // The opening line always ends in \r\n, but each value line ends with the platform
            // newline from AppendLine. Every value but the last is followed by a comma, so [1,
            // 0.5] gives the lines "1," and "0.5" before the closing brace.
            sb.Append("reference target = {\r\n");
            for (var i = 0; i < Values.Length; i++)
            {
                sb.Append(Values[i].ToString(CultureInfo.InvariantCulture));
                if (i < Values.Length - 1) sb.Append(',');
                sb.AppendLine();
            }

            sb.Append('}');
            return sb.ToString();
        }

        public static RtReferenceTarget FromHdr(float[] values)
        {
            // A null array gives no target instead of an empty one.
            return values != null ? new RtReferenceTarget(values) : null;
        }

        public static RtReferenceTarget ForTest(int numberOfValues, float value = 1.0f)
        {
            // A negative count throws from the array allocation.
            var array = new float[numberOfValues];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }

            return new RtReferenceTarget(array);
        }
    }
}
