/*
 * Writes WorkflowInfo objects to JSON through a Utf8JsonWriter and supplies the serializer
 * metadata for FloatFrame, as part of a JsonSerializerContext. The WorkflowInfo handler emits one
 * JSON object: it writes booleans, numbers and strings directly and hands nested members to
 * sibling per-type handlers or to JsonSerializer.Serialize with a JsonTypeInfo from this context.
 * FloatFrame metadata is looked up once through the context's Options and cached in a backing
 * field. Building that metadata wires up a four-argument constructor creator, property and
 * parameter initializers and a direct serialize handler, then tags the result with this context as
 * its resolver.
 */
namespace Jallavia.Breeze.Api.Entry.Samples;

public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
    private void WorkflowInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.Entry.Workflows.WorkflowInfo value)
    {
        // A null WorkflowInfo is written as the JSON literal null and no object is opened, so the
        // early return skips the WriteEndObject below.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // The order of these writes fixes the order of keys in the output. Each WritePropertyName
        // must be followed by exactly one value from the called handler, or the writer is left
        // expecting a value when the next name arrives.
        writer.WritePropertyName(PropName_FrameCounts);
        Int32ArraySerializeHandler(writer, value.FrameCounts);

        writer.WriteBoolean(PropName_Crop, value.Crop);

        writer.WritePropertyName(PropName_FieldOfView);
        FieldOfViewSerializeHandler(writer, value.FieldOfView);

        writer.WritePropertyName(PropName_LineWidth);
        LineWidthSerializeHandler(writer, value.LineWidth);

        writer.WritePropertyName(PropName_BandCount);
        BandCountSerializeHandler(writer, value.BandCount);

        writer.WritePropertyName(PropName_BandNames);
        BandNamesSerializeHandler(writer, value.BandNames);

        writer.WritePropertyName(PropName_RgbBands);
        RgbBandsSerializeHandler(writer, value.RgbBands);

        writer.WritePropertyName(PropName_OptimizerRgbBands);
        // OptimizerRgbBands has the same type as RgbBands, so it reuses the same handler and
        // produces the same JSON shape.
        RgbBandsSerializeHandler(writer, value.OptimizerRgbBands);

        writer.WritePropertyName(PropName_MaxSignal);
        MaxSignalSerializeHandler(writer, value.MaxSignal);

        writer.WriteBoolean(PropName_IncludeAllBands, value.IncludeAllBands);

        writer.WritePropertyName(PropName_ReferenceType);
        // The enum goes through JsonSerializer with the ReferenceTypeEnum metadata. That metadata
        // and the options, not this method, decide whether it appears as a number or a string.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ReferenceType, ReferenceTypeEnum);

        writer.WriteBoolean(PropName_SaveRaw, value.SaveRaw);

        writer.WriteBoolean(PropName_CalcRoot, value.CalcRoot);

        writer.WriteBoolean(PropName_CallActions, value.CallActions);

        // WriteString writes JSON null when Source is null, so the key is still present.
        writer.WriteString(PropName_Source, value.Source);

        writer.WriteBoolean(PropName_LiveAverage, value.LiveAverage);

        writer.WritePropertyName(PropName_Camera);
        ICameraSerializeHandler(writer, value.Camera);

        writer.WritePropertyName(PropName_Motors);
        InitializedMotorsSerializeHandler(writer, value.Motors);

        writer.WritePropertyName(PropName_Command);
        LoadWorkflowCommandSerializeHandler(writer, value.Command);

        writer.WritePropertyName(PropName_Measurements);
        ListMeasurementSerializeHandler(writer, value.Measurements);

        writer.WriteNumber(PropName_BaseLineOffset, value.BaseLineOffset);

        writer.WriteNumber(PropName_NumberOfThreads, value.NumberOfThreads);

        writer.WriteNumber(PropName_EvaluateWorkerQueueCapacity, value.EvaluateWorkerQueueCapacity);

        writer.WritePropertyName(PropName_TemperatureAdjustment);
        // The two-dimensional float array has no dedicated handler here, so it is serialized
        // through the SingleArray2D metadata.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.TemperatureAdjustment, SingleArray2D);

        writer.WriteNumber(PropName_TemperatureDiff, value.TemperatureDiff);

        writer.WritePropertyName(PropName_ConvertTo);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ConvertTo, ReferenceConvertTo);

        writer.WriteBoolean(PropName_XRayData, value.XRayData);

        writer.WritePropertyName(PropName_MaxValueForVisualization);
        MaxValueForVisualizationSerializeHandler(writer, value.MaxValueForVisualization);

        writer.WritePropertyName(PropName_PreProcessModule);
        IRtModuleSerializeHandler(writer, value.PreProcessModule);

        writer.WriteBoolean(PropName_DynCalEnable, value.DynCalEnable);

        writer.WriteNumber(PropName_DynCalLines, value.DynCalLines);

        writer.WriteNumber(PropName_DynCalThreshold, value.DynCalThreshold);

        writer.WriteNumber(PropName_DynCalNbBlockSaved, value.DynCalNbBlockSaved);

        writer.WriteBoolean(PropName_UseHardwareAcceleration, value.UseHardwareAcceleration);

        writer.WriteString(PropName_RuntimeVersion, value.RuntimeVersion);

        writer.WriteBoolean(PropName_SaveOnnxInputImages, value.SaveOnnxInputImages);

        writer.WriteBoolean(PropName_UseReferences, value.UseReferences);

        writer.WriteBoolean(PropName_FrameCountContinuously, value.FrameCountContinuously);

        writer.WriteBoolean(PropName_OnlyHolders, value.OnlyHolders);

        writer.WriteNumber(PropName_CameraId, value.CameraId);

        writer.WritePropertyName(PropName_AnalyseTree);
        AnalyseTreeSerializeHandler(writer, value.AnalyseTree);

        writer.WriteBoolean(PropName_UseAnalyseTree, value.UseAnalyseTree);

        writer.WriteBoolean(PropName_CloneAnalyseTree, value.CloneAnalyseTree);

        writer.WriteBoolean(PropName_ForceMeasurementEnd, value.ForceMeasurementEnd);

        // Closes the object opened at the start. Every path past the null check reaches this line,
        // so the output stays balanced.
        writer.WriteEndObject();
    }

    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame> FloatFrame
    {
        // The first read resolves the metadata through Options, whose resolver chain can end up in
        // Create_FloatFrame. Later reads return the cached instance without another lookup.
        get => _FloatFrame ?? (_FloatFrame = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.Frames.FloatFrame)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame> Create_FloatFrame(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options carry a runtime converter for FloatFrame, the type info built from it is
        // used and the object metadata below is skipped. OriginatingResolver is still set
        // afterwards in either case.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.Frames.FloatFrame>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Frames.FloatFrame> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.Frames.FloatFrame>()
            {
                // With no parameterless creator, deserialization must go through the constructor
                // below. It receives args in parameter order: BandCount, LineWidth, BandNames,
                // then an int. The casts throw if a slot holds a different type.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Jallavia.Breeze.Api.Frames.FloatFrame((global::Jallavia.Breeze.Api.Util.Type.BandCount)args[0], (global::Jallavia.Breeze.Api.Util.Type.LineWidth)args[1], (global::Jallavia.Breeze.Api.Util.Type.BandNames)args[2], (int)args[3]),
                PropertyMetadataInitializer = _ => FloatFramePropInit(options),
                ConstructorParameterMetadataInitializer = FloatFrameCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.Frames.FloatFrame).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::Jallavia.Breeze.Api.Util.Type.BandCount), typeof(global::Jallavia.Breeze.Api.Util.Type.LineWidth), typeof(global::Jallavia.Breeze.Api.Util.Type.BandNames), typeof(int)], modifiers: null),
                SerializeHandler = FloatFrameSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.Frames.FloatFrame>(options, objectInfo);
            // A null NumberHandling leaves number handling to the setting on the options instead
            // of fixing it for this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the resolver that produced the metadata. This happens for both
        // the converter-based and the object-based type info.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
