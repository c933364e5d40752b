#pragma warning disable CS0162, CS0219, CS1591, SYSLIB1100, SYSLIB1130

namespace Jallavia.Breeze.Api.Entry.Samples
{
    public partial class PredictionObjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns DescriptorHolder metadata from one of two sources: whatever
        /// TryGetTypeInfoForRuntimeCustomConverter yields for options, or an object contract built
        /// here; both paths then get this context as OriginatingResolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder> Create_DescriptorHolder(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the try call succeeds, jsonTypeInfo is already set and the whole object
            // contract below is skipped, so DescriptorHolderPropInit and the serialize handler
            // play no part in that metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder>
                {
                    // Uses the parameterless constructor, so reading starts from a new
                    // DescriptorHolder and then applies values only to members whose metadata
                    // gives a way to set them.
                    ObjectCreator = static () => new global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DescriptorHolderPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = DescriptorHolderSerializeHandler,
                };

                // Combines options with the values above into the typed contract; nothing from the
                // record is used until the serializer asks for it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder>(options, objectInfo);
                // Null sets no type-level number handling, so number reading and writing follow
                // whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both paths, including metadata that came from the try call, so the result
            // reports this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the two-entry member list for DescriptorHolder: index 0 is the bool property
        /// Empty and index 1 is the HashMap field; without explicit ordering, this index order is
        /// the order the metadata-driven writer uses.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DescriptorHolderPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder)obj).Empty,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Empty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder).GetProperty("Empty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // With Converter null, the bool converter is taken from options when this entry is
            // created.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, float>>
            {
                // IsProperty false marks HashMap as a field, which is why its attribute lookup
                // below uses GetField rather than GetProperty.
                IsProperty = false,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder)obj).HashMap,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HashMap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder).GetField("HashMap", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance),
            };
            // Converter is null here too, so the converter for the string-to-float dictionary
            // comes from options.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, float>>(options, info1);

            return properties;
        }

        /// <summary>
        /// Direct writer for DescriptorHolder: a null instance becomes a JSON null, and anything
        /// else becomes an object whose member names come from the PropName_ values.
        /// </summary>
        private void DescriptorHolderSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Descriptor.DescriptorHolder? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Writes a single member, so a holder whose Empty is true yields an object whose only
            // member, named by PropName_Empty, is true.
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_Empty, value.Empty);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid> SpatialObjectGrid
        {
            // The first read asks Options.GetTypeInfo and casts the result to the typed form;
            // later reads return the backing field, and because of ??= a field that is still null
            // is looked up again.
            get => _SpatialObjectGrid ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid));
        }

        /// <summary>
        /// Follows the same two-path pattern as Create_DescriptorHolder, but the contract it builds
        /// has no way to create instances.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid> Create_SpatialObjectGrid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid>
                {
                    // Both creator slots are null, so this contract has no constructor for
                    // building a SpatialObjectGrid from JSON; writing goes through the handler and
                    // does not need one.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SpatialObjectGridPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = SpatialObjectGridSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes Rows at index 0 and Columns at index 1, both int properties exposed through
        /// getters only.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SpatialObjectGridPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid)obj).Rows,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rows",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid).GetProperty("Rows", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid)obj).Columns,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Columns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid).GetProperty("Columns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            return properties;
        }

        /// <summary>
        /// Writes a SpatialObjectGrid as a flat object with Rows first and Columns second, or
        /// writes a JSON null for a null instance.
        /// </summary>
        private void SpatialObjectGridSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Jallavia.Breeze.Api.RealTime.Descriptor.IndexOrderDescriptor.SpatialObjectGrid? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // For a grid with Rows 3 and Columns 4, the output is an object whose first member,
            // named by PropName_Rows, is 3 and whose second, named by PropName_Columns, is 4.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_Rows, value.Rows);
            writer.WriteNumber(PropName_Columns, value.Columns);
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter> FunctionParameter
        {
            // Uses the same lazy cache pattern as the SpatialObjectGrid accessor, keyed on the
            // FunctionParameter type.
            get => _FunctionParameter ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter));
        }

        /// <summary>
        /// Unlike the other types here, FunctionParameter gets no serialize handler, so writing
        /// walks the five entries built by FunctionParameterPropInit.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter> Create_FunctionParameter(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>
                {
                    // Neither creator is set, so the contract gives reading no way to construct a
                    // FunctionParameter.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FunctionParameterPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes five members in this order: ValueStr, NodeString, Name, ValueObj and ValueInt.
        /// ValueStr is the only one with a setter, and every one except Name is flagged virtual.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FunctionParameterPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter)obj).ValueStr,
                Setter = static (obj, value) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter)obj).ValueStr = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValueStr",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter).GetProperty("ValueStr", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 0 holds ValueStr, so it comes first when FunctionParameter is written through
            // metadata.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter)obj).NodeString,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NodeString",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter).GetProperty("NodeString", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter)obj).Name,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // Typed as object?, so when writing, the serializer picks the converter from the
            // value's runtime type rather than from object itself; with IgnoreCondition null,
            // whether a null is written follows the options.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter)obj).ValueObj,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValueObj",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter).GetProperty("ValueObj", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(object), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object?>(options, info3);

            // ValueInt is the only numeric member; with NumberHandling null, whether it may be
            // quoted follows the options.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter),
                Converter = null,
                Getter = static (obj) => ((global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter)obj).ValueInt,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValueInt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.FunctionParameter).GetProperty("ValueInt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            return properties;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues> Top95PercentMaxValues
        {
            // Uses the same lazy cache pattern, keyed on the Top95PercentMaxValues type.
            get => _Top95PercentMaxValues ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues>)Options.GetTypeInfo(typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues));
        }

        /// <summary>
        /// Builds Top95PercentMaxValues metadata around a single-argument constructor instead of a
        /// parameterless one.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues> Create_Top95PercentMaxValues(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues((global::Jallavia.Breeze.Api.Util.Measure.SpectralReferenceQuality.PixelQuality)args[0]),
                    PropertyMetadataInitializer = _ => Top95PercentMaxValuesPropInit(options),
                    ConstructorParameterMetadataInitializer = static () => Top95PercentMaxValuesCtorParamInit(),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::Jallavia.Breeze.Api.Util.Measure.SpectralReferenceQuality.PixelQuality)}, modifiers: null),
                    SerializeHandler = Top95PercentMaxValuesSerializeHandler,
                };

                // Both PropInit and CtorParamInit are passed as delegates, so neither runs until
                // the serializer first needs the members or the constructor parameters.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Jallavia.Breeze.Api.RealTime.Descriptor.Summary.ReferenceDescriptor.Top95PercentMaxValues>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // As in every Create_ method here, this is set even when
            // TryGetTypeInfoForRuntimeCustomConverter supplied the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, SYSLIB1100, SYSLIB1130
