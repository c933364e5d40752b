using Microsoft.ML.OnnxRuntime;
using NLog;
using Onnx;

namespace Jallavia.Breeze.Api.ML
{
    /// <summary>
    /// Settings shared by every ONNX session of the runtime: the execution provider, thread counts
    /// and spinning of the worker threads.
    /// </summary>
    public static class OnnxUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Intra-op threads of a session when nothing else is given.
        /// </summary>
        public static int DefaultThreadCount { get; set; } = 1;

        /// <summary>
        /// When above 0, the intra-op (GlobalIntra) and inter-op (GlobalInter) thread counts of every
        /// session, whatever the session asks for.
        /// </summary>
        public static int GlobalIntra { get; set; }

        public static int GlobalInter { get; set; }

        /// <summary>
        /// Whether idle worker threads spin instead of sleeping (faster, but busy CPUs).
        /// </summary>
        public static bool SpinWait { get; set; } = true;

        /// <summary>
        /// The provider sessions run on: with hardware acceleration the first of CUDA and DirectML
        /// that this ONNX runtime offers, otherwise (and when none is offered) the CPU.
        /// </summary>
        public static string GetExecutionProvider(bool useHardwareAcceleration)
        {
            if (useHardwareAcceleration)
            {
                var available = OrtEnv.Instance().GetAvailableProviders();
                if (available.Contains("CUDAExecutionProvider"))
                {
                    return "CUDA";
                }
                if (available.Contains("DmlExecutionProvider"))
                {
                    return "DirectML";
                }
            }
            return "CPU";
        }

        public static SessionOptions GetPreFilledSessionOptions(bool useHardwareAcceleration, int? threadCount,
            FineTuningParameters? fineTuningParameters)
        {
            var options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = GlobalIntra > 0 ? GlobalIntra
                    : fineTuningParameters?.IntraOpNumThreads ?? threadCount ?? DefaultThreadCount,
                InterOpNumThreads = GlobalInter > 0 ? GlobalInter : fineTuningParameters?.InterOpNumThreads ?? 1,
            };
            options.AddSessionConfigEntry("session.intra_op.allow_spinning", SpinWait ? "1" : "0");
            options.AddSessionConfigEntry("session.inter_op.allow_spinning", SpinWait ? "1" : "0");
            switch (GetExecutionProvider(useHardwareAcceleration))
            {
                case "CUDA":
                    options.AppendExecutionProvider_CUDA();
                    break;
                case "DirectML":
                    options.AppendExecutionProvider_DML();
                    break;
            }
            return options;
        }

        /// <summary>
        /// Prepares a model file for the runtime in place: unused initializers are dropped, the
        /// first (batch) dimension of inputs and outputs becomes free so any number of pixels can
        /// be run at once, and the version it was prepared by is stored as BreezeVersion.
        /// </summary>
        public static void TrimModel(string version, string path)
        {
            var model = ModelProto.Parser.ParseFrom(File.ReadAllBytes(path));
            model.Graph.Clean();
            model.Graph.SetDim();
            var entry = model.MetadataProps.FirstOrDefault(m => m.Key == "BreezeVersion");
            if (entry == null)
            {
                model.MetadataProps.Add(entry = new StringStringEntryProto { Key = "BreezeVersion" });
            }
            entry.Value = version;
            model.WriteToFile(path);
            Logger.Debug($"Trimmed model {path} for version {version}");
        }
    }

    /// <summary>
    /// Thread counts for one model, in place of the defaults.
    /// </summary>
    public class FineTuningParameters
    {
        public int? IntraOpNumThreads { get; set; }

        public int? InterOpNumThreads { get; set; }
    }
}
