using System.Text.Json.Serialization;

namespace GenieTake.App.ViewModels;

/// <summary>
/// Which device this is, as told to the service.
/// </summary>
public sealed record DeviceInfo(
    [property: JsonPropertyName("deviceId")] string Id,
    [property: JsonPropertyName("deviceName")] string Name,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("appVersion")] string AppVersion)
{
    /// <summary>
    /// How this app says the PC it belongs to is called.
    /// </summary>
    /// <remarks>
    /// The machine's name, cut to 64 characters, or "QuariRo PC" when it has none.
    /// </remarks>
    public static DeviceInfo ForThisPc(string id, string appVersion, string? machineName = null)
    {
        // Trimmed before the length check, so a name of only spaces counts as no name.
        var name = (machineName ?? Environment.MachineName).Trim();
        // A 70-character name keeps its first 64. Any platform other than macOS is reported as
        // "windows".
        return new(id,
            Name: name.Length == 0 ? "QuariRo PC" : name[..Math.Min(name.Length, 64)],
            Platform: OperatingSystem.IsMacOS() ? "macos" : "windows",
            AppVersion: appVersion);
    }
}
