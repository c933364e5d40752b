/*
 * Static conversions between byte sizes, DataSize values, header data type codes and Interleave
 * names. Every method throws on a value it does not map.
 */
using System;

namespace Jallavia.HardwareSDK.Device.Devices.Cameras
{
    public class CameraHelper
    {
        public static DataSize FromEvinceDataSize(int dataTypeSize)
        {
            // Accepts 1, 2, 4 or 8 bytes per value; any other size throws.
            return dataTypeSize switch
            {
                1 => DataSize.Byte,
                2 => DataSize.Short,
                4 => DataSize.Float,
                8 => DataSize.Double,
                _ => throw new Exception($"Unsupported data size: {dataTypeSize:D}")
            };
        }

        /// <summary>
        /// The returned codes are not byte sizes (Short gives 12, Double gives 5), so this is not
        /// the inverse of FromEvinceDataSize.
        /// </summary>
        public static int ToHdrDataType(DataSize dataSize)
        {
            switch (dataSize)
            {
                case DataSize.Byte:
                    return 1;
                case DataSize.Short:
                    return 12;
                case DataSize.Float:
                    return 4;
                case DataSize.Double:
                    return 5;
            }
            throw new Exception($"Unsupported data size: {dataSize}");
        }


        public static Interleave ParseInterleave(string value)
        {
            // Matching ignores case. A value that fails to parse throws ArgumentException with the
            // value as its message.
            if (Enum.TryParse<Interleave>(value, true, out var interleave))
            {
                return interleave;
            }
            throw new ArgumentException(value);
        }
    }
}
