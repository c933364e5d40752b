/*
 * Reads back prediction raw files. It parses the analyse versions entry from the header, opens a
 * frame iterator, and computes flat band indices for reusing one analysis's stored values. It also
 * checks whether two files have matching dimensions.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw
{
    public class PredictionRawFile : RawFile
    {
        public PredictionRawFile(string rawFile) : base(rawFile)
        {
        }

        /// <summary>
        /// Maps each analysis uid to its version using the first two ':' parts of each entry, so
        /// the reuse flag is dropped. Entries with fewer parts are skipped, and a repeated uid
        /// makes Dictionary.Add throw.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> GetAnalyseVersions()
        {
            var result = new System.Collections.Generic.Dictionary<string, string>();
            var hdr = new RtHdrParser(HeaderFile);
            if (hdr.Contains("analyse versions"))
            {
                var versions = hdr.GetArray("analyse versions");
                foreach (string version in versions)
                {
                    var parts = version.Split(":");
                    if (parts.Length >= 2)
                    {
                        result.Add(parts[0], parts[1]);
                    }
                }
            }

            return result;
        }

        public FrameIterator CreateFrameIterator(int chunks)
        {
            return new FrameIterator(File, ReadHeader(), chunks, null, 0L, true);
        }

        /// <summary>
        /// Builds a one-band RtFrame only to learn each block's column count and starting column
        /// offset.
        /// </summary>
        public int[][] GetReuseBlocks(Analyse analyse, int blocks)
        {
            RawHeader raw = ReadHeader();
            BandNames bandNames = raw.BandNames;
            RtFrame frame = new RtFrame(new BandCount(1), raw.LineWidth, bandNames, blocks);
            var searchNames = new System.Collections.Generic.List<int>();
            for (int i = 0; i < bandNames.Count; ++i)
            {
                // Prefix match, so any band whose name begins with the uid counts, including bands
                // of another analysis whose uid starts with this one.
                if (bandNames[i].StartsWith(analyse.Uid))
                {
                    searchNames.Add(i);
                }
            }

            int lineWidth = raw.LineWidth.Value;
            int[][] indices = new int[blocks][];
            for (int block = 0; block < blocks; ++block)
            {
                var matrix = frame.GetMatrix(block);
                int columns = matrix.Columns;
                int index = frame.BlockOffset[block];
                indices[block] = new int[columns * searchNames.Count];
                int pos = 0;
                for (int col = 0; col < columns; ++col)
                {
                    foreach (int s in searchNames)
                    {
                        // Flat index into a band-major frame where band s starts at s*lineWidth;
                        // e.g. with lineWidth 100, matching bands 2 and 3 and block offset 50,
                        // column 0 yields 250 then 350. No matching band gives empty arrays.
                        indices[block][pos++] = s * lineWidth + index + col;
                    }
                }
            }

            return indices;
        }

        public bool CanResuse(RawFile rawFile)
        {
            // True only when this file exists and both headers have equal line width and frame
            // count; band names and counts are not compared.
            if (Exists)
            {
                RawHeader rawSrc = rawFile.ReadHeader();
                RawHeader rawDst = ReadHeader();
                if (rawSrc.LineWidth.Value == rawDst.LineWidth.Value &&
                    rawSrc.FrameCount.Value == rawDst.FrameCount.Value)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
