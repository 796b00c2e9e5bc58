/*
 * Tells System.Text.Json how to read and write ScreenTarget, Hotkey and PixelRect objects and the
 * BackgroundMode and InkColor enums. Each public type-info property fetches its JsonTypeInfo once
 * from Options and caches it in a backing field. Each Create_ method first honours a converter
 * registered in the options and otherwise builds the metadata itself. Object metadata combines
 * three pieces: property descriptors used for reading and writing, constructor-parameter
 * descriptors that route incoming JSON values into constructor arguments, and a handler that
 * writes the object's members straight to a Utf8JsonWriter. Those pieces must stay consistent with
 * one another in names, order, types and ignore rules.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GenieTake.App.ViewModels
{
    internal sealed partial class AppJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the nine property descriptors for ScreenTarget, covering eight serialized members
        /// and the always-ignored IsDisplay. Every readable entry has a setter that throws, because
        /// these properties are init-only. Deserialization therefore fills them through the
        /// constructor arguments described by ScreenTargetCtorParamInit, not through the setters.
        /// That works only while each serialized property name matches a parameter name there.
        /// </summary>
        private static JsonPropertyInfo[] ScreenTargetPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of slots filled below. A slot left unassigned
            // would stay null inside the metadata handed to the serializer.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

            var info0 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // When the options enforce nullable annotations, these two flags let the serializer
            // reject a null Name on write or on read. The same null is still written as JSON null
            // by ScreenTargetSerializeHandler.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Monitor,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Monitor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Monitor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Monitor gets no nullability flags after creation. This matches its constructor
            // parameter, which is nullable with a null default.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Program,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Program",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Program", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // X, Y, Width and Height are plain Int32 values with NumberHandling left null, so the
            // options decide whether quoted numbers are accepted.
            var info3 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).X,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "X",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("X", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Y,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Y", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Width,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Width", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Height,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Height",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Height", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Part is the only member with WhenWritingNull. When Part has no value the property is
            // left out of the output entirely instead of being written as null.
            var info7 = new JsonPropertyInfoValues<global::GenieTake.Core.PixelRect?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = static obj => ((global::GenieTake.App.ViewModels.ScreenTarget)obj).Part,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Part",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("Part", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::GenieTake.Core.PixelRect?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The explicit generic argument ties this descriptor to Nullable<PixelRect>. PixelRect
            // must be a value type, since the constructor parameter below uses typeof(PixelRect?),
            // which the language rejects for nullable reference types.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::GenieTake.Core.PixelRect?>(options, info7);

            // IsDisplay has no getter and no setter and is ignored always, so it is never written
            // or read. The entry still records its attribute provider.
            var info8 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.App.ViewModels.ScreenTarget),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsDisplay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.App.ViewModels.ScreenTarget).GetProperty("IsDisplay", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }

        /// <summary>
        /// Writes a ScreenTarget directly, member by member. It has to keep the same members, order
        /// and skip rules as ScreenTargetPropInit, or the output would differ from what that
        /// metadata describes. The PropName_ fields supply the encoded member names.
        /// </summary>
        private void ScreenTargetSerializeHandler(Utf8JsonWriter writer, global::GenieTake.App.ViewModels.ScreenTarget? value)
        {
            // A null ScreenTarget becomes the JSON literal null, with no object braces.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // WriteString emits JSON null when the string is null. Name, Monitor and Program
            // therefore always appear in the output, unlike Part.
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_monitor, value.Monitor);
            writer.WriteString(PropName_program, value.Program);
            writer.WriteNumber(PropName_x, value.X);
            writer.WriteNumber(PropName_y, value.Y);
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_height, value.Height);
            // Part is read once into a local so that the getter runs only one time. For example, a
            // target whose Part is unset gets no part member. One with a rectangle gets a nested
            // object after the height member.
            global::GenieTake.Core.PixelRect? __value_Part = value.Part;
            if (__value_Part != null)
            {
                writer.WritePropertyName(PropName_part);
                // The rectangle is delegated to the NullablePixelRect type info. Its layout
                // therefore comes from the PixelRect metadata and is not written inline here.
                JsonSerializer.Serialize(writer, __value_Part, NullablePixelRect);

            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists ScreenTarget's constructor parameters in argument order, Position 0 to 7. The
        /// serializer uses this to match JSON members to arguments by name. IsDisplay has no entry,
        /// consistent with it never being read. Name is the only parameter without a recorded
        /// default. Missing Monitor, Program and Part fall back to null, and missing coordinates
        /// fall back to 0.
        /// </summary>
        private static JsonParameterInfoValues[] ScreenTargetCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Worked example: an object carrying only Name "a" and X 5 yields the arguments
                // "a", null, null, 5, 0, 0, 0 and null in positions 0 to 7.
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Monitor",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Program",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "X",
                ParameterType = typeof(global::System.Int32),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Y",
                ParameterType = typeof(global::System.Int32),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Width",
                ParameterType = typeof(global::System.Int32),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Height",
                ParameterType = typeof(global::System.Int32),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Part",
                ParameterType = typeof(global::GenieTake.Core.PixelRect?),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
        };

        /// <summary>
        /// The first read asks Options for the type info and stores it in _BackgroundMode, and
        /// later reads return the stored instance. Concurrent first reads may each do the lookup,
        /// and the last assignment wins. The cast throws if the options return info for another
        /// type.
        /// </summary>
        public JsonTypeInfo<global::GenieTake.Core.BackgroundMode> BackgroundMode
        {
            get => _BackgroundMode ??= (JsonTypeInfo<global::GenieTake.Core.BackgroundMode>)Options.GetTypeInfo(typeof(global::GenieTake.Core.BackgroundMode));
        }

        /// <summary>
        /// A converter for BackgroundMode registered in the options takes precedence. Only when
        /// there is none does it fall back to the built-in enum converter that the options provide.
        /// </summary>
        private JsonTypeInfo<global::GenieTake.Core.BackgroundMode> Create_BackgroundMode(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.BackgroundMode>(options, out JsonTypeInfo<global::GenieTake.Core.BackgroundMode>? info))
            {
                info = JsonMetadataServices.CreateValueInfo<global::GenieTake.Core.BackgroundMode>(options, JsonMetadataServices.GetEnumConverter<global::GenieTake.Core.BackgroundMode>(options));
            }

            // Set on both branches, so even info built around a runtime converter is marked as
            // coming from this context.
            info.OriginatingResolver = this;
            return info;
        }

        /// <summary>
        /// Cached the same way as BackgroundMode, in _Hotkey.
        /// </summary>
        public JsonTypeInfo<global::GenieTake.Core.Hotkey> Hotkey
        {
            get => _Hotkey ??= (JsonTypeInfo<global::GenieTake.Core.Hotkey>)Options.GetTypeInfo(typeof(global::GenieTake.Core.Hotkey));
        }

        /// <summary>
        /// ObjectCreator is null, so Hotkey is never created empty and then filled. Reading always
        /// goes through the two-Int32 constructor. The creator unboxes args[0] as Modifiers and
        /// args[1] as Key, matching the positions in HotkeyCtorParamInit. Swapping either side
        /// alone would swap the two values on read.
        /// </summary>
        private JsonTypeInfo<global::GenieTake.Core.Hotkey> Create_Hotkey(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.Hotkey>(options, out JsonTypeInfo<global::GenieTake.Core.Hotkey>? info))
            {
                var objectInfo = new JsonObjectInfoValues<global::GenieTake.Core.Hotkey>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GenieTake.Core.Hotkey((System.Int32)args[0], (System.Int32)args[1]),
                    PropertyMetadataInitializer = _ => HotkeyPropInit(options),
                    ConstructorParameterMetadataInitializer = HotkeyCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GenieTake.Core.Hotkey).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, new Type[] { typeof(System.Int32), typeof(System.Int32) }, modifiers: null),
                    SerializeHandler = HotkeySerializeHandler
                };

                info = JsonMetadataServices.CreateObjectInfo<global::GenieTake.Core.Hotkey>(options, objectInfo);
                // Leaving NumberHandling null defers to whatever number handling the options
                // carry.
                info.NumberHandling = null;
            }

            info.OriginatingResolver = this;
            return info;
        }

        /// <summary>
        /// Two Int32 descriptors, Modifiers then Key, in the same order as HotkeySerializeHandler
        /// writes them. As with ScreenTarget, the setters throw, so values reach a Hotkey only
        /// through its constructor.
        /// </summary>
        private static JsonPropertyInfo[] HotkeyPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.Core.Hotkey),
                Converter = null,
                Getter = static obj => ((global::GenieTake.Core.Hotkey)obj).Modifiers,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Modifiers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.Core.Hotkey).GetProperty("Modifiers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::GenieTake.Core.Hotkey),
                Converter = null,
                Getter = static obj => ((global::GenieTake.Core.Hotkey)obj).Key,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::GenieTake.Core.Hotkey).GetProperty("Key", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        /// <summary>
        /// Writes Modifiers then Key as JSON numbers inside one object. For example, Modifiers 2
        /// and Key 65 give an object with two number members, 2 and 65. Unlike
        /// ScreenTargetSerializeHandler, there is no null branch here.
        /// </summary>
        private void HotkeySerializeHandler(Utf8JsonWriter writer, global::GenieTake.Core.Hotkey value)
        {
            writer.WriteStartObject();
            writer.WriteNumber(PropName_modifiers, value.Modifiers);
            writer.WriteNumber(PropName_key, value.Key);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position 0 and 1 here must line up with the indexes the constructor creator in
        /// Create_Hotkey reads from args. Neither entry records a default value.
        /// </summary>
        private static JsonParameterInfoValues[] HotkeyCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Modifiers",
                ParameterType = typeof(global::System.Int32),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Key",
                ParameterType = typeof(global::System.Int32),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Cached in _InkColor on first access, like the other type-info properties.
        /// </summary>
        public JsonTypeInfo<global::GenieTake.Core.InkColor> InkColor
        {
            get => _InkColor ??= (JsonTypeInfo<global::GenieTake.Core.InkColor>)Options.GetTypeInfo(typeof(global::GenieTake.Core.InkColor));
        }

        /// <summary>
        /// Same rule as BackgroundMode: a converter registered in the options wins, and otherwise
        /// the built-in enum converter is used.
        /// </summary>
        private JsonTypeInfo<global::GenieTake.Core.InkColor> Create_InkColor(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.InkColor>(options, out JsonTypeInfo<global::GenieTake.Core.InkColor>? info))
            {
                info = JsonMetadataServices.CreateValueInfo<global::GenieTake.Core.InkColor>(options, JsonMetadataServices.GetEnumConverter<global::GenieTake.Core.InkColor>(options));
            }

            info.OriginatingResolver = this;
            return info;
        }

        /// <summary>
        /// Also serves the nested Part member of ScreenTarget indirectly, through the
        /// NullablePixelRect info used by ScreenTargetSerializeHandler.
        /// </summary>
        public JsonTypeInfo<global::GenieTake.Core.PixelRect> PixelRect
        {
            get => _PixelRect ??= (JsonTypeInfo<global::GenieTake.Core.PixelRect>)Options.GetTypeInfo(typeof(global::GenieTake.Core.PixelRect));
        }

        /// <summary>
        /// Builds PixelRect through its four-Int32 constructor, again with no parameterless
        /// creator. The creator unboxes args[0] to args[3] in the order given by the positions in
        /// PixelRectCtorParamInit. The constructor lookup in ConstructorAttributeProviderFactory
        /// uses the same four Int32 types.
        /// </summary>
        private JsonTypeInfo<global::GenieTake.Core.PixelRect> Create_PixelRect(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::GenieTake.Core.PixelRect>(options, out JsonTypeInfo<global::GenieTake.Core.PixelRect>? info))
            {
                var objectInfo = new JsonObjectInfoValues<global::GenieTake.Core.PixelRect>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::GenieTake.Core.PixelRect((System.Int32)args[0], (System.Int32)args[1], (System.Int32)args[2], (System.Int32)args[3]),
                    PropertyMetadataInitializer = _ => PixelRectPropInit(options),
                    ConstructorParameterMetadataInitializer = PixelRectCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::GenieTake.Core.PixelRect).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, new Type[] { typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Int32) }, modifiers: null),
                    SerializeHandler = PixelRectSerializeHandler
                };

                info = JsonMetadataServices.CreateObjectInfo<global::GenieTake.Core.PixelRect>(options, objectInfo);
                // As for Hotkey, a null NumberHandling leaves number parsing and writing to the
                // options.
                info.NumberHandling = null;
            }

            // Marks the info as coming from this context on both branches, including when a
            // runtime converter was found.
            info.OriginatingResolver = this;
            return info;
        }
    }
}
