using System;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public class CameraHelper
    {
        /// <summary>
        /// Converts Evince DataSize enum to Camera DataSize enum value
        /// </summary>
        /// <param name="dataTypeSize">Evince DataSize enum value </param>
        /// <returns>Camera DataSize enum value</returns>
        public static DataSize FromEvinceDataSize(int dataTypeSize)
        {
            return dataTypeSize switch
            {
                1 /* EvinceMonsterClient.DataSize.Byte */ => DataSize.Byte,
                2 /* EvinceMonsterClient.DataSize.Short */ => DataSize.Short,
                4 /* EvinceMonsterClient.DataSize.Float */ => DataSize.Float,
                8 /* EvinceMonsterClient.DataSize.Double */ => DataSize.Double,
                _ => throw new Exception($"Unsupported data size: {dataTypeSize}")
            };
        }

        /// <summary>
        /// Short maps to unsigned 16-bit, type 12, not to the signed type 2.
        /// </summary>
        public static int ToHdrDataType(DataSize dataSize)
        {
            // Data type: 1 - byte, 2 - 16 bit signed, 3 - 32 bit signed, 4 - float, 5 - double, 12 - unsigned 16bit
            return dataSize switch
            {
                DataSize.Byte => 1,   // Byte
                DataSize.Short => 12, // Char (unsigned)
                DataSize.Float => 4,  // Float
                DataSize.Double => 5, // Double
                _ => throw new Exception($"Unsupported data size: {dataSize}")
            };
        }

        /// <summary>
        /// Case-insensitive; an unknown name throws ArgumentException with the value as message.
        /// </summary>
        public static Interleave ParseInterleave(string value)
        {
            if (Enum.TryParse(value, true, out Interleave result))
            {
                return result;
            }

            throw new ArgumentException(value);
        }
    }
}
