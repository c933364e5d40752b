/*
 * Builds spatial objects from shapes drawn on samples of the measurement. Perform walks every
 * sample below each child of the root sample and skips samples bound to a different segmentation
 * id. It rasterises each of the sample's paths, clips the pixels to the base area's bounding box
 * and the frame size, and drops shapes below the minarea threshold. The surviving shapes of one
 * sample are merged into a single object and analysed before being added. The result is empty when
 * there is no measurement.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using static Jallavia.Breeze.Api.Entry.Samples.SamplePath;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

public class ManualSegmentation : AbstractSegmentation
{
    /// <summary>
    /// Minimum pixel count for one shape, checked once on the raw shape and again after clipping.
    /// </summary>
    private readonly NumberParameter minAreaParameter;

    public ManualSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(minAreaParameter = new NumberParameter("minarea", 0));
        AddParameter(new TextParameter("category", ""));
        AddParameter(new TextParameter("class", ""));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        RtRectangle boundingBox = baseArea.BoundingBox;
        var xMin = boundingBox.X;
        var yMin = boundingBox.Y;
        // Both maxima are exclusive bounds: X=10 and Width=5 accept columns 10 to 14.
        var xMax = xMin + boundingBox.Width;
        var yMax = yMin + boundingBox.Height;
        var minArea = minAreaParameter.ValueInt;

        var objectList = new SpatialObjectList();
        // Each single shape is analysed in Border mode only; the merged object is later analysed
        // with the function's own ObjectModes.
        var mergeObjectMode = new ObjectModes(new[] {ObjectMode.Border});

        var measurement = framesAndRefs.Measurement;
        if (measurement != null) {
            var rootSample = measurement.RootSample;
            var frameStackList = framesAndRefs.Frames;
            var imageSize = frameStackList.Width;
            var rowCount = frameStackList.Count;
            for (int i = 0; i < rootSample.ChildCount; i++) {
                rootSample.ChildList[i].ForEverySample(sample => {
                    var sampleSegId = sample.SegmentationId;
                    // A sample with a null segmentation id is processed for every id; any other
                    // sample only when its id matches.
                    if (sampleSegId != null && !segmentationId.Equals(sampleSegId)) {
                        return;
                    }
                    var selectionPaths = sample.SamplePath.Paths;
                    var rtObjectList = new List<IdentifiedObject>();
                    foreach (var path in selectionPaths) {
                        var rtObject = new IdentifiedObject(0);
                        var pixels = SamplePath.GetShapePixels(SamplePath.CreateGraphicsPath(path));
                        // Rejects small shapes on their unclipped size before any per-pixel work.
                        if (pixels.Count < minArea) {
                            continue;
                        }
                        foreach (var pixel in pixels) {
                            var xPixel = pixel.X;
                            var yPixel = pixel.Y;
                            // Besides the bounding box, the frame list's Width and Count cap x and
                            // y.
                            if (xPixel >= xMin && xPixel < xMax &&
                                yPixel >= yMin && yPixel < yMax &&
                                xPixel < imageSize.Value && yPixel < rowCount
                            ) {
                                rtObject.Add(xPixel, yPixel, 1);
                            }
                        }
                        // Second check after clipping: with minarea 50, a 100-pixel shape that has
                        // only 30 pixels inside the box is dropped; the Count test also drops
                        // empty shapes when minarea is 0.
                        if (rtObject.Count <= 0 || rtObject.Count < minArea) {
                            continue;
                        }

                        rtObject.AnalyseObject(mergeObjectMode, false);
                        rtObjectList.Add(rtObject);
                    }
                    if (rtObjectList.Count <= 0) {
                        return;
                    }
                    // The first shape becomes the merged object and is modified in place by
                    // appending the points and paths of the others.
                    var mergedObject = rtObjectList[0];
                    for (int j = 1; j < rtObjectList.Count; j++) {
                        mergedObject.PointList.AddRange(rtObjectList[j].PointList);
                        mergedObject.Path.Add(rtObjectList[j].Path);
                    }
                    // The merged object is analysed again with the function's modes and the flag
                    // set to true.
                    mergedObject.AnalyseObject(ObjectModes, true);
                    objectList.Add(mergedObject);
                });
            }
        }
        return objectList;
    }

    public class ManualSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ManualSegmentation(this);

        public override string Name => "ManualSegmentation";
    }
}
