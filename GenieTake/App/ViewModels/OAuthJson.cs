using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>The OAuth replies and requests, read and written by the source-generated serializer.</summary>
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(OAuthError))]
[JsonSerializable(typeof(UserInfo))]
[JsonSerializable(typeof(DeviceSignOut))]
internal sealed partial class OAuthJson : JsonSerializerContext;
