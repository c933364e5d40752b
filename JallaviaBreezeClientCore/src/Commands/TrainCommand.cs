namespace Jallavia.Breeze.Client.Core.Commands
{
    /// <summary>
    /// The Train request line. Type is Classification, Quantification or Clustering; Time is the
    /// experiment time in seconds.
    /// </summary>
    public class TrainCommand
    {
        public string Type { get; set; } = "";
        public string? Method { get; set; }
        public int Time { get; set; }
        public string? DataFile { get; set; }
        public string? TestDataFile { get; set; }
        public string? ModelFilePath { get; set; }
        public string? Metric { get; set; }
        public int NumberOfClusters { get; set; }
        public uint NumberOfFolds { get; set; }
        public bool ValidateAllExperiments { get; set; }
    }
}
