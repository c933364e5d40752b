/*
 * Maps a numeric header data type code to an internal sample type index, its size in bytes and
 * whether file samples are flagged unsigned. Codes outside 1–5 and 12–15 throw. The mapping is
 * fixed at construction and exposed read-only.
 */
using System;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class RtHdrDataType
    {
        // Translates the data type code of a header into the sample type,
        // sample size and signedness used in the file.

        private static int type_byte = 0;
        private static int type_short = 1;
        private static int type_int = 2;
        private static int type_long = 3;
        private static int type_float = 4;
        private static int type_double = 5;

        /// <summary>
        /// Codes 1, 2 and 3 map to 1-, 2- and 4-byte integers, and only code 1 is unsigned. Codes
        /// 12, 13 and 15 are the unsigned 2-, 4- and 8-byte forms, and 14 is the signed 8-byte
        /// form. For example, code 13 gives FileDataType 2, SampleSize 4 and FileUnsigned true.
        /// </summary>
        public RtHdrDataType(int dt) {
            switch (dt) {
                case 1:
                    this.FileDataType = type_byte;
                    this.SampleSize = 1;
                    this.FileUnsigned = true;
                    break;

                case 2:
                    this.FileDataType = type_short;
                    this.SampleSize = 2;
                    this.FileUnsigned = false;
                    break;

                case 3:
                    this.FileDataType = type_int;
                    this.SampleSize = 4;
                    this.FileUnsigned = false;
                    break;

                // Floating codes 4 and 5 also set FileUnsigned to true, so the flag alone cannot
                // tell integer from floating samples; FileDataType separates them.
                case 4:
                    this.FileDataType = type_float;
                    this.SampleSize = 4;
                    this.FileUnsigned = true;
                    break;

                case 5:
                    this.FileDataType = type_double;
                    this.SampleSize = 8;
                    this.FileUnsigned = true;
                    break;

                case 12:
                    this.FileDataType = type_short;
                    this.SampleSize = 2;
                    this.FileUnsigned = true;
                    break;

                case 13:
                    this.FileDataType = type_int;
                    this.SampleSize = 4;
                    this.FileUnsigned = true;
                    break;

                case 14:
                    this.FileDataType = type_long;
                    this.SampleSize = 8;
                    this.FileUnsigned = false;
                    break;

                case 15:
                    this.FileDataType = type_long;
                    this.SampleSize = 8;
                    this.FileUnsigned = true;
                    break;

                // Codes 6 to 11 and any other value land here, so an unsupported header fails at
                // construction instead of giving a sample size.
                default:
                    throw new Exception("Unknown image data type");
            }
        }

        public int FileDataType { get; }

        /// <summary>
        /// Bytes per sample, always 1, 2, 4 or 8.
        /// </summary>
        public int SampleSize { get; }

        public bool FileUnsigned { get; }
    }
}
