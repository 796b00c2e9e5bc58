#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
    [JsonSerializable(typeof(AppPreferences))]
    internal sealed partial class AppJson : JsonSerializerContext
    {
    }
}
