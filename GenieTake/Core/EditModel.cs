/*
 * Turns a ComposedPlan into a serialisable EditPlan. Each Segment becomes an EditPiece, the base
 * track becomes one list, and the visual and audio tracks become lists of lists. The plan is then
 * written as JSON through a source-generated context that uses web defaults, which give camelCase
 * names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.Core;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(EditPlan))]
internal sealed partial class EditPlanJson : JsonSerializerContext;

public sealed record EditPiece(
    string? Path, double Start, double In, double Length,
    double X = 0, double Y = 0, double Width = 0, double Height = 0,
    double Opacity = 1, double Volume = 1);

public sealed record EditPlan(
    int Width, int Height, double Length,
    IReadOnlyList<EditPiece> Base,
    IReadOnlyList<IReadOnlyList<EditPiece>> Layers,
    IReadOnlyList<IReadOnlyList<EditPiece>> Sounds)
{
    /// <summary>
    /// Length is the latest end time among the base pieces, so pieces ending at 4 and 7.5 give 7.5.
    /// An empty base gives 0 instead of letting Max throw.
    /// </summary>
    public static EditPlan From(ComposedPlan plan) => new(
        plan.Width,
        plan.Height,
        plan.BaseTrack.Count == 0 ? 0 : plan.BaseTrack.Max(s => s.Position + s.Duration),
        plan.BaseTrack.Select(Piece).ToList(),
        plan.VisualTracks.Select(t => (IReadOnlyList<EditPiece>)t.Select(Piece).ToList()).ToList(),
        plan.AudioTracks.Select(t => (IReadOnlyList<EditPiece>)t.Select(Piece).ToList()).ToList());

    /// <summary>
    /// Path holds the video path, or the text content when the video path is null.
    /// </summary>
    private static EditPiece Piece(Segment s) => new(
        s.VideoPath ?? s.TextContent, s.Position, s.SourceStart, s.Duration,
        s.X, s.Y, s.Width, s.Height, s.Opacity, s.Volume);

    private static readonly JsonSerializerOptions s_writeOptions = EditPlanJson.Default.Options;

    public string Serialise() => JsonSerializer.Serialize(this, s_writeOptions);
}
