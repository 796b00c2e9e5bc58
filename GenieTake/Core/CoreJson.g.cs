namespace GenieTake.Core;

internal sealed partial class CoreJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
#pragma warning disable CA1508 // Avoid dead conditional code
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "The statically generated type info is fully supported in native AOT.")]
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "The statically generated type info is fully supported in trimmed applications.")]
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PixelRect?> NullablePixelRect
    {
        get => _NullablePixelRect ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PixelRect?>)Options.GetTypeInfo(typeof(PixelRect?));
    }
#pragma warning restore CA1508 // Avoid dead conditional code

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PixelRect?> Create_NullablePixelRect(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<PixelRect?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<PixelRect?> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<PixelRect>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<PixelRect?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PixelRectPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[]
        {
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PixelRect),
                Converter = null,
                Getter = static obj => ((PixelRect)obj).X,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PixelRect).GetProperty("X", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PixelRect),
                Converter = null,
                Getter = static obj => ((PixelRect)obj).Y,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PixelRect).GetProperty("Y", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PixelRect),
                Converter = null,
                Getter = static obj => ((PixelRect)obj).Width,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PixelRect).GetProperty("Width", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PixelRect),
                Converter = null,
                Getter = static obj => ((PixelRect)obj).Height,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Height",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PixelRect).GetProperty("Height", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            }),
        };

        return properties;
    }

    private void PixelRectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, PixelRect value)
    {
        writer.WriteStartObject();
        writer.WriteNumber(PropName_x, ((PixelRect)value).X);
        writer.WriteNumber(PropName_y, ((PixelRect)value).Y);
        writer.WriteNumber(PropName_width, ((PixelRect)value).Width);
        writer.WriteNumber(PropName_height, ((PixelRect)value).Height);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PixelRectCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "X",
            ParameterType = typeof(int),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Y",
            ParameterType = typeof(int),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Width",
            ParameterType = typeof(int),
            Position = 2,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "Height",
            ParameterType = typeof(int),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    };

#pragma warning disable CA1508 // Avoid dead conditional code
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "The statically generated type info is fully supported in native AOT.")]
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "The statically generated type info is fully supported in trimmed applications.")]
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<Project> Project
    {
        get => _Project ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<Project>)Options.GetTypeInfo(typeof(Project));
    }
#pragma warning restore CA1508 // Avoid dead conditional code

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<Project> Create_Project(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Project>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<Project> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Project>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new Project((string)args[0], (string)args[1], (global::System.Collections.Generic.IReadOnlyList<Footage>?)args[2], (global::System.Collections.Generic.IReadOnlyList<Track>?)args[3], (global::System.Collections.Generic.IReadOnlyList<Segment>?)args[4], (global::System.Collections.Generic.IReadOnlyList<Link>?)args[5]),
                PropertyMetadataInitializer = _ => ProjectPropInit(options),
                ConstructorParameterMetadataInitializer = ProjectCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(Project).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<Footage>), typeof(global::System.Collections.Generic.IReadOnlyList<Track>), typeof(global::System.Collections.Generic.IReadOnlyList<Segment>), typeof(global::System.Collections.Generic.IReadOnlyList<Link>) }, null),
                NumberHandling = default,
                SerializeHandler = ProjectSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Project>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProjectPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[]
        {
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Project),
                Converter = null,
                Getter = static obj => ((Project)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Project).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Project),
                Converter = null,
                Getter = static obj => ((Project)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Project).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<Footage>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<Footage>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Project),
                Converter = null,
                Getter = static obj => ((Project)obj).Footage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Footage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Project).GetProperty("Footage", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<Footage>), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<Track>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<Track>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Project),
                Converter = null,
                Getter = static obj => ((Project)obj).Tracks,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Tracks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Project).GetProperty("Tracks", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<Track>), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<Segment>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<Segment>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Project),
                Converter = null,
                Getter = static obj => ((Project)obj).Segments,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Segments",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Project).GetProperty("Segments", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<Segment>), global::System.Array.Empty<global::System.Type>(), null),
            }),
            global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<Link>>(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<Link>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Project),
                Converter = null,
                Getter = static obj => ((Project)obj).Links,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Links",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(Project).GetProperty("Links", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<Link>), global::System.Array.Empty<global::System.Type>(), null),
            }),
        };

        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        return properties;
    }

    private void ProjectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, Project? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_id, ((Project)value).Id);
        writer.WriteString(PropName_name, ((Project)value).Name);
        writer.WritePropertyName(PropName_footage);
        IReadOnlyListFootageSerializeHandler(writer, ((Project)value).Footage);
        writer.WritePropertyName(PropName_tracks);
        IReadOnlyListTrackSerializeHandler(writer, ((Project)value).Tracks);
        writer.WritePropertyName(PropName_segments);
        IReadOnlyListSegmentSerializeHandler(writer, ((Project)value).Segments);
        writer.WritePropertyName(PropName_links);
        IReadOnlyListLinkSerializeHandler(writer, ((Project)value).Links);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProjectCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Id",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Footage",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<Footage>),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Tracks",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<Track>),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Segments",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<Segment>),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Links",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<Link>),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

#pragma warning disable CA1508 // Avoid dead conditional code
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "The statically generated type info is fully supported in native AOT.")]
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode", Justification = "The statically generated type info is fully supported in trimmed applications.")]
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectFiles.ProjectFile> ProjectFile
    {
        get => _ProjectFile ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectFiles.ProjectFile>)Options.GetTypeInfo(typeof(ProjectFiles.ProjectFile));
    }
#pragma warning restore CA1508 // Avoid dead conditional code

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectFiles.ProjectFile> Create_ProjectFile(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<ProjectFiles.ProjectFile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ProjectFiles.ProjectFile> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ProjectFiles.ProjectFile>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ProjectFiles.ProjectFile((int)args[0], (Project)args[1]),
                PropertyMetadataInitializer = _ => ProjectFilePropInit(options),
                ConstructorParameterMetadataInitializer = ProjectFileCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ProjectFiles.ProjectFile).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(int), typeof(Project) }, null),
                NumberHandling = default,
                SerializeHandler = ProjectFileSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ProjectFiles.ProjectFile>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
