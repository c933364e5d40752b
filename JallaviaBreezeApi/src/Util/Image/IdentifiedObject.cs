/*
 * Holds one segmented object as a list of pixel cubes (x, y, z). It can record its id in a shared
 * id matrix and track the smallest and largest z seen. Geometric results such as the bounding box,
 * path, centre, roundness and orientation come from an RtObjectValues instance. That instance is
 * filled by AnalyseObject, so those properties reflect the pixels present at the last analysis.
 * Helpers let callers merge objects, walk pixels, serially or in parallel, and release memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using JetBrains.Annotations;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Image
{
    public class IdentifiedObject : ISpatialObject
    {
        private int _id;
        private readonly RtObjectValues _rtObjectValues;
        public RtPixelCubeList PointList;

        public IdentifiedObject(int id = 0)
        {
            _id = id;
            _rtObjectValues = new RtObjectValues();
            PointList = new RtPixelCubeList(1000);

            Confidence = 1.0f;
        }

        /// <summary>
        /// Clears pixels, sample, axis data and z range for reuse under a new id. The analysis
        /// values, Label and Confidence are kept.
        /// </summary>
        public void Reset(int newId = 0)
        {
            _id = newId;
            PointList.Reset();
            Sample = null;
            AxisPercentages = null;
            Min = Max = 0;
        }

        public RtPixelCube Add(int[][] idMatrix, RtPixelCube p)
        {
            return Add(idMatrix, p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Stamps the id into idMatrix at [y][x] before storing the point. When the list is empty,
        /// the first point sets both Min and Max to its z.
        /// </summary>
        public RtPixelCube Add(int[][] idMatrix, int x, int y, int z)
        {
            idMatrix[y][x] = _id;
            if (PointList.Length == 0 || Min > z) Min = z;
            if (PointList.Length == 0 || Max < z) Max = z;
            return PointList.Add(x, y, z);
        }

        /// <summary>
        /// Unlike the idMatrix overloads, this neither stamps an id nor updates Min and Max.
        /// </summary>
        public void Add(int x, int y, int z = 1)
        {
            PointList.Add(x, y, z);
        }

        public void AnalyseObject(ObjectModes modes, bool reusePath = false)
        {
            _rtObjectValues.Analyse(PointList, modes,reusePath);
        }

        public bool CheckAndMergeObjects(int[][] idMatrix, IdentifiedObject caoLower, double ratio)
        {
            // Merges when the lower object is flat or when Min + Max * ratio reaches its Max. For
            // example, Min 10, Max 50 and ratio 0.5 give 35, so a lower object with Max 30 merges
            // and one with Max 40 does not.
            if (caoLower.Min == caoLower.Max || Min + Max * ratio >= caoLower.Max)
            {
                MergeObjects(idMatrix, caoLower);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Relabels every pixel of cao in idMatrix with this id, then appends its pixels. Min and
        /// Max of this object are not changed, and cao keeps its own list.
        /// </summary>
        public void MergeObjects(int[][] idMatrix, IdentifiedObject cao)
        {
            var pixels = cao.PointList.Pixels;
            for (int u = 0; u < cao.Count; u++)
            {
                RtPixelCube p = pixels[u];
                idMatrix[p.Y][p.X] = _id;
            }

            PointList.AddRange(cao.PointList);
        }

        public RtRectangle BoundingBox => _rtObjectValues.BoundingBox;

        public RtPathList Path => _rtObjectValues.Path;

        public int Count => PointList.Length;
        public RtPixelFloat CenterPoint => _rtObjectValues.CenterPoint;

        public int Id => _id;
        public int Max { get; set; }

        /// <summary>
        /// Returns whichever point was stored first, and throws or misreads if the list is empty.
        /// </summary>
        public RtPixelCube MaxPoint => PointList[0];
        public int Min { get; set; }

        public bool IsMaximum(IdentifiedObject cao)
        {
            return Max > cao.Max;
        }

        public void ForEveryPixel(Action<int, int> pixelCallback)
        {
            var pixels = PointList.Pixels;
            for (int i = 0; i < PointList.Length; i++)
            {
                RtPixelCube p = pixels[i];
                pixelCallback.Invoke(p.X, p.Y);
            }
        }

        public void ForEveryPixelParallel(Action<int, int> pixelCallback)
        {
            var pixels = PointList.Pixels;

            // RtThreader hands out index ranges from start up to end, so the callback may run on
            // several threads at once and must tolerate that.
            new RtThreader((_, start, end) =>
            {
                for (int i = start; i < end; i++)
                {
                    RtPixelCube p = pixels[i];
                    pixelCallback.Invoke(p.X, p.Y);
                }
            }).Execute(PointList.Length);
        }

        public void ForEveryPixelWithZ(Action<int, int, int> pixelCallback)
        {
            var pixels = PointList.Pixels;
            for (int i = 0; i < PointList.Length; i++)
            {
                RtPixelCube p = pixels[i];
                pixelCallback.Invoke(p.X, p.Y, p.Z);
            }
        }

        public float Resolution
        {
            get => _rtObjectValues.Resolution;
            set => _rtObjectValues.Resolution = value;
        }

        public void DecreaseY(int value)
        {
            PointList.DecreaseY(value);
        }

        /// <summary>
        /// Linear scan over all pixels, so the cost grows with Count.
        /// </summary>
        public bool Contains(int x, int y)
        {
            var pixels = PointList.Pixels;
            for (int i = 0; i < PointList.Length; i++)
            {
                RtPixelCube p = pixels[i];
                if (x == p.X && y == p.Y) return true;
            }

            return false;
        }
        /// <summary>
        /// Height and Width read the bounding box from the last AnalyseObject call, not the current
        /// pixels.
        /// </summary>
        public int Height => _rtObjectValues.BoundingBox.Height;

        public int Width => _rtObjectValues.BoundingBox.Width;

        public int Circumference => _rtObjectValues.Circumference;
        public float Regularity => _rtObjectValues.Regularity;
        public float Roundness => _rtObjectValues.Roundness;
        public float Orientation => _rtObjectValues.Orientation;
        public float D1 => _rtObjectValues.D1;
        public float D2 => _rtObjectValues.D2;

        public Sample Sample { get; set; }

        public AxisPercentages? AxisPercentages { get; set; }

        public int Label { get; init; }
        public float Confidence { get; init; }

        /// <summary>
        /// The base type has no attributes and returns null. Subclasses may override this.
        /// </summary>
        public virtual Dictionary<string,string> Attributes => null;

        /// <summary>
        /// Releases pixel and analysis storage and drops the sample. Analysis-based properties
        /// should not be read afterwards until new points are added and analysed again.
        /// </summary>
        public void CleanUp()
        {
            PointList.CleanUp();
            _rtObjectValues.CleanUp();
            Sample = null;
        }
    }
}
