/*
 * Lists the post-processing steps a caller can name and offers an entry point that takes a float
 * frame cube plus any number of those steps.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw.FrameCubes;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing
{
    public static class ProcessHandler
    {

        public enum Processes
        {
            Surf,
            Ransac
        }

        public static void FixCube(FrameCube<FloatFrame> cube, params Processes[] processes)
        {
        }
    }
}
