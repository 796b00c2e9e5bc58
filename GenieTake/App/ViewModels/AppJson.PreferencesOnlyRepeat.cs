namespace GenieTake.App.ViewModels;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    WriteIndented = true)]
[JsonSerializable(typeof(AppPreferences))]
internal sealed partial class AppJson : JsonSerializerContext
{
}
