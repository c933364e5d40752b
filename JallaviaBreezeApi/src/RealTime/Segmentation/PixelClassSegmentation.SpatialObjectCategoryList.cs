using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public partial class PixelClassSegmentation
{
    /// <summary>
    /// Objects with the category of the class they were found for, given to their samples.
    /// </summary>
    public partial class SpatialObjectCategoryList
    {
        public SpatialObjectCategoryList(CategoryFactor factor)
        {
            this.factor = factor;
            indexHashMap = new Dictionary<ISpatialObject, int>();
        }
    }
}
