using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.Core;

// Every type that is ever serialized by this library lives here, so the slice that runs
// in a trimmed PublishAot exe stays reflection-free. Add new DTOs here, never split them
// back into a second context.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(GenieTakeSettings.SettingsFile))]
[JsonSerializable(typeof(ClipLibrary.IndexFile))]
[JsonSerializable(typeof(ProjectFiles.ProjectFile))]
[JsonSerializable(typeof(Pets.PetManifest))]
[JsonSerializable(typeof(Hotkey))]
[JsonSerializable(typeof(AddOnManifest.ManifestFile))]
internal sealed partial class CoreJson : JsonSerializerContext;
