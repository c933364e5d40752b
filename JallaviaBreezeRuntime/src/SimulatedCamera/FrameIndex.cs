/*
 * Keeps a frame position that steps forward cyclically, plus three saved positions for raw,
 * dark-reference and white-reference frames. The methods ending in ToCurrentFrameIndex copy the
 * current position into a slot, and the matching ToCurrent...FrameIndex methods copy a slot back,
 * so a caller can leave one sequence and later resume it where it stopped.
 */
namespace Jallavia.Breeze.Runtime.SimulatedCamera
{
    public class FrameIndex
    {
        internal int CurrentFrameIndex;
        internal int CurrentRawFrameIndex;
        internal int CurrentDarkReferenceFrameIndex;
        internal int CurrentWhiteReferenceFrameIndex;

        public void SetCurrentFrameIndex(int numberOfFrames)
        {
            // Wraps to zero after the last frame: with numberOfFrames 5, index 4 becomes 0. A
            // numberOfFrames of zero throws DivideByZeroException.
            CurrentFrameIndex = (CurrentFrameIndex + 1) % numberOfFrames;
        }

        public void SetCurrentRawFrameIndexToCurrentFrameIndex()
        {
            CurrentRawFrameIndex = CurrentFrameIndex;
        }
        public void SetCurrentWhiteReferenceFrameIndexToCurrentFrameIndex()
        {
            CurrentWhiteReferenceFrameIndex = CurrentFrameIndex;
        }

        public void SetCurrentDarkReferenceFrameIndexToCurrentFrameIndex()
        {
            CurrentDarkReferenceFrameIndex = CurrentFrameIndex;
        }

        public void SetCurrentFrameIndexToCurrentDarkReferenceFrameIndex()
        {
            CurrentFrameIndex = CurrentDarkReferenceFrameIndex;
        }

        public void SetCurrentFrameIndexToCurrentWhiteReferenceFrameIndex()
        {
            CurrentFrameIndex = CurrentWhiteReferenceFrameIndex;
        }

        public void SetCurrentFrameIndexToCurrentRawFrameIndex()
        {
            CurrentFrameIndex = CurrentRawFrameIndex;
        }

        public void SetCurrentFrameIndexToSpecificValue(int value)
        {
            CurrentFrameIndex = value;
        }
    }
}
