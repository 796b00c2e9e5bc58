using System.Text.Json.Serialization;
using GenieTake.App.ViewModels;

namespace GenieTake.App;

[JsonSerializable(typeof(StoredCredential))]
internal sealed partial class CredentialJson : JsonSerializerContext
{
}
