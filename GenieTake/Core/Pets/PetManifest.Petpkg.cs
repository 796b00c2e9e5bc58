using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.Core.Pets;

/// <summary>Parsed pet.json from a .petpkg. Every optional field in the export defaults the same
/// way the exporter's _make_config_payload does — keep this block in sync with it, this
/// is the minimal shipped set only.</summary>
public sealed record PetManifest
{
    /// <summary>
    /// Get-only, so JSON can fill these only through the constructor parameters.
    /// </summary>
    public string Id { get; }
    public int HotkeyStatusCode { get; }
    public int AlertStatusCode { get; }
    public PetClipFile Idle { get; }
    public IReadOnlyList<double> IdleIntervalMs { get; }
    public IReadOnlyList<PetClipFile> Walk { get; }

    /// <summary>Reaction keys declared in the export ("jump", "skitter"); empty for pre-reactions exports.</summary>
    public IReadOnlyDictionary<string, string> Reactions { get; init; } = new Dictionary<string, string>();

    /// <summary>The pet's own custom (hand-drawn) art — e.g. a salmon's leaping idle.</summary>
    public IReadOnlyList<PetLoopFile> Loops { get; init; }

    /// <summary>Walked-silhouette anchor (sprite tuner's Feet panel); absent on pre-4.7 packages.</summary>
    public PetFeet? Feet { get; init; }

    /// <summary>
    /// The source-generated serializer binds each parameter to the property with the same name,
    /// ignoring case, so renaming one side alone breaks reading pet.json. The init-only members are
    /// set after this runs.
    /// </summary>
    [JsonConstructor]
    internal PetManifest(string id, int hotkeyStatusCode, int alertStatusCode, PetClipFile idle, IReadOnlyList<double> idleIntervalMs,
        IReadOnlyList<PetClipFile> walk)
    {
        // Must never happen: pet.json is produced by our own exporter, so a failure here means a
        // corrupt package — ReadFromPackage is the one place that parses third-party bytes, and it
        // throws InvalidDataException for exactly that (callers catch it into an "unusable package").
        // A bare ArgumentException would escape UninstallPackage/InstallPackage as a crash instead.
        if (id is not { Length: > 0 }) throw new InvalidDataException("package manifest has no id");
        // Null and an empty list both throw, so every built manifest has at least one walk clip.
        if (walk is not { Count: > 0 }) throw new InvalidDataException("package manifest has no walk intervals");
        Id = id;
        HotkeyStatusCode = hotkeyStatusCode;
        AlertStatusCode = alertStatusCode;
        Idle = idle;
        IdleIntervalMs = idleIntervalMs;
        Walk = walk;
    }
}
