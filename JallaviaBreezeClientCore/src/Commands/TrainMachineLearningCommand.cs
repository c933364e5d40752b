/*
 * Holds the three integer settings of a TrainMachineLearning request; each one is zero unless it
 * is set.
 */
namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The TrainMachineLearning request line.
    /// </summary>
    public class TrainMachineLearningCommand
    {
        public int HiddenLayers { get; set; }
        public int NumberOfClasses { get; set; }
        public int NumberOfEpochs { get; set; }
    }
}
