using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels
{
    /// <summary>
    /// Source-generated JSON serializer for OAuth types (AOT-safe).
    /// </summary>
    [JsonSerializable(typeof(TokenResponse))]
    [JsonSerializable(typeof(OAuthError))]
    [JsonSerializable(typeof(UserInfo))]
    [JsonSerializable(typeof(DeviceSignOut))]
    internal sealed partial class OAuthJson : JsonSerializerContext
    {
    }
}
