using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The JSON serialization context for the app's settings.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(AppPreferences))]
[JsonSerializable(typeof(PhotoToolSettings))]
[JsonSerializable(typeof(SavedTextSettings))]
[JsonSerializable(typeof(ScreenInkSettings))]
[JsonSerializable(typeof(ScreenRecordingSettings))]
[JsonSerializable(typeof(ScreenQuality))]
internal sealed partial class AppJson : JsonSerializerContext;
