using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.Core.Pets;

/// <summary>
/// Describes a pet: a little character drawn on the desktop. It has an idle clip, the actions
/// it can play, optional loops that hold a pose, and the action to play for each cue the app
/// can see. Everything lives in one editable JSON file beside the clips. A manifest is only
/// loaded whole: any part the app cannot use rejects the file, with the reason.
/// </summary>
public sealed record PetManifest(
    string Name,
    int Width,
    int Height,
    PetClipFile Idle,
    IReadOnlyList<double> IdleExitsMs,
    IReadOnlyList<PetClipFile> Actions)
{
    /// <summary>The points where the idle may hand over to something else, in milliseconds
    /// from its start. The first one is 0.</summary>
    public IReadOnlyList<double> IdleExitsMs { get; init; } = IdleExitsMs;

    /// <summary>What the pet can be shown doing.</summary>
    public IReadOnlyList<PetClipFile> Actions { get; init; } = Actions;

    /// <summary>
    /// The action each cue plays, keyed by the cue's camel-case name (for example
    /// <c>foregroundChanged</c>). <c>null</c> means no cue plays anything.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Reactions { get; init; }

    /// <summary>
    /// Stays null when the JSON leaves loops out or writes null, so the getter cannot tell the two
    /// apart; Load checks the raw text for that.
    /// </summary>
    private readonly IReadOnlyList<PetLoopFile>? _loops;

    /// <summary>
    /// The loops that hold a pose. The list is empty when the manifest leaves it out.
    /// </summary>
    public IReadOnlyList<PetLoopFile> Loops { get => _loops ?? System.Array.Empty<PetLoopFile>(); init => _loops = value; }

    /// <summary>
    /// Where the character stands on the canvas, in pixels from its top-left corner (in the
    /// same units as <c>Width</c>/<c>Height</c>). <c>null</c> when the manifest does not give it.
    /// </summary>
    public PetFeet? Feet { get; init; }

    /// <summary>The action a cue plays, or <c>null</c>.</summary>
    public string? ActionFor(FaceCue cue) => Reactions?.GetValueOrDefault(CueName(cue));

    /// <summary>
    /// Reaction keys must match this spelling exactly. An enum member ForegroundChanged becomes
    /// "foregroundChanged", and both the lookup and the check in Problem compare ordinally, case
    /// included.
    /// </summary>
    private static string CueName(FaceCue cue) => JsonNamingPolicy.CamelCase.ConvertName(cue.ToString());

    /// <summary>The directory the manifest was loaded from; every clip is a file in it.</summary>
    [JsonIgnore]
    public string Folder { get; init; } = "";

    /// <summary>Whether a path names a pet manifest (a <c>.json</c> file).</summary>
    public static bool IsPet(string path) => string.Equals(Path.GetExtension(path), ".json", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>The full path to one of the pet's clips.</summary>
    public string PathOf(PetClipFile clip) => Path.Combine(Folder, clip.File);

    /// <summary>The full path to one of the pet's loops.</summary>
    public string PathOf(PetLoopFile loop) => Path.Combine(Folder, loop.File);

    /// <summary>
    /// Reads a manifest. If the file cannot be read, or if it was read but something in it is
    /// wrong, the result is a failure that says which part was wrong.
    /// </summary>
    public static Result<PetManifest> Load(string path)
    {
        PetManifest? manifest;
        bool loopsNull;
        try
        {
            var text = File.ReadAllText(path);
            manifest = JsonSerializer.Deserialize(text, CoreJson.Default.PetManifest);
            // Parses the text a second time, and only after deserialization succeeded. A throw
            // here is caught below like any other read failure.
            loopsNull = HasNull(text, "loops");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or ArgumentException)
        {
            // Only the exception types listed above become a failure result; any other exception
            // leaves Load.
            return Result<PetManifest>.Fail($"Pet {path} could not be read: {exception.Message}");
        }

        // The deserializer gives null when the whole document is the JSON literal null.
        if (manifest is null) { return Result<PetManifest>.Fail($"Pet {path} is empty."); }
        var problem = manifest.Problem(loopsNull);
        return problem is null
            ? Result<PetManifest>.Success(manifest with { Folder = Path.GetDirectoryName(Path.GetFullPath(path))! })
            : Result<PetManifest>.Fail($"Pet {path}: {problem}.");
    }

    /// <summary>Whether the named top-level JSON member is present and <c>null</c>. This tells
    /// <c>loops: null</c> apart from a list that was left out, because both deserialize the same.</summary>
    private static bool HasNull(string json, string name)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.ValueKind == JsonValueKind.Object
               && document.RootElement.EnumerateObject()
                   .Any(p => p.Value.ValueKind == JsonValueKind.Null && string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>What is wrong with the manifest, or <c>null</c>. <paramref name="loopsNull"/>
    /// says whether <c>loops</c> was written as <c>null</c>. That reads the same as a list that
    /// was left out, but it is not allowed (see <see cref="Load"/>).</summary>
    private string? Problem(bool loopsNull)
    {
        // The record's types say these are not null, but JSON that omits them still leaves them
        // null. This check must therefore come before anything reads them.
        if (Idle is null || IdleExitsMs is null || Actions is null)
        {
            return "it needs an idle, its exit points and a list of actions";
        }

        if (loopsNull)
        {
            return "its loops must be a list (or left out)";
        }

        if (Width is < 1 or > 4096 || Height is < 1 or > 4096)
        {
            return $"size {Width}x{Height} must be 1 to {4096} pixels each way";
        }

        // A null entry inside the actions array deserializes as a null element.
        if (new[] { Idle }.Concat(Actions).Any(clip => clip is null))
        {
            return "a clip is missing";
        }

        if (Loops.Any(l => l is null)) { return "a loop is missing"; }

        // Each clip and loop needs a usable name, a plain file name beside the manifest (no
        // ".", "..", separator or invalid character), and a positive duration.
        foreach (var (name, file, duration) in new[] { Idle }.Concat(Actions).Select(c => (c.Name, c.File, c.DurationMs))
                     .Concat(Loops.Select(l => (l.Name, l.File, l.DurationMs))))
        {
            if (string.IsNullOrWhiteSpace(name)) { return "an action needs a name"; }
            // Characters nobody can see: a control character anywhere, or a space at either end.
            if (name.Any(char.IsControl))
            {
                // Control characters are shown as '?' so the message itself stays on one readable
                // line.
                return $"clip \"{string.Concat(name.Select(c => char.IsControl(c) ? '?' : c))}\" has a control character (a newline, tab...) in its name";
            }

            if (name != name.Trim()) { return $"clip \"{name}\" has a space at its start or end, so it could never be asked for"; }
            // GetFileName strips any directory part, so a name with a separator or a rooted path
            // no longer equals itself and is refused.
            if (string.IsNullOrEmpty(file) || Path.GetFileName(file) != file
                || file is "." or ".." || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return $"clip {name} must name a file beside the manifest (a plain file name), not \"{file}\"";
            }

            // Written negated so that NaN fails too.
            if (!(duration > 0)) { return $"clip {name} needs a duration above 0 ms"; }
        }

        // Names are compared ignoring case, so "Wave" and "wave" clash.
        var repeated = new[] { Idle }.Concat(Actions).Select(c => c.Name)
            .Concat(Loops.Select(l => l.Name)).GroupBy(n => n, System.StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (repeated is not null)
        {
            return $"{repeated.Key} is listed twice (the idle, loops and actions need different names)";
        }

        // IsRest is false for null, so a missing from or to also fails here.
        if (!IsRest(Idle.From) || !IsRest(Idle.To) || Idle.Interrupts)
        {
            return $"the idle {Idle.Name} is a loop at rest: it takes no from, to or interrupts";
        }

        var idleProblem = ExitsProblem($"the idle", IdleExitsMs, Idle.DurationMs);
        if (idleProblem is not null) { return idleProblem; }

        foreach (var loop in Loops)
        {
            var exitsProblem = ExitsProblem($"loop {loop.Name}", loop.ExitsMs, loop.DurationMs);
            if (exitsProblem is not null) { return exitsProblem; }
            if (string.IsNullOrWhiteSpace(loop.Pose))
            {
                return $"loop {loop.Name} needs a pose name (or none, for rest)";
            }
        }

        // Each action starts and ends either at rest or in a pose that some loop plays.
        foreach (var action in Actions)
        {
            foreach (var (pose, where) in new[] { (action.From, "start from"), (action.To, "end in") })
            {
                if (string.IsNullOrWhiteSpace(pose))
                {
                    return $"action {action.Name} needs a pose to {where} (or none, for rest)";
                }
                // Poses are matched against the loops' poses ignoring case.
                if (!IsRest(pose) && !Loops.Any(l => string.Equals(l.Pose, pose, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return $"action {action.Name} would {where} pose \"{pose}\", but no loop plays it";
                }
            }
        }

        // The negated comparisons reject NaN. A point exactly on the edge, such as X equal to
        // Width, is allowed.
        if (Feet is { } feet && (!(feet.X >= 0) || !(feet.X <= Width) || !(feet.Y >= 0) || !(feet.Y <= Height)))
        {
            return $"feet ({feet.X}, {feet.Y}) must be inside the {Width}x{Height} canvas";
        }

        foreach (var (cue, action) in Reactions ?? new Dictionary<string, string>())
        {
            if (!System.Enum.GetValues<FaceCue>().Any(c => CueName(c) == cue))
            {
                return $"reaction \"{cue}\" is not something the app can see; use {string.Join(" or ", System.Enum.GetValues<FaceCue>().Select(CueName))}";
            }

            // Action names here are compared exactly, case included.
            if (!Actions.Any(a => a.Name == action))
            {
                return $"reaction {cue} names \"{action}\", which is not one of the pet's actions";
            }
        }

        return null;
    }

    private static bool IsRest(string pose) => string.Equals(pose, "rest", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>What is wrong with a sequence's exit points, or <c>null</c>.</summary>
    private static string? ExitsProblem(string loop, IReadOnlyList<double> exitsMs, double durationMs)
    {
        // This also catches an exit list that was left out of a loop.
        if (exitsMs is null || exitsMs.Count == 0 || exitsMs[0] != 0)
        {
            return $"{loop}'s first exit point must be 0 ms: it resumes from there after every switch or action, so it must be ready to hand over there";
        }

        for (var i = 0; i < exitsMs.Count; i++)
        {
            // Exit points must rise strictly and stay below the duration. With a 1200 ms clip, 0,
            // 400, 800 passes, while 0, 400, 400 and 0, 1200 both fail. NaN fails every test.
            if (!(exitsMs[i] >= 0) || !(exitsMs[i] < durationMs) || (i > 0 && !(exitsMs[i] > exitsMs[i - 1])))
            {
                return $"{loop}'s exit points must rise from 0 and stay inside its {durationMs} ms";
            }
        }

        return null;
    }
}
