/*
 * Imports an ONNX model and scores it against evaluation data. Each line of the data file holds
 * semicolon-separated values: the first is the expected label or target, and the rest are
 * features. The rows are shuffled, the model is trimmed, and one session runs all rows at once as
 * a single Features tensor. Classification counts label matches and then checks the label encoder,
 * while regression uses one minus the mean absolute error. The result is the accuracy followed by
 * semicolon-separated warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Onnx;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

public class OnnxImport : Command
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        arguments.ProgressManager.SetIndeterminate(true);
        arguments.ProgressManager.InfoText = "Importing ONNX model";
        var inputPath = arguments.GetValueOrThrowException("FilePath");
        var evaluationDataPath = arguments.GetValueOrThrowException("EvaluationDataFilePath");
        var classificationModel = arguments.GetValueOrThrowException("ModelType") == "Classification";
        var rand = new Random();
        // Sorting on a random key shuffles the rows. Every value is parsed with the invariant
        // culture, so decimals must use a dot, and any non-numeric value throws.
        List<float[]> data = File.ReadLines(evaluationDataPath)
            .OrderBy((a) => rand.Next())
            .Select((l) => l.Split(";").Select((x) => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray())
            .ToList();

        // TrimModel is given the model file before the session is created from the same path.
        OnnxUtils.TrimModel(BreezeRuntimeUtil.GetVersionStr(), inputPath);
        // Hardware acceleration follows the loaded workflow and is off when no workflow is loaded.
        var options = OnnxUtils.GetPreFilledSessionOptions(
            runtime.WorkflowInfo?.UseHardwareAcceleration ?? false,
            null,
            null); 
        using InferenceSession session = new(inputPath, options);

        // Drops each row's first value and flattens the features row by row, e.g. rows [2, 0.5,
        // 1.5] and [1, 0.1, 0.2] give [0.5, 1.5, 0.1, 0.2].
        Memory<float> inputMemory = data.SelectMany((e) => e.Skip(1)).ToArray().AsMemory();
        var tensor = new DenseTensor<float>(
            inputMemory,
            [data.Count, data.First().Skip(1).Count()]);

        using var results = session.Run([NamedOnnxValue.CreateFromTensor("Features", tensor)]);

        float accuracy = 0;
        
        List<string> warnings = [];
        if (classificationModel)
        {
            // Both spellings of the predicted label output are accepted; when neither is present,
            // the score output is used instead.
            if (results.FirstOrDefault((r) => r.Name == "PredictedLabel.output" || r.Name == "PredictedLabel_output") is {} predictedLabelValue)
            {
                var resultTensor = predictedLabelValue.AsTensor<uint>();
                var dimensions = resultTensor.Dimensions;
                if (dimensions.Length != 2)
                {
                    warnings.Add("PredictedLabel output is not a 2D tensor");
                }
                else
                {
                    foreach (var index in Enumerable.Range(0, data.Count))
                    {
                       // Each prediction is read at [0, index], and it counts as a hit when it
                       // equals the row's first value cast to uint.
                       var result = resultTensor[0, index];
                       accuracy += result == (uint)data[index][0] ? 1 : 0; 
                    }
                }
                
            }
            else
            {
                var scoreValue = results.First((r) => r.Name == "Score.output" || r.Name == "Score_output");
                var outputMetadata = session.OutputMetadata;
                var dims = outputMetadata.First((n) => n.Key == "Score.output" || n.Key == "Score_output")
                    .Value.Dimensions;
                // A row's score count is the first fixed dimension in the output metadata, since
                // -1 marks a dynamic one, e.g. dims [-1, 3] give 3.
                var length = dims.First((d) => d != -1);
                var buffer = scoreValue.AsTensor<float>().ToDenseTensor().Buffer;
                foreach (var index in Enumerable.Range(0, data.Count))
                {
                    // Taking the Max of the (value, index) tuples picks the highest score, with
                    // ties going to the larger index. The class is that index plus one, so scores
                    // [0.1, 0.7, 0.2] predict class 2.
                    var item = buffer.Span.Slice(index * length, length)
                        .ToArray()
                        .Select((value, index) => (value, index))
                        .Max();
                    accuracy += item.Item2 + 1 == (int)data[index][0] ? 1 : 0;
                }
            }

            // Turns the hit count into a fraction, e.g. 8 hits over 10 rows give 0.8.
            accuracy /= data.Count;
            var model = ModelProto.Parser.ParseFrom(File.ReadAllBytes(inputPath));
            NodeProto? node = model.Graph.Node.FirstOrDefault((n) => n.Output.Contains("PredictedLabel"));
            if (node == null)
            {
                // Without a PredictedLabel node, the result is the accuracy followed by one
                // separator, and any warnings collected so far are left out.
                return new CommandResult(accuracy + ";", cacheable: true);
            }

            // Walks upstream from the PredictedLabel node along each node's first input until it
            // reaches a LabelEncoder; node becomes null if the chain ends first.
            do
            {
                node = model.Graph.Node.FirstOrDefault((n) => n.Output.Contains(node.Input.First()));
            }
            while (node != null && !(node.OpType == "LabelEncoder"));
            AttributeProto? encoderAttribute = node?.Attribute.FirstOrDefault((a) => a.Name.StartsWith("values"));
            if (encoderAttribute != null)
            {
                bool warning = false;
                // Only integer and string value lists are checked, so other attribute types never
                // produce this warning.
                switch (encoderAttribute.Type)
                {
                    case AttributeProto.Types.AttributeType.Ints:
                        warning = encoderAttribute.Ints.Contains(0L);
                        break;
                    case AttributeProto.Types.AttributeType.Strings:
                        ByteString zeroString = ByteString.CopyFromUtf8("0");
                        warning = encoderAttribute.Strings.Contains(zeroString);
                        break;
                    
                }

                if (warning)
                {
                    warnings.Add("prediction results appears to be 0-based, 0 is reserved for no class - this will cause misclassifications");
                }
            }
        }
        else
        {
            // Both the dotted and the underscored score output names are accepted.
            var scoreValue = results.First((r) => r.Name == "Score.output" || r.Name == "Score_output");
            foreach (var index in Enumerable.Range(0, data.Count))
            {
                // Each prediction is read at [0, index], and its absolute distance from the row's
                // target is summed.
                var result = scoreValue.AsTensor<float>()[0, index];
                accuracy += MathF.Abs(result - data[index][0]);
            }

            accuracy /= data.Count;
            // Turns the mean absolute error into a score, e.g. errors 0.1 and 0.3 average 0.2 and
            // give 0.8; an average error above 1 makes the score negative.
            accuracy = 1.0f - accuracy;
        }

        // With no warnings the text ends in a bare separator, as in "0.8;".
        return new CommandResult(accuracy + ";" + string.Join(";", warnings),
            cacheable: true);
    }
}
