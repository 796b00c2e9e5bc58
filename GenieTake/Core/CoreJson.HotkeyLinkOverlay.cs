/*
 * Supplies System.Text.Json contract metadata for the Hotkey, Link and Overlay types, so they can
 * be written and read without reflection over their members. Property descriptors expose getters,
 * but every setter throws, so reading JSON goes through the types' constructors, fed by the
 * parameter descriptors in positional order. The public Link and Overlay accessors cache the
 * JsonTypeInfo taken from Options. Create_Link and Create_Overlay build that info from the
 * descriptors and writer methods, unless the options already hold a custom converter for the type.
 */
namespace GenieTake.Core;

internal sealed partial class CoreJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns the two int descriptors for Hotkey, with Modifiers at index 0 and Key at index 1.
    /// Getters read the instance directly. Setters throw because both properties are init-only, so
    /// incoming values must reach Hotkey through the parameter list in HotkeyCtorParamInit.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HotkeyPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GenieTake.Core.Hotkey),
            Converter = null,
            Getter = static obj => ((global::GenieTake.Core.Hotkey)obj).Modifiers,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Modifiers",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GenieTake.Core.Hotkey).GetProperty("Modifiers", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };

        // CreatePropertyInfo binds the descriptor to these options. With JsonPropertyName left
        // null, the written name comes from PropertyName after the options' naming policy is
        // applied.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GenieTake.Core.Hotkey),
            Converter = null,
            Getter = static obj => ((global::GenieTake.Core.Hotkey)obj).Key,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Key",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GenieTake.Core.Hotkey).GetProperty("Key", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };

        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

        return properties;
    }

    /// <summary>
    /// Writes a flat object with two numbers, Modifiers first and then Key, using the cached
    /// encoded names. For example, Modifiers 2 and Key 65 give an object holding 2 and 65 in that
    /// order. The value is never checked for null here.
    /// </summary>
    private void HotkeySerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::GenieTake.Core.Hotkey value)
    {
        writer.WriteStartObject();
        writer.WriteNumber(PropName_modifiers, value.Modifiers);
        writer.WriteNumber(PropName_key, value.Key);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Positions 0 and 1 are the indexes into the argument array used when a Hotkey is built.
    /// IsMemberInitializer marks both as init-only members assigned after construction, not as
    /// constructor arguments.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HotkeyCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Modifiers",
            ParameterType = typeof(int),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Key",
            ParameterType = typeof(int),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Links.Link> Link
    {
        // On first access, this asks Options for the metadata and stores it in _Link, and later
        // calls reuse it. The cast fails if the options resolve Link to a JsonTypeInfo of a
        // different type.
        get => _Link ?? (_Link = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Links.Link>)Options.GetTypeInfo(typeof(global::GenieTake.Core.Links.Link)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Links.Link> Create_Link(System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered on the options at run time takes precedence. In that case its
        // info is returned and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.Links.Link>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Links.Link> jsonTypeInfo))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GenieTake.Core.Links.Link>
            {
                // With ObjectCreator null there is no parameterless construction path. Each Link
                // is created from args[0], the Segments list, whose position comes from
                // LinkCtorParamInit.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::GenieTake.Core.Links.Link((global::System.Collections.Generic.IReadOnlyList<string>)args[0]),
                PropertyMetadataInitializer = _ => LinkPropInit(options),
                ConstructorParameterMetadataInitializer = LinkCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::GenieTake.Core.Links.Link).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new System.Type[]{typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, null),
                SerializeHandler = LinkSerializeHandler
            };

            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GenieTake.Core.Links.Link>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        // Set on both paths, including the custom-converter one, so the info records this context
        // as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds the single Segments descriptor. Its setter throws for the same init-only reason as
    /// Hotkey's, so Segments can only arrive through the constructor.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LinkPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::GenieTake.Core.Links.Link),
            Converter = null,
            Getter = static obj => ((global::GenieTake.Core.Links.Link)obj).Segments,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Segments",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::GenieTake.Core.Links.Link).GetProperty("Segments", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), System.Array.Empty<System.Type>(), null),
        };

        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info0);
        // Marking both directions non-nullable means that, when the options enforce nullable
        // annotations, a null Segments is rejected on write and on read.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// A null Link becomes a JSON null rather than an empty object.
    /// </summary>
    private void LinkSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::GenieTake.Core.Links.Link? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The list itself is written by the shared list handler. For example, Segments ["a","b"]
        // gives an object whose one property holds the array ["a","b"].
        writer.WritePropertyName(PropName_segments);
        IReadOnlyListStringSerializeHandler(writer, value.Segments);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The single parameter at position 0 must match the args[0] cast in Create_Link. With
    /// HasDefaultValue false, the parameter declares no fallback value.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LinkCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Segments",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Overlays.Overlay> Overlay
    {
        // Uses the same lazy caching as Link, stored in _Overlay.
        get => _Overlay ?? (_Overlay = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Overlays.Overlay>)Options.GetTypeInfo(typeof(global::GenieTake.Core.Overlays.Overlay)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Overlays.Overlay> Create_Overlay(System.Text.Json.JsonSerializerOptions options)
    {
        // As with Link, a runtime converter for Overlay bypasses the metadata built here.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.Overlays.Overlay>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::GenieTake.Core.Overlays.Overlay> jsonTypeInfo))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::GenieTake.Core.Overlays.Overlay>
            {
                // The sixteen argument slots follow the constructor's parameter order: string,
                // OverlayKind, four ints, double, bool, two nullable strings, float, two nullable
                // strings and three bools. Reordering the constructor would require these casts
                // and the parameter positions to change together.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::GenieTake.Core.Overlays.Overlay((string)args[0], (global::GenieTake.Core.Overlays.OverlayKind)args[1], (int)args[2], (int)args[3], (int)args[4], (int)args[5], (double)args[6], (bool)args[7], (string?)args[8], (string?)args[9], (float)args[10], (string?)args[11], (string?)args[12], (bool)args[13], (bool)args[14], (bool)args[15])
                {
                    // Id and Kind are assigned again in the object initializer, which runs after
                    // the constructor. The final values are therefore exactly args[0] and args[1],
                    // even if the constructor stored something else.
                    Id = (string)args[0],
                    Kind = (global::GenieTake.Core.Overlays.OverlayKind)args[1]
                },

                PropertyMetadataInitializer = _ => OverlayPropInit(options),
                ConstructorParameterMetadataInitializer = OverlayCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::GenieTake.Core.Overlays.Overlay).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new System.Type[]{typeof(string), typeof(global::GenieTake.Core.Overlays.OverlayKind), typeof(int), typeof(int), typeof(int), typeof(int), typeof(double), typeof(bool), typeof(string), typeof(string), typeof(float), typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool)}, null),
                SerializeHandler = OverlaySerializeHandler
            };

            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::GenieTake.Core.Overlays.Overlay>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        // Set on both paths, so every Overlay info returned here is tied to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
