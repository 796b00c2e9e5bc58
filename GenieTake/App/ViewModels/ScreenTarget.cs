using System.Text.Json.Serialization;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// What a recording or a Markup session shows, as it is remembered between runs: a display (with
/// its <see cref="Monitor"/>), a window (with its <see cref="Program"/>), or a <see cref="Part"/> of a display.
/// </summary>
/// <param name="X">The display's place on the desktop; 0 for a window.</param>
/// <param name="Part">The part of the display, in its own pixels; null for the whole of it.</param>
public sealed record ScreenTarget(string Name, string? Monitor = null, string? Program = null,
    int X = 0, int Y = 0, int Width = 0, int Height = 0, PixelRect? Part = null)
{
    /// <summary>The line in the picker that asks to drag around a part of a screen.</summary>
    public static ScreenTarget PartOfAScreen { get; } = new("Part of a screen");

    /// <summary>A display rather than a window: a window always names its program.</summary>
    [JsonIgnore]
    public bool IsDisplay => Program is null;

    /// <summary>This target, or null when a hand-edited file left it without a name, a size or a part with room in it.</summary>
    public ScreenTarget? Valid() =>
        string.IsNullOrWhiteSpace(Name) || Width < 0 || Height < 0
        || Part is { } part && (part.Width <= 0 || part.Height <= 0) ? null : this;
}

/// <summary>One thing that can be recorded or shared, as listed now: the system's handle for it and what it is.</summary>
public sealed record CaptureCandidate(nint Handle, ScreenTarget Target)
{
    /// <summary>What it is; a chosen part is given its display's real place after it was found.</summary>
    public ScreenTarget Target { get; set; } = Target;
}

/// <summary>Finds remembered targets among the ones listed now.</summary>
public static class ScreenTargets
{
    /// <summary>
    /// The listed candidate a remembered target stands for: the same one if it is still listed, else the
    /// display on the same monitor, or the window of the same program with the same name; null when gone.
    /// </summary>
    public static CaptureCandidate? Find(ScreenTarget remembered, IEnumerable<CaptureCandidate> candidates)
    {
        var listed = candidates.ToList();
        var whole = remembered with { Part = null };
        return listed.FirstOrDefault(c => c.Target == whole)
            ?? (remembered.IsDisplay
                ? listed.FirstOrDefault(c => c.Target.IsDisplay && (remembered.Monitor is not null
                    ? c.Target.Monitor == remembered.Monitor
                    : c.Target.Name == remembered.Name))
                : listed.FirstOrDefault(c => !c.Target.IsDisplay && c.Target.Program == remembered.Program
                    && c.Target.Name == remembered.Name));
    }

    /// <summary>
    /// The display under <paramref name="rect"/> (desktop pixels), with the part of it the rectangle covers as
    /// its <see cref="ScreenTarget.Part"/>, in the display's own pixels; null when it covers no display.
    /// </summary>
    public static CaptureCandidate? PartOn(IEnumerable<CaptureCandidate> candidates, PixelRect rect)
    {
        CaptureCandidate? best = null;
        PixelRect part = default;
        long bestArea = 0;
        foreach (var candidate in candidates.Where(c => c.Target.IsDisplay))
        {
            var t = candidate.Target;
            int left = Math.Max(rect.X, t.X), top = Math.Max(rect.Y, t.Y);
            int right = Math.Min(rect.X + rect.Width, t.X + t.Width), bottom = Math.Min(rect.Y + rect.Height, t.Y + t.Height);
            long area = (long)Math.Max(0, right - left) * Math.Max(0, bottom - top);
            if (area <= bestArea) continue;
            bestArea = area;
            best = candidate;
            part = new PixelRect(left - t.X, top - t.Y, right - left, bottom - top);
        }

        return best is null ? null : best with { Target = best.Target with { Part = part } };
    }
}
