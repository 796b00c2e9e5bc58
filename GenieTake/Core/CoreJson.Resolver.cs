/*
 * Supplies System.Text.Json metadata for a fixed set of app types, primitives and collections, so
 * serialization of these types can run without reflection. The public GetTypeInfo asks Options,
 * which routes through the explicit IJsonTypeInfoResolver.GetTypeInfo; that method matches the
 * requested Type exactly and calls one Create_ method per type. Every Create_ method below first
 * looks in the options' Converters for a user converter that accepts the type and uses it if
 * found; otherwise it builds default metadata, either from a library converter or from collection
 * info with a hand-written serialize handler. Both paths then stamp this context as the
 * originating resolver. The typed properties cache each resolved metadata object in a backing
 * field on first access.
 */
#pragma warning disable CS0162 // Unreachable code detected

namespace GenieTake.Core;

using GenieTake.Core.Pets;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

internal sealed partial class CoreJson : JsonSerializerContext, IJsonTypeInfoResolver
{

    /// <summary>
    /// Passing null gives no options to the base context, so the options in effect are left to the
    /// base class rather than bound here.
    /// </summary>
    public CoreJson() : base(null)
    {
    }

    /// <summary>
    /// Binds this context to the caller's options, so their converters and settings feed every
    /// Create_ call made through them.
    /// </summary>
    public CoreJson(JsonSerializerOptions options) : base(options)
    {
    }

