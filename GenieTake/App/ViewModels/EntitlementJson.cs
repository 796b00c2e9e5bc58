namespace GenieTake.App.ViewModels
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::GenieTake.App.ViewModels.DeviceInfo))]
    [JsonSerializable(typeof(global::GenieTake.App.ViewModels.EntitlementReply))]
    [JsonSerializable(typeof(global::GenieTake.App.ViewModels.ErrorReply))]
    internal sealed partial class EntitlementJson : JsonSerializerContext
    {
    }
}
