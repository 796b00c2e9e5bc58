using System.Text.RegularExpressions;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The random id that stands in for this device in sign-ins, formatted like a GUID.
/// </summary>
/// <remarks>
/// It stays the same from one run to the next, so that the service sees the same device.
/// </remarks>
public static partial class DeviceId
{
    public const string FileName = "device-id.txt";

    [GeneratedRegex("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")]
    private static partial Regex LowercaseUuidV4();

    /// <summary>
    /// This device's id, made and saved the first time this is asked for.
    /// </summary>
    /// <remarks>
    /// A file that exists but doesn't hold an id is replaced rather than trusted.
    /// </remarks>
    public static string LoadOrCreate(string dataFolder)
    {
        var path = Path.Combine(dataFolder, FileName);
        try
        {
            var existing = File.ReadAllText(path).Trim();
            // Only a lowercase version-4 form passes, so uppercase or other text is replaced
            // below.
            if (LowercaseUuidV4().IsMatch(existing))
                return existing;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // Not there yet: make one.
        }

        // The "D" format gives the lowercase hyphenated form, which matches the pattern when read
        // back next run.
        var id = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(dataFolder);
        // This overwrites a file that held no valid id. Errors other than a missing file or folder
        // propagate from the read above.
        File.WriteAllText(path, id);
        return id;
    }
}
