using System;
using System.Linq;
using System.Reflection;

namespace GenieTake.App;

/// <summary>
/// Where GenieTake's server is, taken from the build.
///
/// A build without a server address defaults to the local dev server.
/// </summary>
internal static class AccountConfig
{
    /// <summary>
    /// An empty value falls back the same as a missing one.
    /// </summary>
    public static string ServerUrl => Metadata("ServerUrl") is { Length: > 0 } url ? url : "http://localhost:3000";

    public static string OAuthClientId => Metadata("OAuthClientId") is { Length: > 0 } id ? id : "desktop-app";

    public static byte[] EntitlementKey
    {
        get
        {
            try
            {
                // Malformed Base64 yields an empty array instead of throwing.
                return Convert.FromBase64String(Metadata("EntitlementKey") ?? "");
            }
            catch (FormatException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Null when the build has no such key. With duplicates, the first attribute found wins.
    /// </summary>
    private static string? Metadata(string key) =>
        typeof(AccountConfig).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

    public static string AccountPage => $"{ServerUrl.TrimEnd('/')}/account";
}
