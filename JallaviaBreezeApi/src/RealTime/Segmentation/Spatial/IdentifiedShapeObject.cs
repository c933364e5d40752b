/*
 * Converts a vector shape, a path array or a character grid into a binary SegmentationMatrix. It
 * splits the set cells into areas with RtObjectIdentificationHelper.IdentifyAreas, adds every area
 * pixel to this object and runs the object analysis. Every constructor passes id 0 to the base
 * class. A shape is rasterised through SkiaSharp, and its pixels are shifted back to the shape's
 * own coordinates.
 */
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Shape;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial
{
    public class IdentifiedShapeObject : IdentifiedObject
    {
        public IdentifiedShapeObject(params int[][][] paths) : base(0)
        {
            AddShapeToPointListAndAnalyse(new Path2D(paths), null);
        }

        public IdentifiedShapeObject(Shape shape, ObjectModes objectModes = null) : base(0)
        {
            AddShapeToPointListAndAnalyse(shape, objectModes);
        }

        /// <summary>
        /// Each string is one row and each 'x' or 'X' is a filled cell. The column count comes from
        /// the first row; for example, {"x.", ".X"} gives a 2 by 2 matrix.
        /// </summary>
        public IdentifiedShapeObject(string[] image, ObjectModes objectModes = null) : base(0)
        {
            var matrix = new SegmentationMatrix(0, UniqueUid.UniqueId, image.Length, image[0].Length);
            for (var y = 0; y < image.Length; y++)
            {
                for (var x = 0; x < image[y].Length; x++)
                {
                    var c = image[y][x];
                    // Cells are written one row and one column inward, so row 0 and column 0 of
                    // Data stay empty. In the example, Data[1][1] and Data[2][2] are set.
                    if (c is 'x' or 'X') matrix.Data[y + 1][x + 1] = 1;
                }
            }

            AddPixelsAndAnalyse(this, matrix, objectModes);
        }

        private void AddShapeToPointListAndAnalyse(Shape shape, ObjectModes objectModes)
        {
            var wh = shape.Bounds;
            // The bitmap size truncates the bounds, so fractional edges are dropped.
            using var bmp = new SKBitmap((int) wh.Width, (int) wh.Height);
            using (var canvas = new SKCanvas(bmp))
            {
                // Moves the top-left corner of the bounds to the bitmap origin, so a shape lying
                // away from (0,0) still lands inside the bitmap.
                canvas.Translate(-wh.Left, -wh.Top);
                shape.Draw(paintToFillWith, canvas);
            }

            var matrix = new SegmentationMatrix(0, UniqueUid.UniqueId, (int) wh.Height, (int) wh.Width);
            for (var y = 0; y < (int) wh.Height; y++)
            {
                for (var x = 0; x < (int) wh.Width; x++)
                {
                    var color = bmp.GetPixel(x, y);
                    // Only fully opaque pixels count, so partly covered, anti-aliased edge pixels
                    // are left out of the object.
                    if (color.Alpha == 255)
                    {
                        matrix.Data[y + 1][x + 1] = 1;
                    }
                }
            }

            AddPixelsAndAnalyse(this, matrix, objectModes, (int) wh.Left, (int) wh.Top);
        }

        private static readonly SKPaint paintToFillWith = new()
        {
            Color = SKColors.Black,
            Style = SKPaintStyle.Fill,
        };

        /// <summary>
        /// The left and top values undo the translation done before drawing. For example, bounds
        /// starting at (40, 15) shift matrix pixel (0,0) to (40,15).
        /// </summary>
        private static void AddPixelsAndAnalyse(IdentifiedShapeObject obj, SegmentationMatrix matrix, ObjectModes objectModes, int left = 0, int top = 0)
        {
            var areas = RtObjectIdentificationHelper.IdentifyAreas(matrix);
            foreach (var area in areas)
                area.ForEveryPixelWithZ((x, y, z) =>
                {
                    // This overload only appends to PointList, so Min and Max stay at their
                    // defaults.
                    obj.Add(x + left, y + top, z);
                });
            // A null mode set means every analysis mode runs. The path is always rebuilt, not
            // reused.
            obj.AnalyseObject(objectModes ?? ObjectModes.AllModes(), false);
        }
    }
}
