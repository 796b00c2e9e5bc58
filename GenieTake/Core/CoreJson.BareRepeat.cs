using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.Core;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(GenieTakeSettings.SettingsFile))]
[JsonSerializable(typeof(ClipLibrary.IndexFile))]
[JsonSerializable(typeof(ProjectFiles.ProjectFile))]
[JsonSerializable(typeof(Pets.PetManifest))]
[JsonSerializable(typeof(Hotkey))]
[JsonSerializable(typeof(AddOnManifest.ManifestFile))]
internal sealed partial class CoreJson : JsonSerializerContext;
