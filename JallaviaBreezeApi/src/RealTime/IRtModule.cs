using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime
{
    /// <summary>
    /// A step that changes one block (bands x block columns) of a frame in place.
    /// </summary>
    public interface IRtModule
    {
        void Apply(FloatMatrix xMatrix, int block);

        void CleanUp();
    }

    /// <summary>
    /// A step that reads one block and writes its result into another matrix.
    /// </summary>
    public interface IRtModuleWithResult
    {
        void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block);

        void CleanUp();
    }

    /// <summary>
    /// A pretreatment that can be undone on the predicted values.
    /// </summary>
    public interface IRtModuleWithReverse
    {
        void ApplyReverse(FloatMatrix floatMatrix);
    }
}
