using System.Text.Json.Serialization;
using GenieTakeSettings;

namespace GenieTake.Core;

// Source-generated System.Text.Json context for production deserialization/serialization (Core assembly).
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(SettingsFile))]
[JsonSerializable(typeof(ClipLibrary.IndexFile))]
[JsonSerializable(typeof(ProjectFiles.ProjectFile))]
[JsonSerializable(typeof(Pets.PetManifest))]
[JsonSerializable(typeof(Hotkey))]
[JsonSerializable(typeof(AddOnManifest.ManifestFile))]
internal sealed partial class CoreJson : JsonSerializerContext;
