/*
 * Runs an ONNX model over blocks of real-time frames, one block per call. The constructor decodes
 * the model from the "Base" module setup and reshapes it when it lacks the "BreezeVersion"
 * metadata key. It then builds one inference session, which is shared by a list of OnnxRtModule
 * wrappers, one per thread. NewLine must hand the frame stack to the segmentation list before
 * Apply asks whether a block lies within a sample. Apply either zero-fills the result block, or
 * runs the pre-processing modules and then that thread's wrapper. CleanUp stops the shared runs
 * and disposes the session objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using NLog;
using Onnx;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using static Jallavia.Breeze.Api.ML.OnnxUtils;
using static Jallavia.Breeze.Api.RealTime.RtModelParameters;
using static Jallavia.Breeze.Api.Util.FileHelper;
using SegmentationList = global::Jallavia.Breeze.Api.RealTime.Holder.SegmentationList;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtOnnxOperation
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly SegmentationList _segmentations;
        private readonly List<IRtModule> _preProcessingModules;
        private readonly List<OnnxRtModule> _mlRtModule = new List<OnnxRtModule>();
        private readonly InferenceSession _session;
        private readonly RunOptions _runOptions;
        /// <summary>
        /// Holds the session options, run options and session so that CleanUp can dispose all three
        /// together.
        /// </summary>
        private readonly DisposableList<IDisposable> _disposables;
        private readonly RtModuleSetup _setup;
        private readonly bool _storeConfidence;

        public RtOnnxOperation(SegmentationList segmentations, RtModelParameters modelParameter,
            List<IRtModule> preProcessingModules, int maxBlockColumns, int rows, int threadCount,
            bool useHardwareAcceleration, OnnxRtModule.ModelType modelType,
            FineTuningParameters fineTuningParameters = null, bool storeConfidence = false)
        {
            _disposables = new DisposableList<IDisposable>();
            _setup = modelParameter.Model.GetModule("Base");
            _storeConfidence = storeConfidence;

            // The model is stored as a Base64 string under "Model". For legacy models these bytes
            // are replaced by the trimmed file's contents.
            var bytes = Convert.FromBase64String(_setup.GetString("Model"));
            var model = ModelProto.Parser.ParseFrom(bytes);
            if (model.MetadataProps.All(m => m.Key != "BreezeVersion"))
            {
                //This is a legacy model, reshape it and use the reshaped model file.
                Logger.Trace($"Reshaping legacy model file, reexport workflow to fix");
                // The temporary file is disposed when this block ends, which is after its trimmed
                // bytes have been read back.
                using var modelPlaceholder = CreateDisposableFile("jallavia_model_import_reshape", ".onnx");
                File.WriteAllBytes(modelPlaceholder.Path, bytes);
                OnnxUtils.TrimModel("RESHAPE", modelPlaceholder.Path);
                bytes = File.ReadAllBytes(modelPlaceholder.Path);
            }

            SessionOptions sessionOptions;
            _disposables.Add(sessionOptions = OnnxUtils.GetPreFilledSessionOptions(useHardwareAcceleration, null, fineTuningParameters));
            _disposables.Add(_runOptions = new RunOptions());
            _disposables.Add(_session = new InferenceSession(bytes, sessionOptions));

            _segmentations = segmentations;
            _preProcessingModules = preProcessingModules;

            // Apply picks a wrapper by blockInfo.Thread, so every thread index it receives must be
            // below threadCount.
            for (int i = 0; i < threadCount; i++)
            {
                // Each wrapper starts with the stored confidence level, which is 0 when the setup
                // has none.
                _mlRtModule.Add(new OnnxRtModule(modelType, maxBlockColumns, rows, _session, _runOptions, storeConfidence)
                    {
                        ConfidenceLevel = ConfidenceLevel
                    }
                );
            }
        }

        /// <summary>
        /// Reads from the setup. Setting it updates every wrapper and writes the value back to the
        /// setup, so later reads and new wrappers agree.
        /// </summary>
        public float ConfidenceLevel
        {
            get => _setup.GetScalarFloat("ConfidenceLevel", 0f);
            set
            {
                _mlRtModule.ForEach(m => m.ConfidenceLevel = value);
                _setup?.SetScalar("ConfidenceLevel", value);
            }
        }

        public bool StoreConfidence => _storeConfidence;

        public void NewLine(RtFrameStack frameStack, int chunk)
        {
            _segmentations.SetFrame(frameStack, chunk);
        }

        public void Apply(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            var chunk = blockInfo.Chunk;
            var thread = blockInfo.Thread;
            var block = blockInfo.Block;
            // A block with no points within the sample skips inference. Its result block is
            // zero-filled so that it holds no values from an earlier frame.
            if (_segmentations.IsWithinSample(in preProcessingFrame, chunk, thread, block).NumberWithin <= 0)
            {
                resultFrame.GetMatrix(block).Fill(0f);
                return;
            }

            var preprocessingMatrix = preProcessingFrame.GetMatrix(block);
            // Runs in list order on the block's matrix, and its Data is read only afterwards, so
            // each module sees the previous modules' changes.
            for (int i = 0; i < _preProcessingModules.Count; i++)
            {
                _preProcessingModules[i].Apply(preprocessingMatrix, block);
            }

            var onnxRtModule = _mlRtModule[thread];
            var data = preprocessingMatrix.Data;
            var resultMatrix = resultFrame.GetMatrix(block);
            onnxRtModule.Apply(in data, in resultMatrix);
        }

        public void CleanUp()
        {
            // Set before the wrappers are cleaned up and the session is disposed, so runs using
            // these shared options are told to end first.
            _runOptions.Terminate = true;
            _mlRtModule.ForEach(m => m.CleanUp());
            _disposables.Dispose();
        }
    }
}
