using System.Security.Cryptography;
using System.Text;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The name each data folder's key is kept under, and the only naming rule for it:
/// the same every time the same folder is opened.
/// </summary>
public static class KeychainService
{
    /// <summary>The name the default folder's key is kept under, and the prefix for the others.</summary>
    public const string App = "com.solsavik.genietake";

    /// <summary>
    /// The name one folder's key is kept under. Outside test mode the default folder
    /// keeps the bare name. Everything else gets the name plus a hash of the folder's
    /// full path, because the folder's leaf is a name the user chooses: two different
    /// folders can both be called "GenieTake", and they must not share a key.
    /// </summary>
    public static string For(string dataFolder, string defaultFolder, bool testMode)
    {
        var normal = Normal(dataFolder);
        // In test mode even the default folder gets a hashed name, so a test never uses the
        // default key. The comparison is ordinal, so paths that differ only in case get different
        // names.
        if (!testMode && string.Equals(normal, Normal(defaultFolder), StringComparison.Ordinal))
        {
            return App;
        }
        // The first 8 bytes of SHA-256 give 16 lower-case hex digits after the dot. Hashing the
        // normalised path makes "dir" and "dir/" share a name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normal))[..8]).ToLowerInvariant();
        return App + "." + hash;
    }

    /// <summary>
    /// How one folder string is spelled while it is being compared: its full path,
    /// without a trailing separator.
    /// </summary>
    private static string Normal(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
}
