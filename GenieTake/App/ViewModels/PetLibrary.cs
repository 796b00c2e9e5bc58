using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The starter pets: each is a folder named after the pet, holding its <see cref="ManifestName"/> and clips,
/// shipped with the app or brought in by the pets add-on, and copied into the data folder before it is shown.
/// </summary>
public static class PetLibrary
{
    /// <summary>The manifest every pet folder holds.</summary>
    public const string ManifestName = "pet.json";

    /// <summary>The pets in a starters folder, by folder name; none when there is no such folder.</summary>
    public static IReadOnlyList<string> Starters(string folder) =>
        Directory.Exists(folder)
            ? [.. Directory.GetDirectories(folder)
                .Where(d => File.Exists(Path.Combine(d, ManifestName)))
                .Select(d => Path.GetFileName(d))
                .Order(StringComparer.OrdinalIgnoreCase)]
            : [];

    /// <summary>The pets an add-on's files hold: every "name/pet.json" among them, in the order listed.</summary>
    public static IReadOnlyList<string> Starters(IEnumerable<AddOnFile> files) =>
        [.. files.Select(f => f.Path.Split('/'))
            .Where(parts => parts.Length == 2 && parts[1] == ManifestName)
            .Select(parts => parts[0])
            .Distinct(StringComparer.Ordinal)];

    /// <summary>A pet's or an action's name as it is shown: "happy_jump" reads "Happy jump".</summary>
    public static string Title(string name)
    {
        var words = name.Replace('_', ' ').Replace('-', ' ').Trim();
        return words.Length == 0 ? name : char.ToUpperInvariant(words[0]) + words[1..];
    }

    /// <summary>Copies the starter pet <paramref name="name"/> from <paramref name="startersFolder"/> into
    /// <paramref name="petsFolder"/>; the installed manifest's path.</summary>
    public static Result<string> Install(string startersFolder, string name, string petsFolder)
    {
        var from = Path.Combine(startersFolder, name);
        if (!File.Exists(Path.Combine(from, ManifestName)))
            return Result<string>.Fail($"There is no starter pet \"{name}\".");
        var to = Path.Combine(petsFolder, name);
        try
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Result<string>.Fail($"The pet \"{Title(name)}\" could not be installed: {e.Message}");
        }

        return Result<string>.Success(Path.Combine(to, ManifestName));
    }
}
