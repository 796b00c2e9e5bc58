/*
 * Describes how the project file, segments and tracks map to JSON for System.Text.Json, so the
 * serializer can read and write them through delegates instead of reflecting over members. For
 * each type, a property initializer builds one JsonPropertyInfo per member, with a getter
 * delegate. A constructor-parameter initializer lists the arguments that deserialization gathers,
 * because every setter throws and values can only arrive through the constructor. A serialize
 * handler writes the object straight to a Utf8JsonWriter in a fixed member order. Each Create_
 * method combines these pieces into a JsonTypeInfo, and a lazily cached property hands it out
 * through Options.GetTypeInfo.
 */
namespace GenieTake.Core {
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::GenieTakeSettings;
    using global::ClipLibrary;
    
    
    internal sealed partial class CoreJson : JsonSerializerContext, IJsonTypeInfoResolver {
        
        /// <summary>
        /// Builds the two property entries for ProjectFiles.ProjectFile: Version at index 0 and
        /// Project at index 1. Both setters throw, so a property can only be filled through
        /// ProjectFileCtorParamInit, whose parameter names must stay equal to these PropertyName
        /// values. If a property is renamed in one place but not the other, that JSON value would
        /// no longer reach the constructor.
        /// </summary>
        private static JsonPropertyInfo[] ProjectFilePropInit(JsonSerializerOptions options) {
            // The array length must equal the number of entries filled below; a slot left
            // unassigned would stay null inside the property list.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            JsonPropertyInfoValues<int> info0 = new JsonPropertyInfoValues<int>();
            info0.IsProperty = true;
            info0.IsPublic = true;
            info0.IsVirtual = false;
            info0.DeclaringType = typeof(global::ProjectFiles.ProjectFile);
            info0.Converter = null;
            // The getter casts the boxed object back to ProjectFile, so it only works on instances
            // of that exact declaring type.
            info0.Getter = static (obj) => ((ProjectFiles.ProjectFile)obj).Version;
            // Version is init-only, so this setter exists only to fail loudly if something tries
            // to assign it after construction.
            info0.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info0.IgnoreCondition = null;
            info0.HasJsonInclude = false;
            info0.IsExtensionData = false;
            info0.NumberHandling = null;
            info0.PropertyName = "Version";
            // With JsonPropertyName null, the JSON name comes from PropertyName passed through the
            // options' naming policy.
            info0.JsonPropertyName = null;
            // Looks up the property by name, exact type int and no index parameters, so attributes
            // can be read on demand; a rename or type change would make GetProperty return null.
            info0.AttributeProviderFactory = static () => typeof(ProjectFiles.ProjectFile).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null);
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            JsonPropertyInfoValues<Project> info1 = new JsonPropertyInfoValues<Project>();
            info1.IsProperty = true;
            info1.IsPublic = true;
            info1.IsVirtual = false;
            info1.DeclaringType = typeof(global::ProjectFiles.ProjectFile);
            info1.Converter = null;
            // Project may be null here, matching IsNullable true on the Project constructor
            // parameter.
            info1.Getter = static (obj) => ((ProjectFiles.ProjectFile)obj).Project;
            info1.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info1.IgnoreCondition = null;
            info1.HasJsonInclude = false;
            info1.IsExtensionData = false;
            info1.NumberHandling = null;
            info1.PropertyName = "Project";
            info1.JsonPropertyName = null;
            info1.AttributeProviderFactory = static () => typeof(ProjectFiles.ProjectFile).GetProperty("Project", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Project), global::System.Array.Empty<global::System.Type>(), null);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<Project>(options, info1);
            return properties;
        }
        
        /// <summary>
        /// Writes a ProjectFile directly, without consulting options for its members. A null
        /// instance becomes a JSON null literal. Otherwise Version is written as a number and then
        /// Project, and Project is handed straight to ProjectSerializeHandler so the nested object
        /// lands inside the same JSON object.
        /// </summary>
        private void ProjectFileSerializeHandler(Utf8JsonWriter writer, ProjectFiles.ProjectFile? value) {
            if ((value == null)) {
                writer.WriteNullValue();
                return;
            }
            // The start and end object calls must stay balanced around both properties, or the
            // writer is left in an invalid state for whatever follows.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_version, value.Version);
            writer.WritePropertyName(PropName_project);
            this.ProjectSerializeHandler(writer, value.Project);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Describes the two constructor arguments. Position is the index into the argument array
        /// that deserialization fills, so Version must stay at 0 and Project at 1, matching the
        /// constructor signature.
        /// </summary>
        private static JsonParameterInfoValues[] ProjectFileCtorParamInit() {
            return new JsonParameterInfoValues[] {
                    new JsonParameterInfoValues {
                            // Neither parameter declares a default, unlike the Segment parameters
                            // with defaults further down.
                            Name = "Version",
                            ParameterType = typeof(int),
                            Position = 0,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "Project",
                            ParameterType = typeof(global::Project),
                            Position = 1,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = true}};
        }
        
        /// <summary>
        /// Caches the Segment metadata in _Segment on first read. The options' resolver builds it,
        /// here through Create_Segment, and the cast assumes the resolver returns a JsonTypeInfo
        /// for exactly Segment. Later reads return the cached instance without another lookup.
        /// </summary>
        public JsonTypeInfo<global::GenieTake.Core.Segment> Segment {
            get {
                return this._Segment ?? (this._Segment = (JsonTypeInfo<global::GenieTake.Core.Segment>)this.Options.GetTypeInfo(typeof(global::GenieTake.Core.Segment)));
            }
        }
        
        /// <summary>
        /// If the options supply a custom converter for Segment, that converter's type info is used
        /// as is and none of the object metadata below is built. Otherwise the object info is
        /// assembled from SegmentPropInit, SegmentCtorParamInit and SegmentSerializeHandler. In
        /// both cases the result is tagged with this context as its originating resolver.
        /// </summary>
        private JsonTypeInfo<global::GenieTake.Core.Segment> Create_Segment(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.Segment>(options, out JsonTypeInfo<global::GenieTake.Core.Segment> jsonTypeInfo)) {
                JsonObjectInfoValues<global::GenieTake.Core.Segment> objectInfo = new JsonObjectInfoValues<global::GenieTake.Core.Segment> {
                    // No parameterless creator is given, so Segment can only be deserialized
                    // through the nine-argument constructor. Each args index there matches a
                    // Position in SegmentCtorParamInit: for example, args[6] is Volume and args[7]
                    // is the nullable Place.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new Segment(((string)(args[0])), ((string)(args[1])), ((string)(args[2])), ((global::System.TimeSpan)(args[3])), ((global::System.TimeSpan)(args[4])), ((global::System.TimeSpan)(args[5])), ((double)(args[6])), ((global::GenieTake.Core.PixelRect?)(args[7])), ((double)(args[8]))),
                    PropertyMetadataInitializer = (_) => SegmentPropInit(options),
                    ConstructorParameterMetadataInitializer = SegmentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GenieTake.Core.Segment).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(string), typeof(string), typeof(string), typeof(global::System.TimeSpan), typeof(global::System.TimeSpan), typeof(global::System.TimeSpan), typeof(double), typeof(global::GenieTake.Core.PixelRect?), typeof(double)}, modifiers: null),
                    SerializeHandler = this.SegmentSerializeHandler,
                };
                // Property and constructor metadata are passed as initializers, so SegmentPropInit
                // and SegmentCtorParamInit run only when the type info first needs them, not here.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GenieTake.Core.Segment>(options, objectInfo);
                // Leaving NumberHandling at its default means Segment adds no type-level rule, and
                // numbers follow whatever the options set.
                jsonTypeInfo.NumberHandling = default;
            }
            // This assignment sits outside the if block, so it also applies when the type info
            // came from a runtime custom converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        /// <summary>
        /// Builds ten property entries for Segment. Indexes 0 to 8 are serialized and line up with
        /// constructor positions 0 to 8; End at index 9 is ignored. Every settable entry uses a
        /// throwing setter, so values reach a Segment only as constructor arguments. Non-nullable
        /// flags are set only on the three string entries, since the TimeSpan and double entries
        /// cannot hold null anyway.
        /// </summary>
        private static JsonPropertyInfo[] SegmentPropInit(JsonSerializerOptions options) {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[10];
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>();
            info0.IsProperty = true;
            info0.IsPublic = true;
            info0.IsVirtual = false;
            info0.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info0.Converter = null;
            info0.Getter = static (obj) => ((Segment)obj).Id;
            info0.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info0.IgnoreCondition = null;
            info0.HasJsonInclude = false;
            info0.IsExtensionData = false;
            info0.NumberHandling = null;
            info0.PropertyName = "Id";
            info0.JsonPropertyName = null;
            info0.AttributeProviderFactory = static () => typeof(Segment).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marking Id non-nullable for both reading and writing lets options that respect
            // nullable annotations reject a null Id; options that don't respect them ignore these
            // two flags.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>();
            info1.IsProperty = true;
            info1.IsPublic = true;
            info1.IsVirtual = false;
            info1.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info1.Converter = null;
            info1.Getter = static (obj) => ((Segment)obj).FootageId;
            info1.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info1.IgnoreCondition = null;
            info1.HasJsonInclude = false;
            info1.IsExtensionData = false;
            info1.NumberHandling = null;
            info1.PropertyName = "FootageId";
            info1.JsonPropertyName = null;
            info1.AttributeProviderFactory = static () => typeof(Segment).GetProperty("FootageId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // FootageId carries the same non-null rule as Id.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>();
            info2.IsProperty = true;
            info2.IsPublic = true;
            info2.IsVirtual = false;
            info2.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info2.Converter = null;
            info2.Getter = static (obj) => ((Segment)obj).TrackId;
            info2.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info2.IgnoreCondition = null;
            info2.HasJsonInclude = false;
            info2.IsExtensionData = false;
            info2.NumberHandling = null;
            info2.PropertyName = "TrackId";
            info2.JsonPropertyName = null;
            info2.AttributeProviderFactory = static () => typeof(Segment).GetProperty("TrackId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null);
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // TrackId carries the same non-null rule as Id and FootageId.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Start is a TimeSpan, so its JSON form is decided by the TimeSpan converter that the
            // options resolve, not by anything in this entry.
            JsonPropertyInfoValues<global::System.TimeSpan> info3 = new JsonPropertyInfoValues<global::System.TimeSpan>();
            info3.IsProperty = true;
            info3.IsPublic = true;
            info3.IsVirtual = false;
            info3.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info3.Converter = null;
            info3.Getter = static (obj) => ((Segment)obj).Start;
            info3.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info3.IgnoreCondition = null;
            info3.HasJsonInclude = false;
            info3.IsExtensionData = false;
            info3.NumberHandling = null;
            info3.PropertyName = "Start";
            info3.JsonPropertyName = null;
            info3.AttributeProviderFactory = static () => typeof(Segment).GetProperty("Start", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.TimeSpan), global::System.Array.Empty<global::System.Type>(), null);
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.TimeSpan>(options, info3);
            // InPoint is another TimeSpan property, at index 4, matching constructor position 4.
            JsonPropertyInfoValues<global::System.TimeSpan> info4 = new JsonPropertyInfoValues<global::System.TimeSpan>();
            info4.IsProperty = true;
            info4.IsPublic = true;
            info4.IsVirtual = false;
            info4.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info4.Converter = null;
            info4.Getter = static (obj) => ((Segment)obj).InPoint;
            info4.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info4.IgnoreCondition = null;
            info4.HasJsonInclude = false;
            info4.IsExtensionData = false;
            info4.NumberHandling = null;
            info4.PropertyName = "InPoint";
            info4.JsonPropertyName = null;
            info4.AttributeProviderFactory = static () => typeof(Segment).GetProperty("InPoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.TimeSpan), global::System.Array.Empty<global::System.Type>(), null);
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.TimeSpan>(options, info4);
            // Length is the third TimeSpan property, at index 5, matching constructor position 5.
            JsonPropertyInfoValues<global::System.TimeSpan> info5 = new JsonPropertyInfoValues<global::System.TimeSpan>();
            info5.IsProperty = true;
            info5.IsPublic = true;
            info5.IsVirtual = false;
            info5.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info5.Converter = null;
            info5.Getter = static (obj) => ((Segment)obj).Length;
            info5.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info5.IgnoreCondition = null;
            info5.HasJsonInclude = false;
            info5.IsExtensionData = false;
            info5.NumberHandling = null;
            info5.PropertyName = "Length";
            info5.JsonPropertyName = null;
            info5.AttributeProviderFactory = static () => typeof(Segment).GetProperty("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.TimeSpan), global::System.Array.Empty<global::System.Type>(), null);
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.TimeSpan>(options, info5);
            // Volume is a plain double with no number-handling override, so strings such as quoted
            // numbers are accepted only if the options allow them.
            JsonPropertyInfoValues<double> info6 = new JsonPropertyInfoValues<double>();
            info6.IsProperty = true;
            info6.IsPublic = true;
            info6.IsVirtual = false;
            info6.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info6.Converter = null;
            info6.Getter = static (obj) => ((Segment)obj).Volume;
            info6.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info6.IgnoreCondition = null;
            info6.HasJsonInclude = false;
            info6.IsExtensionData = false;
            info6.NumberHandling = null;
            info6.PropertyName = "Volume";
            info6.JsonPropertyName = null;
            info6.AttributeProviderFactory = static () => typeof(Segment).GetProperty("Volume", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null);
            properties[6] = JsonMetadataServices.CreatePropertyInfo<double>(options, info6);
            // Place is a nullable PixelRect, so its JSON value may be a null literal; this matches
            // IsNullable true and the null default on its constructor parameter.
            JsonPropertyInfoValues<global::GenieTake.Core.PixelRect?> info7 = new JsonPropertyInfoValues<global::GenieTake.Core.PixelRect?>();
            info7.IsProperty = true;
            info7.IsPublic = true;
            info7.IsVirtual = false;
            info7.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info7.Converter = null;
            info7.Getter = static (obj) => ((Segment)obj).Place;
            info7.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info7.IgnoreCondition = null;
            info7.HasJsonInclude = false;
            info7.IsExtensionData = false;
            info7.NumberHandling = null;
            info7.PropertyName = "Place";
            info7.JsonPropertyName = null;
            info7.AttributeProviderFactory = static () => typeof(Segment).GetProperty("Place", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::GenieTake.Core.PixelRect?), global::System.Array.Empty<global::System.Type>(), null);
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::GenieTake.Core.PixelRect?>(options, info7);
            // Opacity mirrors Volume: a double at index 8 whose constructor parameter falls back
            // to 1.0 when absent.
            JsonPropertyInfoValues<double> info8 = new JsonPropertyInfoValues<double>();
            info8.IsProperty = true;
            info8.IsPublic = true;
            info8.IsVirtual = false;
            info8.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info8.Converter = null;
            info8.Getter = static (obj) => ((Segment)obj).Opacity;
            info8.Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            info8.IgnoreCondition = null;
            info8.HasJsonInclude = false;
            info8.IsExtensionData = false;
            info8.NumberHandling = null;
            info8.PropertyName = "Opacity";
            info8.JsonPropertyName = null;
            info8.AttributeProviderFactory = static () => typeof(Segment).GetProperty("Opacity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null);
            properties[8] = JsonMetadataServices.CreatePropertyInfo<double>(options, info8);
            // End is still listed so the serializer knows it exists. With no getter, no setter and
            // IgnoreCondition Always, it is never written and never read, and it has no
            // constructor parameter.
            JsonPropertyInfoValues<global::System.TimeSpan> info9 = new JsonPropertyInfoValues<global::System.TimeSpan>();
            info9.IsProperty = true;
            info9.IsPublic = true;
            info9.IsVirtual = false;
            info9.DeclaringType = typeof(global::GenieTake.Core.Segment);
            info9.Converter = null;
            info9.Getter = null;
            info9.Setter = null;
            // Because of Always, End stays out of the JSON even if a naming policy or other
            // options would otherwise include it.
            info9.IgnoreCondition = JsonIgnoreCondition.Always;
            info9.HasJsonInclude = false;
            info9.IsExtensionData = false;
            info9.NumberHandling = null;
            info9.PropertyName = "End";
            info9.JsonPropertyName = null;
            info9.AttributeProviderFactory = static () => typeof(Segment).GetProperty("End", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.TimeSpan), global::System.Array.Empty<global::System.Type>(), null);
            properties[9] = JsonMetadataServices.CreatePropertyInfo<global::System.TimeSpan>(options, info9);
            return properties;
        }
        
        /// <summary>
        /// Fast path for writing a Segment. A null instance becomes a JSON null literal. Otherwise
        /// the handler writes nine properties in the same order as SegmentPropInit and leaves End
        /// out, matching its Always ignore condition. Strings, TimeSpans, Place and doubles each go
        /// through the calls shown, so the property names written are the PropName_ values, not
        /// PropertyName run through a naming policy.
        /// </summary>
        private void SegmentSerializeHandler(Utf8JsonWriter writer, global::GenieTake.Core.Segment? value) {
            if ((value == null)) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // WriteString writes a JSON null if the string is null, so a null Id produces "null"
            // here instead of failing.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_footageId, value.FootageId);
            writer.WriteString(PropName_trackId, value.TrackId);
            writer.WritePropertyName(PropName_start);
            // The three TimeSpans are written through the context's TimeSpan type info, so their
            // text format follows that info and stays the same for Start, InPoint and Length.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Start, this.TimeSpan);
            writer.WritePropertyName(PropName_inPoint);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.InPoint, this.TimeSpan);
            writer.WritePropertyName(PropName_length);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Length, this.TimeSpan);
            // Volume and Opacity are written as raw numbers; Utf8JsonWriter throws if a value is
            // NaN or infinity.
            writer.WriteNumber(PropName_volume, value.Volume);
            writer.WritePropertyName(PropName_place);
            // Place goes through the nullable PixelRect type info, which writes a JSON null when
            // Place has no value and the rectangle object otherwise.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Place, this.NullablePixelRect);
            writer.WriteNumber(PropName_opacity, value.Opacity);
            // Closes the object opened before Id; the two calls must stay paired.
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// Lists the nine constructor arguments in constructor order. Each Position is the args
        /// index used by the creator in Create_Segment. The first six have no default, while
        /// Volume, Place and Opacity do. For example, JSON holding only Id, FootageId, TrackId,
        /// Start, InPoint and Length builds a Segment with Volume 1.0, Place null and Opacity 1.0.
        /// </summary>
        private static JsonParameterInfoValues[] SegmentCtorParamInit() {
            return new JsonParameterInfoValues[] {
                    new JsonParameterInfoValues {
                            // Each Name here must equal the PropertyName of the matching entry in
                            // SegmentPropInit for a JSON value to be bound to this argument.
                            Name = "Id",
                            ParameterType = typeof(string),
                            Position = 0,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "FootageId",
                            ParameterType = typeof(string),
                            Position = 1,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "TrackId",
                            ParameterType = typeof(string),
                            Position = 2,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "Start",
                            ParameterType = typeof(global::System.TimeSpan),
                            Position = 3,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "InPoint",
                            ParameterType = typeof(global::System.TimeSpan),
                            Position = 4,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "Length",
                            ParameterType = typeof(global::System.TimeSpan),
                            Position = 5,
                            HasDefaultValue = false,
                            DefaultValue = default,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "Volume",
                            ParameterType = typeof(double),
                            Position = 6,
                            HasDefaultValue = true,
                            DefaultValue = 1D,
                            IsNullable = false},
                    new JsonParameterInfoValues {
                            Name = "Place",
                            ParameterType = typeof(global::GenieTake.Core.PixelRect?),
                            Position = 7,
                            HasDefaultValue = true,
                            DefaultValue = default,
                            IsNullable = true},
                    new JsonParameterInfoValues {
                            Name = "Opacity",
                            ParameterType = typeof(double),
                            Position = 8,
                            HasDefaultValue = true,
                            DefaultValue = 1D,
                            IsNullable = false}};
        }
        
        /// <summary>
        /// Caches the Track metadata in _Track the same way Segment does, resolving it once through
        /// the options and casting to the Track-specific type info.
        /// </summary>
        public JsonTypeInfo<global::GenieTake.Core.Track> Track {
            get {
                return this._Track ?? (this._Track = (JsonTypeInfo<global::GenieTake.Core.Track>)this.Options.GetTypeInfo(typeof(global::GenieTake.Core.Track)));
            }
        }
        
        /// <summary>
        /// Builds Track metadata unless the options supply a custom converter for Track. The object
        /// info uses TrackPropInit, TrackCtorParamInit and TrackSerializeHandler, and the result is
        /// tagged with this context either way.
        /// </summary>
        private JsonTypeInfo<global::GenieTake.Core.Track> Create_Track(JsonSerializerOptions options) {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.Track>(options, out JsonTypeInfo<global::GenieTake.Core.Track> jsonTypeInfo)) {
                JsonObjectInfoValues<global::GenieTake.Core.Track> objectInfo = new JsonObjectInfoValues<global::GenieTake.Core.Track> {
                    // Track likewise has no parameterless creator. Deserialization calls the
                    // three-argument constructor, with args[0] as a string, args[1] unboxed to
                    // TrackKind and args[2] unboxed to bool. Those indexes must match the
                    // positions in TrackCtorParamInit, or an unboxing cast would throw.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new Track(((string)(args[0])), ((global::GenieTake.Core.TrackKind)(args[1])), ((bool)(args[2]))),
                    PropertyMetadataInitializer = (_) => TrackPropInit(options),
                    ConstructorParameterMetadataInitializer = TrackCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GenieTake.Core.Track).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(string), typeof(global::GenieTake.Core.TrackKind), typeof(bool)}, modifiers: null),
                    SerializeHandler = this.TrackSerializeHandler,
                };
                // Property and constructor metadata are again passed as initializers, so they are
                // built only when first needed.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::GenieTake.Core.Track>(options, objectInfo);
                // No type-level number handling is set for Track, so the options' setting applies.
                jsonTypeInfo.NumberHandling = default;
            }
            // Set outside the if block so a converter-backed Track info is also tied to this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
