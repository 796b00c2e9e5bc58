using System.Text.Json.Serialization;
using static GenieTake.Core.AddOnManifest;
using static GenieTake.Core.ClipLibrary;
using static GenieTake.Core.GenieTakeSettings;
using static GenieTake.Core.ProjectFiles;
using GenieTake.Core.Pets;

namespace GenieTake.Core;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(SettingsFile))]
[JsonSerializable(typeof(IndexFile))]
[JsonSerializable(typeof(ProjectFile))]
[JsonSerializable(typeof(PetManifest))]
[JsonSerializable(typeof(Hotkey))]
[JsonSerializable(typeof(ManifestFile))]
internal sealed partial class CoreJson : JsonSerializerContext;