    /// <summary>
    /// The initializer runs per instance, so every context reports the same shared s_defaultOptions
    /// object as its default options.
    /// </summary>
    protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Lets a converter registered in options win over the built-in handling for this type. On
    /// false the out value is null! only to satisfy the compiler, so callers must test the result
    /// before touching it.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        // The lookup uses the runtime Type of the generic argument, so for int? it looks for
        // converters accepting Nullable<int>, not int.
        JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            // The converter becomes the whole contract for the type; no property or collection
            // metadata is built on this path.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        jsonTypeInfo = null!;
        return false;
    }

    /// <summary>
    /// Scans Converters in registration order and returns the first match, so order matters: with
    /// [A, B] where both accept TimeSpan, A is used and B is never asked. Returns null when none
    /// match, including for an empty list.
    /// </summary>
    private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            JsonConverter? converter = options.Converters[i];
            // Null entries are skipped so a sparse converter list cannot throw here.
            if (converter != null && converter.CanConvert(type))
            {
                // The CanConvert check was just made, so validation is turned off to avoid asking
                // the converter twice.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a converter into one that can be used directly for the type: a plain converter comes
    /// back as is, a factory is asked for a concrete converter.
    /// </summary>
    private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
    {
        // Only checked when the caller has not already confirmed compatibility; an incompatible
        // converter is a configuration error and throws.
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options);
            // A factory must yield a working converter, so a null result or a nested factory
            // throws instead of being used as metadata.
            if (converter is null || converter is JsonConverterFactory)
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        return converter;
    }


    /// <summary>
    /// Going through Options means the options' own caching and resolver setup apply; the result is
    /// null when no metadata exists for the type.
    /// </summary>
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        // The success flag is ignored because info is already null on failure, which is exactly
        // the value to return.
        Options.TryGetTypeInfo(type, out JsonTypeInfo? info);
        return info;
    }

    /// <summary>
    /// Matches on exact Type equality, so a subclass or a collection shape not listed here, such as
    /// List&lt;string&gt;, falls through to null. Since every branch tests a distinct Type, their
    /// order does not change the result.
    /// </summary>
    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        if (type == typeof(double))
        {
            return Create_Double(options);
        }

        if (type == typeof(float))
        {
            return Create_Single(options);
        }

        if (type == typeof(AddOn))
        {
            return Create_AddOn(options);
        }

        if (type == typeof(AddOnFile))
        {
            return Create_AddOnFile(options);
        }

        if (type == typeof(AddOnManifest.ManifestFile))
        {
            return Create_ManifestFile(options);
        }

        if (type == typeof(ClipInfo))
        {
            return Create_ClipInfo(options);
        }

        if (type == typeof(ClipLibrary.IndexFile))
        {
            return Create_IndexFile(options);
        }

        if (type == typeof(Footage))
        {
            return Create_Footage(options);
        }

        if (type == typeof(FootageKind))
        {
            return Create_FootageKind(options);
        }

        if (type == typeof(GenieTakeSettings.SettingsFile))
        {
            return Create_SettingsFile(options);
        }

        if (type == typeof(Hotkey))
        {
            return Create_Hotkey(options);
        }

        if (type == typeof(Link))
        {
            return Create_Link(options);
        }

        if (type == typeof(Overlay))
        {
            return Create_Overlay(options);
        }

        if (type == typeof(OverlayKind))
        {
            return Create_OverlayKind(options);
        }

        if (type == typeof(PetClipFile))
        {
            return Create_PetClipFile(options);
        }

        if (type == typeof(PetFeet))
        {
            return Create_PetFeet(options);
        }

        // PetFeet? is a separate Nullable<PetFeet> type, so it needs its own entry next to
        // PetFeet; the same holds for PixelRect?, TimeSpan? and int?.
        if (type == typeof(PetFeet?))
        {
            return Create_NullablePetFeet(options);
        }

        if (type == typeof(PetLoopFile))
        {
            return Create_PetLoopFile(options);
        }

        if (type == typeof(PetManifest))
        {
            return Create_PetManifest(options);
        }

        if (type == typeof(PixelRect))
        {
            return Create_PixelRect(options);
        }

        if (type == typeof(PixelRect?))
        {
            return Create_NullablePixelRect(options);
        }

        if (type == typeof(Project))
        {
            return Create_Project(options);
        }

        if (type == typeof(ProjectFiles.ProjectFile))
        {
            return Create_ProjectFile(options);
        }

        if (type == typeof(Segment))
        {
            return Create_Segment(options);
        }

        if (type == typeof(Track))
        {
            return Create_Track(options);
        }

        if (type == typeof(TrackKind))
        {
            return Create_TrackKind(options);
        }

        // Interface types are matched as declared; a concrete Dictionary<string, string> would not
        // match this branch.
        if (type == typeof(IReadOnlyDictionary<string, string>))
        {
            return Create_IReadOnlyDictionaryStringString(options);
        }

        if (type == typeof(IReadOnlyList<double>))
        {
            return Create_IReadOnlyListDouble(options);
        }

        if (type == typeof(IReadOnlyList<AddOnFile>))
        {
            return Create_IReadOnlyListAddOnFile(options);
        }

        if (type == typeof(IReadOnlyList<Footage>))
        {
            return Create_IReadOnlyListFootage(options);
        }

        if (type == typeof(IReadOnlyList<Link>))
        {
            return Create_IReadOnlyListLink(options);
        }

        if (type == typeof(IReadOnlyList<PetClipFile>))
        {
            return Create_IReadOnlyListPetClipFile(options);
        }

        if (type == typeof(IReadOnlyList<PetLoopFile>))
        {
            return Create_IReadOnlyListPetLoopFile(options);
        }

        if (type == typeof(IReadOnlyList<Segment>))
        {
            return Create_IReadOnlyListSegment(options);
        }

        if (type == typeof(IReadOnlyList<Track>))
        {
            return Create_IReadOnlyListTrack(options);
        }

        if (type == typeof(IReadOnlyList<string>))
        {
            return Create_IReadOnlyListString(options);
        }

        if (type == typeof(List<AddOn>))
        {
            return Create_ListAddOn(options);
        }

        if (type == typeof(List<ClipInfo>))
        {
            return Create_ListClipInfo(options);
        }

        if (type == typeof(List<Overlay>))
        {
            return Create_ListOverlay(options);
        }

        if (type == typeof(DateTimeOffset))
        {
            return Create_DateTimeOffset(options);
        }

        if (type == typeof(TimeSpan))
        {
            return Create_TimeSpan(options);
        }

        if (type == typeof(Nullable<TimeSpan>))
        {
            return Create_NullableTimeSpan(options);
        }

        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(Nullable<int>))
        {
            return Create_NullableInt32(options);
        }

        if (type == typeof(long))
        {
            return Create_Int64(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }
        // A null result tells the caller this resolver has no metadata for the type.
        return null;
    }

    /// <summary>
    /// Each of these properties resolves once through Options and keeps the result in its field;
    /// the cast assumes Options returns metadata typed for exactly that type, as the resolver above
    /// does.
    /// </summary>
    public JsonTypeInfo<IReadOnlyList<string>> IReadOnlyListString => _IReadOnlyListString ??= (JsonTypeInfo<IReadOnlyList<string>>)Options.GetTypeInfo(typeof(IReadOnlyList<string>));

    public JsonTypeInfo<System.Collections.Generic.List<AddOn>> ListAddOn => _ListAddOn ??= (JsonTypeInfo<System.Collections.Generic.List<AddOn>>)Options.GetTypeInfo(typeof(System.Collections.Generic.List<AddOn>));

    public JsonTypeInfo<System.Collections.Generic.List<ClipInfo>> ListClipInfo => _ListClipInfo ??= (JsonTypeInfo<System.Collections.Generic.List<ClipInfo>>)Options.GetTypeInfo(typeof(System.Collections.Generic.List<ClipInfo>));

    public JsonTypeInfo<System.Collections.Generic.List<Overlay>> ListOverlay => _ListOverlay ??= (JsonTypeInfo<System.Collections.Generic.List<Overlay>>)Options.GetTypeInfo(typeof(System.Collections.Generic.List<Overlay>));

    public JsonTypeInfo<System.DateTimeOffset> DateTimeOffset => _DateTimeOffset ??= (JsonTypeInfo<System.DateTimeOffset>)Options.GetTypeInfo(typeof(System.DateTimeOffset));

    public JsonTypeInfo<System.TimeSpan> TimeSpan => _TimeSpan ??= (JsonTypeInfo<System.TimeSpan>)Options.GetTypeInfo(typeof(System.TimeSpan));

    public JsonTypeInfo<System.TimeSpan?> NullableTimeSpan => _NullableTimeSpan ??= (JsonTypeInfo<System.TimeSpan?>)Options.GetTypeInfo(typeof(System.TimeSpan?));

    public JsonTypeInfo<int> Int32 => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));

    public JsonTypeInfo<int?> NullableInt32 => _NullableInt32 ??= (JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));

    public JsonTypeInfo<long> Int64 => _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));

    public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

    /// <summary>
    /// No ObjectCreator is set because an interface cannot be created directly; only the serialize
    /// handler is supplied for the fast write path.
    /// </summary>
    private JsonTypeInfo<System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<IReadOnlyList<string>>(options, out JsonTypeInfo<IReadOnlyList<string>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<IReadOnlyList<string>> objectInfo = new()
            {
                SerializeHandler = IReadOnlyListStringSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<IReadOnlyList<string>, string>(options, objectInfo);
            // Null means the type sets no number handling of its own, leaving that setting to the
            // options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both the custom-converter and default paths, so the returned metadata always
        // records this context as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Writes the list straight to the writer: a null list becomes JSON null, otherwise each
    /// element is written as a string value, so ["a", "b"] comes out as ["a","b"].
    /// </summary>
    private void IReadOnlyListStringSerializeHandler(Utf8JsonWriter writer, IReadOnlyList<string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var element in value)
        {
            // A null element is written as JSON null by this writer overload rather than throwing.
            writer.WriteStringValue(element);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<System.Collections.Generic.List<AddOn>> Create_ListAddOn(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.List<AddOn>>(options, out JsonTypeInfo<System.Collections.Generic.List<AddOn>> jsonTypeInfo))
        {
            // The creator supplies an empty List<AddOn> for deserialization to fill one element at
            // a time.
            JsonCollectionInfoValues<System.Collections.Generic.List<AddOn>> objectInfo = new()
            {
                ObjectCreator = static () => new System.Collections.Generic.List<AddOn>(),
                SerializeHandler = ListAddOnSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<System.Collections.Generic.List<AddOn>, AddOn>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Writes each AddOn through AddOnSerializeHandler directly, so a three-item list yields an
    /// array of three objects with no per-element metadata lookup.
    /// </summary>
    private void ListAddOnSerializeHandler(Utf8JsonWriter writer, System.Collections.Generic.List<AddOn>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // An indexed loop over List avoids allocating an enumerator.
        for (int i = 0; i < value.Count; i++)
        {
            AddOnSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<System.Collections.Generic.List<ClipInfo>> Create_ListClipInfo(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.List<ClipInfo>>(options, out JsonTypeInfo<System.Collections.Generic.List<ClipInfo>> jsonTypeInfo))
        {
            // Same shape as the AddOn list: an empty list creator for reading plus a direct
            // serialize handler for writing.
            JsonCollectionInfoValues<System.Collections.Generic.List<ClipInfo>> objectInfo = new()
            {
                ObjectCreator = static () => new System.Collections.Generic.List<ClipInfo>(),
                SerializeHandler = ListClipInfoSerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<System.Collections.Generic.List<ClipInfo>, ClipInfo>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Delegates every element to ClipInfoSerializeHandler; a null list is written as JSON null, an
    /// empty list as [].
    /// </summary>
    private void ListClipInfoSerializeHandler(Utf8JsonWriter writer, System.Collections.Generic.List<ClipInfo>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            ClipInfoSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    private JsonTypeInfo<System.Collections.Generic.List<Overlay>> Create_ListOverlay(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Generic.List<Overlay>>(options, out JsonTypeInfo<System.Collections.Generic.List<Overlay>> jsonTypeInfo))
        {
            // Same pattern for Overlay lists, with an empty list creator and a direct serialize
            // handler.
            JsonCollectionInfoValues<System.Collections.Generic.List<Overlay>> objectInfo = new()
            {
                ObjectCreator = static () => new System.Collections.Generic.List<Overlay>(),
                SerializeHandler = ListOverlaySerializeHandler,
            };

            jsonTypeInfo = JsonMetadataServices.CreateListInfo<System.Collections.Generic.List<Overlay>, Overlay>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Delegates every element to OverlaySerializeHandler; a null list is written as JSON null, an
    /// empty list as [].
    /// </summary>
    private void ListOverlaySerializeHandler(Utf8JsonWriter writer, System.Collections.Generic.List<Overlay>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Count; i++)
        {
            OverlaySerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Falls back to the library's DateTimeOffset converter only when no converter in options
    /// accepts the type.
    /// </summary>
    private JsonTypeInfo<System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.DateTimeOffset>(options, out JsonTypeInfo<System.DateTimeOffset> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Falls back to the library's TimeSpan converter only when no converter in options accepts the
    /// type.
    /// </summary>
    private JsonTypeInfo<System.TimeSpan> Create_TimeSpan(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.TimeSpan>(options, out JsonTypeInfo<System.TimeSpan> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<System.TimeSpan>(options, JsonMetadataServices.TimeSpanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// For TimeSpan? the value converter is wrapped rather than used directly, so a missing value
    /// round-trips as JSON null.
    /// </summary>
    private JsonTypeInfo<System.TimeSpan?> Create_NullableTimeSpan(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<System.TimeSpan?>(options, out JsonTypeInfo<System.TimeSpan?> jsonTypeInfo))
        {
            // The wrapped converter is the one the options supply for TimeSpan, so a custom
            // TimeSpan converter in options also shapes TimeSpan? values.
            JsonConverter nullableConverter = JsonMetadataServices.GetNullableConverter<System.TimeSpan>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<System.TimeSpan?>(options, nullableConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Same nullable wrapping as TimeSpan?, built on whatever converter the options give for int.
    /// </summary>
    private JsonTypeInfo<int?> Create_NullableInt32(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out JsonTypeInfo<int?> jsonTypeInfo))
        {
            JsonConverter nullableConverter = JsonMetadataServices.GetNullableConverter<int>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int?>(options, nullableConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Uses the library Int64 converter unless options register one that accepts long.
    /// </summary>
    private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Uses the library string converter unless options register one that accepts string; the
    /// IReadOnlyList&lt;string&gt; handler writes its elements directly and does not go through
    /// this metadata.
    /// </summary>
    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

}
