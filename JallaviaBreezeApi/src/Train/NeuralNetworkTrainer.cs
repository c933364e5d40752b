/*
 * Declares a trainer type whose only constructor does nothing.
 */
namespace Jallavia.Breeze.Api.ML.Train
{
    public class NeuralNetworkTrainer
    {

        public NeuralNetworkTrainer()
        {
        }
    }
}
