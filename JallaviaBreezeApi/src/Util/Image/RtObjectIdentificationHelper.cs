using Jallavia.Breeze.Api.RealTime.Segmentation;

namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// Finds the connected areas (8-neighbourhood) of the marked cells of a segmentation matrix.
    /// </summary>
    public static class RtObjectIdentificationHelper
    {
        /// <summary>
        /// Found objects; each is analysed with the list's modes, or not at all when it has none.
        /// </summary>
        public class RtIdentifiedObjectList : List<IdentifiedObject>
        {
            public RtIdentifiedObjectList(ObjectModes? objectModes)
            {
                ObjectModes = objectModes;
            }

            public ObjectModes? ObjectModes { get; }
        }

        public static RtIdentifiedObjectList IdentifyAreas(SegmentationMatrix matrix)
        {
            var result = new RtIdentifiedObjectList(null);
            IdentifyAreas(matrix, 0, 0, 0, result);
            return result;
        }

        /// <summary>
        /// Every cell of Data above 0 belongs to an object; the objects come from the matrix's pool
        /// and hold the cells' values as Z. Pixel coordinates are the unpadded cell position plus
        /// the offsets. Areas smaller than minArea go back to the pool. IdMatrix gets the object
        /// ids (1, 2, ...), so it must be clear.
        /// </summary>
        public static void IdentifyAreas(SegmentationMatrix matrix, int xOffset, int yOffset, int minArea,
            RtIdentifiedObjectList result)
        {
            var data = matrix.Data;
            var ids = matrix.IdMatrix;
            var pool = matrix.GetPool();
            int padding = matrix.Padding;
            int rows = matrix.Rows + padding, columns = matrix.Columns + padding;
            var stack = new Stack<(int X, int Y)>();
            int nextId = 1;

            for (int y = padding; y < rows; y++)
            {
                for (int x = padding; x < columns; x++)
                {
                    if (data[y][x] <= 0 || ids[y][x] != 0) continue;

                    int id = nextId++;
                    var obj = pool.Get(id);
                    ids[y][x] = id;
                    stack.Push((x, y));
                    while (stack.Count > 0)
                    {
                        var (px, py) = stack.Pop();
                        obj.Add(px - padding + xOffset, py - padding + yOffset, data[py][px]);
                        for (int ny = py - 1; ny <= py + 1; ny++)
                        {
                            if (ny < padding || ny >= rows) continue;
                            for (int nx = px - 1; nx <= px + 1; nx++)
                            {
                                if (nx < padding || nx >= columns || data[ny][nx] <= 0 || ids[ny][nx] != 0) continue;
                                ids[ny][nx] = id;
                                stack.Push((nx, ny));
                            }
                        }
                    }

                    if (obj.Count < minArea)
                    {
                        pool.Return(obj);
                        continue;
                    }
                    if (result.ObjectModes != null) obj.AnalyseObject(result.ObjectModes);
                    result.Add(obj);
                }
            }
        }
    }
}
