/*
 * Writes prediction results as a raw data file plus a separate header file. WriteRawFileAndHeader
 * checks the frame stacks and derives band names, an optional crop rectangle and extra ENVI header
 * text from the stacks' analyses. It streams every model frame through RtFileFrameWriter, and only
 * then writes the header with the final line width and frame count. RtFileFrameWriter gathers each
 * frame's values from scattered block matrices into contiguous float rows. It appends those rows
 * to a file stream that it owns until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw
{
    /// <summary>
    /// Static entry points; the nested RtFileFrameWriter does the per-row file output.
    /// </summary>
    public class PredictionRawAndHeaderFileWriter
    {
        //Always write header
        public static void WriteRawFileAndHeader(IRawFile rawFile, RtFramesAndRefs framesAndRefs, bool realname = false)
        {
            // The header description comes from the metadata properties' description text.
            WriteRawFileAndHeader(rawFile, framesAndRefs.Frames, framesAndRefs.MetaDataProperties.ToDescription(), realname);
        }

        public static void WriteRawFileAndHeader(IRawFile rawFile, RtFrameStackList frameStackList, string description = "", bool realname = false)
        {
            // Only the first stack is checked for model frames; an empty list, or a first stack
            // without model frames, throws before any file is touched.
            if (frameStackList.Count == 0 || !frameStackList[0].HasModelFrames)
            {
                throw new Exception("Can't write empty raw file");
            }

            DataSize dataSize = DataSize.Float;
            BandNames forgeBandNames = BandNames.FromModelFrames(frameStackList, realname);
            SKRect? boundingBox = frameStackList.BoundingBox;

            
            //Analyse version.
            RawFileHeaderWriter.ExtraHeaderValues? analyseVersions = null;

            // Classification entries are added only when realname is set; with several analyses
            // each entry is prefixed by its category factor name and a space so the entries stay
            // distinct.
            if (realname)
            {
                //Analyse classification
                var analyses = frameStackList.GetAnalysis(true);
                if (analyses.Count > 0)
                {
                    analyseVersions = new RawFileHeaderWriter.ExtraHeaderValues("ENVI Classification");
                    foreach (Analyse analyse in analyses)
                    {
                        var categoryFactor = analyse.CategoryFactor;
                        analyseVersions.Append(categoryFactor.ToEnviClassificationFormat(analyses.Count > 1 ? categoryFactor.Name + " " : ""));
                    }
                }

            }


            var buf = new System.Text.StringBuilder();
            // Collects comma-separated "uid:version:reuse" triples for analyses that have a
            // version; e.g. uid A with version 2 and Reuse true, plus uid B with an empty version,
            // gives "A:2:1". PredictionRawFile.GetAnalyseVersions reads this list back.
            foreach (Analyse analyse in frameStackList.GetAnalysis(false))
            {
                if (!string.IsNullOrEmpty(analyse.Version))
                {
                    if (buf.Length > 0)
                    {
                        buf.Append(',');
                    }

                    buf.Append(analyse.Uid);
                    buf.Append(':');
                    buf.Append(analyse.Version);
                    buf.Append(':');
                    buf.Append(analyse.Reuse ? "1" : "0");
                }
            }

            if (buf.Length > 0)
            {
                // Extends the classification block if one was built, separating the two parts with
                // a newline; otherwise it starts a plain ENVI block.
                analyseVersions ??= new RawFileHeaderWriter.ExtraHeaderValues("ENVI");
                if (analyseVersions.HasText)
                {
                    analyseVersions.Append("\n");
                }
                analyseVersions.Append("analyse versions = {" + buf + "}\n");
            }

            // Created before the try, so if opening the file throws there is nothing to dispose;
            // the file is created or truncated here.
            PredictionRawAndHeaderFileWriter.RtFileFrameWriter rawFileFrameWriter = new(rawFile.File,
                forgeBandNames.ToBandCount(), frameStackList.Width, dataSize, boundingBox);
            try
            {
                var usedAnalyse = frameStackList.GetAnalysis(false);
                // Data order is stack by stack, and within a stack the order in which
                // GetAnalysis(false) returns the analyses.
                foreach (RtFrameStack frameStack in frameStackList)
                {
                    foreach (Analyse analyse in usedAnalyse)
                    {
                        rawFileFrameWriter.WriteFrame(frameStack.ModelFrame(analyse));
                    }
                }

                // The header line width follows the crop, e.g. a box 64 wide on a 512-wide list
                // writes 64.
                LineWidth forgeLineWidth = frameStackList.Width;
                if (boundingBox != null)
                {
                    forgeLineWidth = new LineWidth((int)boundingBox.Value.Width);
                }

                // The header is written only after all frames, so an exception while writing
                // frames skips this step.
                RawFileHeaderWriter.WriteHeader(rawFile.HeaderFile, forgeBandNames.ToBandCount(), forgeLineWidth,
                    forgeBandNames, dataSize, null,
                    new FrameCount(frameStackList.Count), description, null, 0, analyseVersions);
            }
            finally
            {
                rawFileFrameWriter?.Dispose();
            }
        }


        /// <summary>
        /// Writes float frames row by row, cropping columns to an optional bounding box.
        /// </summary>
        public class RtFileFrameWriter : IDisposable
        {
            private readonly SKRect? _boundingBox;
            private readonly float[] tempCopyArray;
            private readonly byte[] _byteBuffer;
            private readonly FileStream _fileStream;

            public RtFileFrameWriter(string file, BandCount bandCount, LineWidth lineWidth, DataSize dataSize,
                SKRect? boundingBox = null)
            {
                _boundingBox = boundingBox;
                // One row buffer, sized to the crop width or the full line width, so every written
                // row has this fixed size.
                tempCopyArray = new float[(boundingBox != null) ? (int)boundingBox.Value.Width : lineWidth.Value];
                _byteBuffer = new byte[tempCopyArray.Length * (int)dataSize];
                // Ensures the parent directory exists; FileMode.Create then truncates any existing
                // file.
                Directory.GetParent(file).Create();
                _fileStream = new FileStream(file, FileMode.Create, FileAccess.Write);
            }

            public RtFileFrameWriter(string file, RawHeader rawHeader, SKRect? boundingBox = null) : this(file, rawHeader.BandCount,
                rawHeader.LineWidth, rawHeader.DataSize, boundingBox)
            {
            }

            public void WriteModels<T>(ICollection<T> frames) where T : RtFrame
            {
                foreach (T modelFrame in frames)
                {
                    WriteFrame(modelFrame);
                }
            }

            public void WriteFrame<T>(T frame) where T : RtFrame
            {
                // Assume linewidth equals Columns.Value
                int left = 0;
                // Without a box all Columns are written; with a box, columns from Left up to but
                // excluding Right, each truncated to int.
                int right = frame.Columns.Value;
                if (_boundingBox.HasValue)
                {
                    left = (int)_boundingBox.Value.Left;
                    right = (int)_boundingBox.Value.Right;
                }
                // Column col is read from matrix block[col] at column index[col]; e.g. block[5]=1
                // and index[5]=2 reads column 2 of matrix 1.
                FloatMatrix?[] matrix = frame.FloatMatrix;
                int[] block = frame.Block;
                int[] index = frame.Index;
                for (int row = 0; row < frame.Rows.Value; ++row)
                {
                    int i = 0;
                    for (int col = left; col < right; ++col)
                        { 
                            tempCopyArray[i++] = matrix[block[col]].Matrix[row, index[col]];
                        }

                    // Copies the whole byte buffer's length out of the float array, so that length
                    // must match one row in bytes for the given dataSize.
                    Buffer.BlockCopy(tempCopyArray, 0, _byteBuffer, 0, _byteBuffer.Length);
                    _fileStream.Write(_byteBuffer);
                }
            }

            public void Dispose()
            {
                // Closes the stream; later writes on this writer fail.
                _fileStream.Close();
            }
 
        }
    }
}
