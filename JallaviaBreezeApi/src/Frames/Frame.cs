/*
 * Defines the common shape of a frame: a band count used as rows, a line width used as columns,
 * band names, and the two pixel indexers that subclasses back with their own storage. DataType,
 * cast to int, gives the bytes per pixel used in sizes here and in subclasses.
 */
using MathNet.Numerics;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.Frames
{
    public abstract class Frame : ICloneable
    {
        protected Frame(BandCount rows, LineWidth frameColumns, BandNames bandNames)
        {
            this.Rows = rows;
            this.Columns = frameColumns;
            this.BandNames = bandNames;
        }

        public BandCount Rows { get; set; }
        public LineWidth Columns { get; set; }

        public int FrameSize { get { return Rows.Value * Columns.Value; } }

        public abstract DataSize DataType { get; }

        public BandNames BandNames { get; set; }
        private RgbBands _rgbBands = null;
        /// <summary>
        /// Computed on first read and then cached. A later change to Rows doesn't move the chosen
        /// bands.
        /// </summary>
        public RgbBands RgbBands
        {
            get
            {
                if (_rgbBands == null)
                {
                    List<int> bands = new List<int>();
                    for (int b = 0; b < 3; b++)
                        bands.Add((int)(Rows.Value / 4d * (b + 1)));
                    _rgbBands = new RgbBands(bands);
                }

                return _rgbBands;
            }
        }

        public abstract float this[int w, int p] { get; set; }
        public abstract float this[int i] { get; set; }

        /// <summary>
        /// By default a reference value is the pixel itself. Subclasses can override this.
        /// </summary>
        public virtual float GetReferenceValue(int w, int p)
        {
            return this[w, p];
        }

        public object Clone()
        {
            throw new NotImplementedException();
        }

        public override string ToString()
        {
            // With 640 columns, 100 rows and 4-byte pixels, this reads "640 x 100 pixels, 256000
            // bytes".
            return Columns.Value + " x " + Rows.Value + " pixels, " +
                (Columns.Value * Rows.Value * (int)DataType) + " bytes";
        }

        public abstract void CopyToBuffer(Array dst, int srcOffset, int dstOffset, int count);

        /// <summary>
        /// Copies every pixel into the matrix at the same (row, column); the matrix must be at
        /// least as large.
        /// </summary>
        public void CopyTo(FloatMatrix matrix)
        {
            // Walks only this frame's extent. Matrix cells beyond it are left untouched.
            for (int w = 0; w < Rows.Value; w++)
            {
                for (int p = 0; p < Columns.Value; p++)
                {
                    matrix[w, p] = this[w, p];
                }
            }
        }
    }
}
