/*
 * Names the computations a found object can get and holds a chosen set of them.
 */
namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// What is computed for each found object.
    /// </summary>
    public enum ObjectMode
    {
        Normal,
        Averages,
        Radius,
        Border,
        UseObjectMask,
        ObjectShape
    }

    public class ObjectModes : HashSet<ObjectMode>
    {
        public ObjectModes()
        {
        }

        public ObjectModes(params ObjectMode[] modes) : base(modes)
        {
        }

        public bool IsAverage => Contains(ObjectMode.Averages);

        /// <summary>
        /// Built from Enum.GetValues, so every mode of the enum is included, new ones too.
        /// </summary>
        public static ObjectModes AllModes() => new(Enum.GetValues<ObjectMode>());
    }
}
