/*
 * Places each child sample in a grid inferred from the bounding boxes of its siblings, reporting
 * row-major and column-major order numbers plus 1-based row and column numbers. SpatialObjectGrid
 * merges the horizontal spans of all boxes into column bands and the vertical spans into row
 * bands. It then drops any band narrower than a fraction of the average band width. A sample falls
 * in the band whose center lies nearest its own center point. The grid is built once per parent
 * sample and cached on it, so all children of that parent share it.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class IndexOrderDescriptor : AbstractDescriptor
    {
        public IndexOrderDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            AddParameter(tolerateParameter = new NumberParameter("tolerate", 50));
            AddOutput("row-majorOrder");
            AddOutput("column-majorOrder");
            AddOutput("rowNumber");
            AddOutput("columnNumber");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            Sample parent = sample.Parent;
            // The grid is built when the first child is evaluated and cached on the parent, so the
            // tolerance read here applies only at creation. The percentage is scaled to a
            // fraction, so the default 50 becomes 0.5.
            SpatialObjectGrid grid = parent.SampleGrid ??= new SpatialObjectGrid(parent, tolerateParameter.GetValueFloat()/100);
            (int x, int y) point = grid.GetGrid(sample.SpatialObject.CenterPoint);
            int rowMajor = grid.GetRowMajorIndex(point);
            int columnMajor = grid.GetColumnMajorIndex(point);
            // Outputs follow the AddOutput order, and row and column numbers are shifted from
            // 0-based grid indices to 1-based.
            return new float[]
            {
                rowMajor,
                columnMajor,
                point.y + 1,
                point.x + 1
            };
        }

        public class SpatialObjectGrid
        {
            private readonly List<MinMax> _columns = new List<MinMax>();
            private readonly List<MinMax> _rows = new List<MinMax>();

            public SpatialObjectGrid(Sample parent, float tolerate = 0.50f)
            {
                // Each child's box adds one span on each axis; filtering waits until all spans are
                // merged, because the average width depends on the final bands.
                for (int i = 0; i < parent.ChildCount; i++)
                {
                    RtRectangle rect = parent.GetChild(i).SpatialObject.BoundingBox;
                    GetOrCreateGrid(_columns, rect.X, rect.X + rect.Width);
                    GetOrCreateGrid(_rows, rect.Y, rect.Y + rect.Height);
                }
                Analyse(_columns, tolerate);
                Analyse(_rows, tolerate);
            }
            public SpatialObjectGrid(RtObjectIdentificationHelper.RtIdentifiedObjectList list, float tolerate = 0.50f)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    RtRectangle rect = list[i].BoundingBox;
                    GetOrCreateGrid(_columns, rect.X, rect.X + rect.Width);
                    GetOrCreateGrid(_rows, rect.Y, rect.Y + rect.Height);
                }
                Analyse(_columns, tolerate);
                Analyse(_rows, tolerate);
            }

            /// <summary>
            /// Removes bands narrower than the average width times tolerate. The average uses
            /// integer division before scaling: widths 100, 100 and 10 give 210 / 3 = 70, and 70
            /// times 0.5 is 35, so the 10-wide band is dropped. An empty list is left unchanged.
            /// </summary>
            private static void Analyse(List<MinMax> list, float tolerate)
            {
                if (list.Count == 0) return;
                int sum = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    sum += list[i].Abs;
                }

                float avg = sum / list.Count * tolerate;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Abs < avg)
                    {
                        list.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// Keeps bands sorted by position. The scan goes in order: a span ending at or before a
            /// band's Left is inserted before that band, and a span starting at or before the
            /// band's Right is merged into it. Otherwise the scan moves on, and a span lying past
            /// all bands is appended. For band 0..100 (Left 25, Right 75), span 70..110 merges into
            /// 0..110, while span 80..120 passes it.
            /// </summary>
            private static void GetOrCreateGrid(List<MinMax> list,int min,int max)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    MinMax m = list[i];
                    if (max <= m.Left)
                    {
                        list.Insert(i,new MinMax(min,max));
                        return;
                    }

                    if (min <= m.Right)
                    {
                        m.Set(Math.Min(m.Min,min),Math.Max(m.Max,max));
                        return;
                    }
                }
                list.Add(new MinMax(min,max));
            }

            public int Rows => _rows.Count;
            public int Columns => _columns.Count;
            public (int x, int y) GetGrid(RtPixelFloat centerPoint)
            {
                int x = GetGrid(_columns, centerPoint.X);
                int y = GetGrid(_rows, centerPoint.Y);
                return (x, y);
            }

            /// <summary>
            /// Returns the band whose Center is closest to the coordinate, comparing truncated
            /// integer distances. Ties keep the earlier band, and an empty list yields 0.
            /// </summary>
            private static int GetGrid(List<MinMax> list ,float center)
            {
                int index = 0;
                int min = Int32.MaxValue;
                for (int i = 0; i < list.Count; i++)
                {
                    int abs   = (int)Math.Abs(list[i].Center - center);
                    if (abs < min)
                    {
                        min = abs;
                        index = i;
                    }
                }
 
                return index;
            }
            /// <summary>
            /// 1-based: with 3 columns, grid (x 1, y 2) gives 2 * 3 + 1 + 1 = 8.
            /// </summary>
            public int GetRowMajorIndex((int x, int y) grid)
            {
                return grid.y * Columns + grid.x + 1;
            }
            /// <summary>
            /// 1-based: with 4 rows, grid (x 1, y 2) gives 1 * 4 + 2 + 1 = 7.
            /// </summary>
            public int GetColumnMajorIndex((int x, int y) grid)
            {
                return grid.x * Rows + grid.y + 1;
            }
        }

        /// <summary>
        /// One band on an axis, with Left, Center and Right at its quarter points.
        /// </summary>
        private class MinMax
        {
            public int Min;
            public int Max;
            public int Left;
            public int Center;
            public int Right;

            public MinMax(int min, int max)
            {
                Set(min,max);
            }
            /// <summary>
            /// Quarter points use integer division, so width 10 gives a quarter of 2 and puts Left,
            /// Center and Right at Min + 2, 4 and 6. They are recomputed whenever a merge widens
            /// the band.
            /// </summary>
            public void Set(int min, int max)
            {
                Min = min;
                Max = max;
                int quarter = Abs / 4;
                Left = Min + quarter;
                Center = Left + quarter;
                Right = Center + quarter;
            }

            public int Abs => Max - Min;
        }

        /// <summary>
        /// Percentage of the average band width that a band must reach to be kept.
        /// </summary>
        private readonly NumberParameter tolerateParameter;
        public class IndexOrderDescriptorInfo:AbstractDescriptorInfo
        {
            /// <summary>
            /// Factory for IndexOrderDescriptor instances; the info's Name is "IndexOrder".
            /// </summary>
            public override AbstractBreezeFunction CreateFunction()
            {
                return new IndexOrderDescriptor(this);
            }

            public override string Name => "IndexOrder";
        }
    }
}
