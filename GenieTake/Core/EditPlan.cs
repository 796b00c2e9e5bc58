using System.Text.Json;
using System.Text.Json.Serialization;

namespace GenieTake.Core;

/// <summary>
/// What <c>ffmpeg</c> is handed: the base picture with its gaps filled, the layers above it
/// and the sounds, with pieces that would overlap on one track kept apart in lanes. The
/// editor builds it from the document; <see cref="OfVideo"/> is the same thing for a single
/// source.
/// </summary>
public sealed record EditPlan(
    int Width,
    int Height,
    double Length,
    IReadOnlyList<EditPiece> Base,
    IReadOnlyList<IReadOnlyList<EditPiece>> Layers,
    IReadOnlyList<IReadOnlyList<EditPiece>> Sounds)
{
    /// <summary>
    /// The document as picture and sound: the lowest video track is the base, the upper
    /// tracks (<see cref="Timeline.UpperTracks"/>) are the layers and the audio tracks are
    /// the sounds.
    /// </summary>
    public static EditPlan From(Project timeline)
    {
        PixelSize size = Timeline.FrameSize(timeline);
        TimeSpan length = Timeline.Length(timeline);
        Dictionary<string, Footage> footage;
        {
            IReadOnlyList<Footage> sample = timeline.Footage ?? Array.Empty<Footage>();
            // ToDictionary throws on two footage entries with the same id; a null footage list
            // leaves every segment unresolved.
            footage = sample.ToDictionary(f => f.Id);
        }

        EditPiece Piece(Segment s)
        {
            if (!footage.TryGetValue(s.FootageId, out Footage? source))
            {
                throw new InvalidDataException($"Segment {s.Id} uses Footage {s.FootageId}, which is not in the Project.");
            }

            return new EditPiece(
                source.Path,
                s.Start.TotalSeconds,
                s.InPoint.TotalSeconds,
                s.Length.TotalSeconds,
                0, 0, 0, 0, 1, 1);
        }

        // Zero-length segments are skipped so they neither cut, fill nor open lanes.
        IEnumerable<Segment> On(Track track) =>
            Timeline.SegmentsOn(timeline, track.Id).Where(s => s.Length > TimeSpan.Zero);

        var pieces = new List<EditPiece>();
        TimeSpan end = TimeSpan.Zero;
        if (Timeline.LowestVideoTrack(timeline) is { } lowest)
        {
            foreach (Segment s in On(lowest))
            {
                // A later segment wins where two overlap: the earlier piece is cut at its start,
                // and whatever it had left after this one ends is not resumed.
                if (s.Start < end)
                {
                    // A segment that starts before the one before it ends cuts that one short.
                    EditPiece tail = pieces[^1] with { Length = s.Start.TotalSeconds - pieces[^1].Start };
                    pieces.RemoveAt(pieces.Count - 1);
                    // A segment starting exactly where the earlier one starts leaves a zero-length
                    // tail, which is dropped.
                    if (tail.Length > 0)
                    {
                        pieces.Add(tail);
                    }
                }
                else if (s.Start > end)
                {
                    pieces.Add(Black(end, s.Start));
                }

                pieces.Add(Piece(s));
                end = s.End;
            }
        }

        // The base is padded to the project length; segments running past it are kept whole.
        if (length > end)
        {
            pieces.Add(Black(end, length));
        }

        // Overlapping pieces of one track go to separate lanes; each track's lanes follow
        // those of the tracks before it.
        var layers = new List<IReadOnlyList<EditPiece>>();
        foreach (Track track in Timeline.UpperTracks(timeline))
        {
            var lanes = new List<List<EditPiece>>();
            foreach (Segment s in On(track))
            {
                PixelRect place = Timeline.PlaceOf(timeline, s);
                EditPiece piece = Piece(s) with
                {
                    X = place.X,
                    Y = place.Y,
                    Width = place.Width,
                    Height = place.Height,
                    Opacity = double.Clamp(s.Opacity, 0, 1),
                };
                // An overlay has no lanes barred; it only has to fit after a lane's last piece.
                Lay(lanes, piece, new HashSet<int>());
            }

            layers.AddRange(lanes);
        }

        var sounds = new List<IReadOnlyList<EditPiece>>();
        foreach (Track track in Timeline.TracksOf(timeline, TrackKind.Audio))
        {
            var lanes = new List<List<EditPiece>>();
            foreach (Segment s in On(track))
            {
                double volume = Timeline.HeardVolume(timeline, s);
                // A volume above one is split into equal passes of at most one, each in a
                // lane of its own.
                int repeat = Math.Max(1, (int)Math.Ceiling(volume));
                // Every pass of a segment starts at the same time, so each pass keeps out of the
                // lanes its earlier passes took.
                var taken = new HashSet<int>();
                for (int i = 0; i < repeat; i++)
                {
                    taken.Add(Lay(lanes, Piece(s) with { Volume = volume / repeat }, taken));
                }
            }

            sounds.AddRange(lanes);
        }

        return new EditPlan(size.Width, size.Height, length.TotalSeconds, pieces, layers, sounds);
    }

    /// <summary>One source, whole: its picture as the base and, when it has sound, its sound as one lane.</summary>
    public static EditPlan OfVideo(string path, int width, int height, TimeSpan length, bool hasSound)
    {
        var whole = new EditPiece(path, 0, 0, length.TotalSeconds, 0, 0, 0, 0, 1, 1);
        IReadOnlyList<EditPiece>[] sounds = hasSound ? [new EditPiece[] { whole }] : [];
        return new EditPlan(width, height, length.TotalSeconds, new EditPiece[] { whole }, [], sounds);
    }

    /// <summary>
    /// Placed in the first lane it fits, opening another when none does; returns the lane
    /// the piece was laid in. <paramref name="taken"/> names the lanes the piece must not
    /// be laid in.
    /// </summary>
    private static int Lay(List<List<EditPiece>> lanes, EditPiece piece, HashSet<int> taken)
    {
        for (int lane = 0; lane < lanes.Count; lane++)
        {
            EditPiece last = lanes[lane][^1];
            // Only each lane's last piece is compared, so this fits correctly only while pieces
            // are laid in order of start. The 1e-9 second slack lets a piece that starts where
            // another ends, up to rounding in TotalSeconds, share its lane.
            if (!taken.Contains(lane) && last.Start + last.Length <= piece.Start + 1e-9)
            {
                lanes[lane].Add(piece);
                return lane;
            }
        }

        lanes.Add([piece]);
        return lanes.Count - 1;
    }

    /// <summary>
    /// A piece with no source, filling the time between <paramref name="from"/> and
    /// <paramref name="to"/>.
    /// </summary>
    private static EditPiece Black(TimeSpan from, TimeSpan to) =>
        new(null, from.TotalSeconds, 0, (to - from).TotalSeconds, 0, 0, 0, 0, 1, 1);

    public string ToJson() =>
        JsonSerializer.Serialize(this, EditPlanJson.Default.EditPlan);
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(EditPlan))]
internal sealed partial class EditPlanJson : JsonSerializerContext;
