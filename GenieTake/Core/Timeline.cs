namespace GenieTake.Core;

/// <summary>
/// Keeps Segments and Tracks tidy, and tells where a Segment can go: on its first Video Track when
/// it has pictures, the first Audio Track that is free otherwise, and never over another Segment.
/// Pure rules: no window, no I/O, no engine.
/// </summary>
public static class Timeline
{
    /// <summary>
    /// Trimming never leaves a Segment shorter than this.
    /// </summary>
    public static readonly TimeSpan ShortestSegment = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// How much shorter a blurred copy may come out than the Segments that stand for its original.
    /// Anything more than this is refused.
    /// </summary>
    public static readonly TimeSpan BlurShortfall = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// How far before a covered stretch PausedSeeks starts reading.
    /// </summary>
    private static readonly TimeSpan OutsideBefore = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How far before the playhead reading starts when it cannot start outside the stretch.
    /// </summary>
    private static readonly TimeSpan PlayIntoFrom = TimeSpan.FromSeconds(0.25);

    public static readonly PixelSize DefaultFrame = new(1280, 720);
    public const string BlurNotPicture = "Only a picture Segment can have an area blurred.";
    public const string BlurOutside = "That area is not on the Segment's picture.";
    public const string BlurReshaped =
        "This picture has been stretched out of its own shape. Give it its shape back before blurring an area of it.";

    public const string Overlaps = "That would overlap another Segment.";
    public const double MaxVolume = 2; // 200%
    public const string OpacityRange = "Opacity goes from 0 to 100%.";
    public const string NoSize = "A picture needs a width and a height.";

    // -------------------------------------------------------------- blurred footage

    /// <summary>
    /// Where a blur's box sits on the picture, <i>in picture pixels</i>, or why it does not: the
    /// picture on an upper Track is drawn into its <see cref="Segment.Place"/> box, and what matters
    /// here is where its <i>drawn</i> box fell, because the blur is taken out of that drawing.
    /// A picture is drawn with <c>decrease</c>: stretched to fit but never past its own shape, so a
    /// box that no longer keeps it is refused instead of blurred out of shape.
    /// </summary>
    public static Result<PixelRect> BlurArea(Project project, string segmentId, PixelRect frameArea)
    {
        // PictureOf only returns video Footage with a positive width and height, so the ratios
        // below never divide by zero.
        if (PictureOf(project, segmentId) is not { Item1: var segment, Item2: var footage }) return Result<PixelRect>.Fail(BlurNotPicture);
        var frame = FrameSize(project);
        // On the cut, the picture's box is the whole frame.
        var place = IsUpper(project, segment) ? PlaceOf(project, segment) : new PixelRect(0, 0, frame.Width, frame.Height);

        // The smaller of the two ratios is the decrease fit. Example: 1920×1080 into a 480×300 box
        // scales by 0.25 and is drawn at 480×270.
        var scale = Math.Min((double)place.Width / footage.Width, (double)place.Height / footage.Height);
        var drawn = (Width: footage.Width * scale, Height: footage.Height * scale);
        // The 1 pixel of leeway allows for DefaultPlace rounding its fitted box to whole pixels.
        // On the cut, a picture of another shape is letterboxed inside the frame rather than
        // refused.
        if (IsUpper(project, segment) && (Math.Abs(drawn.Width - place.Width) > 1 || Math.Abs(drawn.Height - place.Height) > 1))
            return Result<PixelRect>.Fail(BlurReshaped);

        // where the drawn picture's box falls, and is then stretched out over: in picture pixels,
        // and fractions of one so nothing is cut short of the marquee's pixels
        var left = place.X + (place.Width - drawn.Width) / 2;
        // The drawn picture is centred in its box. Example: 1280×1024 on a 1280×720 frame scales
        // by 0.703 to 900×720, so left is 190.
        var top = place.Y + (place.Height - drawn.Height) / 2;
        // Floor and the 0 bound push the start outward, and cut a marquee that begins off the
        // picture back to its edge.
        var x = Math.Max(0, (int)Math.Floor((frameArea.X - left) / scale));
        var y = Math.Max(0, (int)Math.Floor((frameArea.Y - top) / scale));
        // Ceiling pushes the end outward. The 1e-9 keeps a value that is whole but for rounding
        // error from taking an extra pixel. Example: at scale 0.5, a marquee at x 101 with width
        // 10 gives pixels 202 to 222.
        var right = Math.Min(footage.Width, (int)Math.Ceiling((frameArea.X + (double)frameArea.Width - left) / scale - 1e-9));
        var bottom = Math.Min(footage.Height, (int)Math.Ceiling((frameArea.Y + (double)frameArea.Height - top) / scale - 1e-9));

        // Refused for an empty marquee, or for one that lies wholly off the picture once clamped.
        return frameArea.Width <= 0 || frameArea.Height <= 0 || right <= x || bottom <= y
            ? Result<PixelRect>.Fail(BlurOutside)
            : Result<PixelRect>.Success(new PixelRect(x, y, right - x, bottom - y));
    }

    /// <summary>
    /// The Segments that stand for a picture's Footage stand for its blurred copy instead, cut to the
    /// copy's length. Refused when the copy is already in the Project, is not the original's size, or
    /// is shorter than a Segment by more than <see cref="BlurShortfall"/>.
    /// <para>Every video Segment that stands for the original changes with it: a clip can be on the
    /// timeline as more than one Segment.</para>
    /// </summary>
    public static Result<Project> ReplaceFootage(Project project, string segmentId, Footage blurred)
    {
        if (PictureOf(project, segmentId) is not { Item2: var footage }) return Refuse(BlurNotPicture);
        if ((project.Footage ?? []).Any(f => f.Id == blurred.Id)) return Refuse("That Footage is already in this Project.");

        if (blurred.Kind != FootageKind.Video || blurred.Width != footage.Width || blurred.Height != footage.Height)
            return Refuse("The blurred copy is not the size of the original.");

        var video = TracksOf(project, TrackKind.Video).Select(t => t.Id).ToHashSet();
        // Only Segments on Video Tracks change. Those of the same Footage on Audio Tracks keep
        // reading the original.
        var subjects = (project.Segments ?? []).Where(s => s.FootageId == footage.Id && video.Contains(s.TrackId)).ToList();
        // the same clip may be on the timeline as more than one Segment: each of them is cut the
        // same way, so each is checked against the one blurred copy they share
        if (subjects.Any(s => s.InPoint + s.Length - blurred.Length > BlurShortfall || s.InPoint >= blurred.Length))
            return Refuse("The blurred copy is shorter than the Segment.");

        var ids = subjects.Select(s => s.Id).ToHashSet();
        // PictureOf found the original in Footage, so Footage is not null here. Each Segment's
        // length is cut so it never reads past the copy's end.
        return Done(project with
        {
            Footage = [.. project.Footage!, blurred],
            Segments = [.. (project.Segments ?? []).Select(s =>
                ids.Contains(s.Id)
                    ? s with { FootageId = blurred.Id, Length = Min(s.Length, blurred.Length - s.InPoint) }
                    : s)],
        });
    }

    /// <summary>The Segment and its Footage, if it shows something a blur can hide: a picture.</summary>
    private static (Segment, Footage)? PictureOf(Project project, string segmentId)
    {
        var segment = (project.Segments ?? []).FirstOrDefault(s => s.Id == segmentId);
        if (segment is null || !TracksOf(project, TrackKind.Video).Any(t => t.Id == segment.TrackId)) return null;
        var footage = (project.Footage ?? []).FirstOrDefault(f => f.Id == segment.FootageId);
        return footage is not null && footage.Kind == FootageKind.Video && footage is { Width: > 0, Height: > 0 }
            ? (segment, footage)
            : null;
    }

    /// <summary>
    /// Tracks keep the order of the Project's list, so the first Video Track in it is the cut.
    /// </summary>
    public static IEnumerable<Track> TracksOf(Project project, TrackKind kind) =>
        (project.Tracks ?? []).Where(t => t.Kind == kind);

    /// <summary>
    /// The Track pictures are on: the bottom one, which is the cut.
    /// Other Video Tracks sit over it.
    /// </summary>
    public static Track? LowestVideoTrack(Project project) => TracksOf(project, TrackKind.Video).FirstOrDefault();

    public static IReadOnlyList<Segment> SegmentsOn(Project project, string trackId) =>
        [.. (project.Segments ?? []).Where(s => s.TrackId == trackId).OrderBy(s => s.Start)];

    public static TimeSpan Length(Project project) =>
        (project.Segments ?? []).Select(s => s.End).DefaultIfEmpty(TimeSpan.Zero).Max();

    public static TimeSpan EndOf(Project project, string trackId) =>
        (project.Segments ?? [])
            .Where(s => s.TrackId == trackId)
            .Select(s => s.End)
            .DefaultIfEmpty(TimeSpan.Zero)
            .Max();

    /// <summary>
    /// Intervals are half-open, so a Segment that only touches the place leaves it free. Segments
    /// in ignoring do not count.
    /// </summary>
    public static bool IsFree(
        Project project,
        string trackId,
        TimeSpan start,
        TimeSpan length,
        IReadOnlyCollection<string>? ignoring = null
    ) =>
        !(project.Segments ?? []).Any(s =>
            s.TrackId == trackId
            && ignoring?.Contains(s.Id) != true
            && s.Start < start + length
            && start < s.End);

    /// <summary>The Link a Segment is in, if it does not stand alone.</summary>
    public static Link? LinkOf(Project project, string segmentId) =>
        (project.Links ?? []).FirstOrDefault(l => l.Segments.Contains(segmentId));

    /// <summary>The Segments Linked to this one, itself included: what a drag or a trim applies to at once.</summary>
    public static IReadOnlyList<string> WithLink(Project project, string segmentId) =>
        LinkOf(project, segmentId)?.Segments ?? [segmentId];

    /// <summary>How many Segments on the Timeline stand for this footage.</summary>
    public static int SegmentsUsing(Project project, string footageId) =>
        (project.Segments ?? []).Count(s => s.FootageId == footageId);

    /// <summary>The size of the picture: that of the footage on its lowest Video Track, or a default when there is none.</summary>
    public static PixelSize FrameSize(Project project)
    {
        var footage = project.Footage ?? [];
        var lowest = LowestVideoTrack(project);
        // The size comes from the earliest Segment on the cut whose Footage has a width.
        // Otherwise, or when Fit fails, it falls back to DefaultFrame.
        var first = lowest is null
            ? null
            : SegmentsOn(project, lowest.Id)
                .Select(s => footage.FirstOrDefault(f => f.Id == s.FootageId))
                .FirstOrDefault(f => f is { Width: > 0 });
        if (first is null) return DefaultFrame;
        var size = ScreenRecordingSize.Fit(first.Width, first.Height);
        return size.Ok ? size.Value : DefaultFrame;
    }

    /// <summary>Removes Segments and their Links. Every removing Action is this, whatever it chooses to remove.</summary>
    public static Project WithoutSegments(Project project, IReadOnlyCollection<string> segmentIds) =>
        project with
        {
            Segments = [.. (project.Segments ?? []).Where(s => !segmentIds.Contains(s.Id))],
            Links = [.. (project.Links ?? [])
                .Select(l => l with { Segments = [.. l.Segments.Where(id => !segmentIds.Contains(id))] })
                // a Link of one Segment links nothing
                .Where(l => l.Segments.Count > 1)],
        };

    private static Result<Project> Refuse(string reason) => Result<Project>.Fail(reason);
    private static Result<Project> Done(Project project) => Result<Project>.Success(project);

    /// <summary>Removes what is selected, and what is Linked to it along: you cannot delete half a pair.</summary>
    public static Result<Project> Delete(Project project, IReadOnlyCollection<string> segmentIds)
    {
        // Ids not in the Project are dropped before their Links are added, so a stale selection is
        // refused instead of deleting anything.
        var ids = segmentIds
            .Where(id => project.Segments?.Any(s => s.Id == id) == true)
            .SelectMany(id => WithLink(project, id))
            .ToHashSet();
        return ids.Count == 0 ? Refuse("Select the Segments to delete first.") : Done(WithoutSegments(project, ids));
    }

    /// <summary>
    /// Removes a Footage thing from the Project: the file itself is never touched. Every Segment of it
    /// is deleted too, because a Segment naming a thing that is gone would have nothing to be.
    /// </summary>
    public static Result<Project> RemoveFootage(Project project, string footageId)
    {
        if ((project.Footage ?? []).All(f => f.Id != footageId)) return Refuse("That Footage is not in this Project.");

        // Segments of the Footage go from every Track, and WithoutSegments clears their Links.
        var ids = (project.Segments ?? [])
            .Where(s => s.FootageId == footageId)
            .Select(s => s.Id)
            .ToHashSet();
        return Done(WithoutSegments(project, ids) with
        {
            Footage = [.. (project.Footage ?? []).Where(f => f.Id != footageId)],
        });
    }

    /// <summary>
    /// Closes the gaps between Segments that are the same recording and sit next to each other, as one
    /// step that can be undone as one: a Segment split in two is the one Segment again.
    /// </summary>
    /// <remarks>
    /// Pieces with different volume, place or opacity are not joined, and the join is refused. The
    /// survivor of each run keeps the first of their ids, and the Links of the others follow it.
    /// </remarks>
    public static Result<Project> Join(Project project, IReadOnlyCollection<string> segmentIds)
    {
        var ids = Known(project, segmentIds).SelectMany(id => WithLink(project, id)).ToHashSet();
        var survivorOf = new Dictionary<string, string>();
        var grown = new Dictionary<string, Segment>();
        var blockedByDifferingAttributes = false;

        foreach (var track in (project.Segments ?? []).GroupBy(s => s.TrackId))
        {
            Segment? previous = null;
            var selected = false;
            foreach (var segment in track.OrderBy(s => s.Start))
            {
                var join = previous is not null
                    && segment.FootageId == previous.FootageId
                    // a touching point, not an overlap or a hole
                    && segment.Start == previous.End
                    // the same clip, going on where the previous piece stopped
                    && segment.InPoint == previous.InPoint + previous.Length;
                // A piece joins when it, or the run before it, is selected. Once a run has grown,
                // every later piece that goes on from it is taken in too, so selecting B in A|B|C
                // leaves one Segment with A's id.
                var chosen = selected || ids.Contains(segment.Id);
                if (join && chosen && segment.Volume == previous!.Volume && segment.Place == previous.Place && segment.Opacity == previous.Opacity)
                {
                    // previous is now the grown survivor, so the next piece is tested against its
                    // new end and in point.
                    grown[previous.Id] = previous = previous with { Length = previous.Length + segment.Length };
                    survivorOf[segment.Id] = previous.Id;
                    selected = true;
                }
                else
                {
                    // A piece that would go on from a chosen run but differs in volume, place or
                    // opacity refuses the whole Join, even where other runs could join.
                    blockedByDifferingAttributes |= join && chosen;
                    previous = segment;
                    selected = ids.Contains(segment.Id);
                }
            }
        }

        if (blockedByDifferingAttributes)
            return Refuse("Those pieces have different volume, place or opacity, so they cannot be joined.");
        if (survivorOf.Count == 0)
            return Refuse("There is nothing to join: select a piece that sits right against the rest of the same footage.");

        // what Links survive: redone with the ids that are left, and merged where they now share one
        var links = new List<HashSet<string>>();
        foreach (var link in project.Links ?? [])
        {
            // Absorbed ids map to their survivor. Links that now share a survivor are merged, so
            // two pairs joined picture to picture and sound to sound end as one pair.
            var tied = link.Segments.Select(id => survivorOf.GetValueOrDefault(id, id)).ToHashSet();
            foreach (var previous in links.Where(l => l.Overlaps(tied)).ToList())
            {
                tied.UnionWith(previous);
                links.Remove(previous);
            }
            links.Add(tied);
        }

        var segments = (project.Segments ?? [])
            .Where(s => !survivorOf.ContainsKey(s.Id))
            .Select(s => grown.GetValueOrDefault(s.Id, s))
            .ToList();

        // Only Links of two or more surviving Segments are kept, with their ids in the order the
        // Segments are listed.
        return Done(project with
        {
            Segments = segments,
            Links = [.. links.Where(l => l.Count > 1).Select(l => new Link([.. segments.Where(s => l.Contains(s.Id)).Select(s => s.Id)]))],
        });
    }

    /// <summary>Ties Segments together: they copy, split, move and delete as one until unlinked.</summary>
    public static Result<Project> Link(Project project, IReadOnlyCollection<string> segmentIds)
    {
        var known = Known(project, segmentIds);
        var tied = known.SelectMany(id => WithLink(project, id)).ToHashSet();
        if (tied.Count < 2) return Refuse("Select two or more Segments to link.");

        // tied already holds the whole Link of the first known Segment, so an equal count means
        // all of them are in that one Link. known is not empty here, because tied has two or more.
        if (LinkOf(project, known[0]) is { Segments.Count: var count } && count == tied.Count)
            return Refuse("Those Segments are already Linked.");

        var links = project.Links ?? [];
        // Links touching none of these are kept, and the new Link lists its ids in Segment order.
        return Done(project with
        {
            // any Links these ones were part of are replaced by the one covering them all
            Links =
            [
                .. links.Where(l => l.Segments.All(id => !tied.Contains(id))),
                new Link([.. (project.Segments ?? []).Where(s => tied.Contains(s.Id)).Select(s => s.Id)]),
            ],
        });
    }

    /// <summary>Undoes the Links the selected Segments are in: each such Link goes whole.</summary>
    public static Result<Project> Unlink(Project project, IReadOnlyCollection<string> segmentIds)
    {
        var known = Known(project, segmentIds);
        var links = project.Links ?? [];
        if (links.All(l => l.Segments.All(id => !known.Contains(id))))
            return Refuse("None of the selected Segments is Linked.");

        return Done(project with { Links = [.. links.Where(l => l.Segments.All(id => !known.Contains(id)))] });
    }

    private static List<string> Known(Project project, IReadOnlyCollection<string> segmentIds) =>
        [.. (project.Segments ?? []).Where(s => segmentIds.Contains(s.Id)).Select(s => s.Id)];

    /// <summary>
    /// Where a Segment would land, the Segments in its Link along with it by the same amount:
    /// the elements keep the gap between them, so a pair is still in time after the drag.
    /// Dragging them against the start of the Timeline stops the pair there rather than tearing them apart.
    /// </summary>
    public static IReadOnlyList<Segment> Moved(Project project, string segmentId, string trackId, TimeSpan start)
    {
        var grabbed = (project.Segments ?? []).FirstOrDefault(s => s.Id == segmentId);
        if (grabbed is null) return [];

        var members = WithLink(project, segmentId);
        var moving = (project.Segments ?? []).Where(s => members.Contains(s.Id)).ToList();
        // The shift is held so no member lands before zero. Example: a pair at 1 s and 3 s, with
        // the later one dragged to 0.5 s, moves by -1 s to 0 s and 2 s.
        var shift = Max(start - grabbed.Start, -moving.Min(s => s.Start));
        // Only the grabbed Segment changes Track; its Linked partners keep theirs.
        return [.. moving.Select(s => s with
        {
            Start = s.Start + shift,
            TrackId = s.Id == segmentId ? trackId : s.TrackId,
        })];
    }

    public static Result<Project> Move(Project project, string segmentId, string trackId, TimeSpan start)
    {
        var grabbed = (project.Segments ?? []).FirstOrDefault(s => s.Id == segmentId);
        if (grabbed is null) return Refuse("That Segment is not in this Project.");
        var tracks = project.Tracks ?? [];
        var track = tracks.FirstOrDefault(t => t.Id == trackId);
        if (track is null) return Refuse("That Track is not in this Project.");
        // When the grabbed Segment's own Track cannot be found, no kind check is made.
        if (tracks.FirstOrDefault(t => t.Id == grabbed.TrackId)?.Kind is { } kind && kind != track.Kind)
            return Refuse(kind == TrackKind.Video ? "Pictures go on a video Track." : "Sound goes on an audio Track.");

        var moved = Moved(project, segmentId, trackId, start).ToDictionary(s => s.Id);
        var segments = (project.Segments ?? [])
            .Select(s => moved.GetValueOrDefault(s.Id, s))
            .ToList();

        // a moved Segment landing on another one: the move does not happen
        if (moved.Values.Any(m => segments.Any(s => s.Id != m.Id && s.TrackId == m.TrackId && s.Start < m.End && m.Start < s.End)))
            return Refuse(Overlaps);

        return Done(project with { Segments = segments });
    }

    /// <summary>
    /// Where to put one piece of Footage when it is not chosen between places: at the end of the
    /// lowest Video Track, which is what double-clicking a file means. Refuses a file that is missing.
    /// </summary>
    public static Result<Project> PlaceAtEnd(Project project, string footageId, bool footageMissing)
    {
        var placeable = Placeable(project, footageId, footageMissing);
        if (!placeable.Ok) return Refuse(placeable.Error);

        var track = LowestVideoTrack(project);
        // With no Video Track, trackId is null, so Place makes one and starts at zero. Sound-only
        // Footage still starts at the lowest Video Track's end, on an Audio Track.
        return Place(project, placeable.Value, track?.Id, track is null ? TimeSpan.Zero : EndOf(project, track.Id), pictureTrackGiven: false);
    }

    /// <summary>
    /// Where to put one piece of Footage when a place is given: on that Track (a new one when none is
    /// given) starting at the given time. Refuses a Track of the other kind, or a place that is taken.
    /// </summary>
    public static Result<Project> PlaceAt(Project project, string footageId, bool footageMissing, string? trackId, TimeSpan start)
    {
        var placeable = Placeable(project, footageId, footageMissing);
        if (!placeable.Ok) return Refuse(placeable.Error);

        var footage = placeable.Value;
        var wanted = footage.Kind == FootageKind.Video ? TrackKind.Video : TrackKind.Audio;
        if (trackId is not null)
        {
            if (project.Tracks?.FirstOrDefault(t => t.Id == trackId) is not { } track) return Refuse("That Track is not in this Project.");
            if (track.Kind != wanted)
                return Refuse(wanted == TrackKind.Video ? "Video goes on a video Track." : "Sound goes on an audio Track.");
        }

        // Negative drop times are held at zero.
        return Place(project, footage, trackId, Max(start, TimeSpan.Zero), pictureTrackGiven: true);
    }

    private static Result<Footage> Placeable(Project project, string footageId, bool footageMissing)
    {
        if (project.Footage?.FirstOrDefault(f => f.Id == footageId) is not { } footage) return Result<Footage>.Fail("That Footage is not in this Project.");
        var name = Path.GetFileName(footage.Path);
        if (footageMissing) return Result<Footage>.Fail($"{name} is missing. Locate it before placing it.");
        if (footage.Length <= TimeSpan.Zero) return Result<Footage>.Fail($"{name} has no length to place.");
        return Result<Footage>.Success(footage);
    }

    private static Result<Project> Place(Project project, Footage footage, string? trackId, TimeSpan start, bool pictureTrackGiven)
    {
        var tracks = (project.Tracks ?? []).ToList();
        var segments = (project.Segments ?? []).ToList();
        var links = (project.Links ?? []).ToList();

        // Only a place chosen by hand is checked; at the end of the lowest Video Track nothing is
        // in the way of the picture.
        if (trackId is not null && pictureTrackGiven && !IsFree(project, trackId, start, footage.Length))
            return Refuse(Overlaps);

        Segment? picture = null;
        if (footage.Kind == FootageKind.Video)
        {
            if (trackId is null)
            {
                // no Video Track given: the picture gets one of its own, after the last Video Track
                var first = new Track(ProjectFiles.NewId(), TrackKind.Video, Muted: false);
                // With no Video Track yet, FindLastIndex gives -1, so the new Track goes first and
                // becomes the cut.
                tracks.Insert(tracks.FindLastIndex(t => t.Kind == TrackKind.Video) + 1, first);
                trackId = first.Id;
            }

            // a picture that does not go on the cut (the lowest Video Track) is drawn over it, in the default box
            var upper = tracks.First(t => t.Kind == TrackKind.Video).Id != trackId;
            // First cannot fail here: the Track is either the given Video Track or the one just
            // inserted. A picture on the cut gets no Place.
            picture = new Segment(
                ProjectFiles.NewId(),
                footage.Id,
                trackId,
                start,
                InPoint: TimeSpan.Zero,
                footage.Length,
                Volume: 1,
                Place: upper ? DefaultPlace(FrameSize(project), footage) : null,
                Opacity: 1
            );
            segments.Add(picture);
        }

        if (footage.HasSound)
        {
            // the sound gets a Segment of its own, Linked to its picture: on the Track given for sound
            // alone, else on the first Audio Track that is free there, else on a new one
            var onThePicture = picture is null && pictureTrackGiven
                ? trackId
                : TracksOf(project, TrackKind.Audio).FirstOrDefault(t => IsFree(project, t.Id, start, footage.Length))?.Id;
            if (onThePicture is null)
            {
                var track = new Track(ProjectFiles.NewId(), TrackKind.Audio, Muted: false);
                tracks.Add(track);
                onThePicture = track.Id;
            }

            var sound = new Segment(ProjectFiles.NewId(), footage.Id, onThePicture, start, TimeSpan.Zero, footage.Length, Volume: 1, Place: null, Opacity: 1);
            segments.Add(sound);
            // Only a picture and its sound are Linked; sound on its own stands alone.
            if (picture is not null) links.Add(new Link([picture.Id, sound.Id]));
        }

        return Done(project with { Tracks = tracks, Segments = segments, Links = links });
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Where a Segment's start may actually be put: nudged so one of its edges sits on the playhead or
    /// on another Segment's edge, when one is within reach. The length is fixed, so the edges both
    /// move; whichever boundary sits nearest is the one it takes.
    /// </summary>
    public static TimeSpan Snap(Project project, TimeSpan start, TimeSpan length, TimeSpan playhead, IReadOnlyCollection<string> ignoring, TimeSpan within)
    {
        // A reach of zero or less turns snapping off.
        if (within <= TimeSpan.Zero) return start;

        // Candidates are both edges of every other Segment and the playhead, measured from both
        // edges of the moving one. The smallest distance within reach wins; if there is none, the
        // nudge is zero. Example: start 4.9 s, length 2 s, an edge at 5 s, reach 0.2 s: the start
        // becomes 5 s.
        var nudge = (project.Segments ?? [])
            .Where(s => !ignoring.Contains(s.Id))
            .SelectMany(s => new[] { s.Start, s.End })
            .Append(playhead)
            .SelectMany(p => new[] { p - start, p - (start + length) })
            .Where(d => d.Duration() <= within)
            .OrderBy(d => d.Duration())
            .FirstOrDefault();
        return start + nudge;
    }

    /// <summary>
    /// What a Segment is actually heard at: 0 when its own Track is muted, or when a Segment Linked to
    /// it is on a muted Video Track.
    /// </summary>
    public static double HeardVolume(Project project, Segment segment)
    {
        var mutedPictures = TracksOf(project, TrackKind.Video).Where(t => t.Muted).Select(t => t.Id).ToHashSet();
        var linked = WithLink(project, segment.Id);
        // A muted Video Track also silences the sound Linked to its picture.
        return (project.Tracks ?? []).Any(t => t.Id == segment.TrackId && t.Muted)
               || (project.Segments ?? []).Any(s => linked.Contains(s.Id) && mutedPictures.Contains(s.TrackId))
            ? 0
            : VolumeOf(segment);
    }

    public static bool HasSound(Project project) => TracksOf(project, TrackKind.Audio).Any(t => SegmentsOn(project, t.Id).Count > 0);

    /// <summary>
    /// NaN reads as full volume; anything else is held to 0–200%.
    /// </summary>
    public static double VolumeOf(Segment segment) => double.IsNaN(segment.Volume) ? 1 : Math.Clamp(segment.Volume, 0, MaxVolume);

    public static Result<Project> Mute(this Project project, string trackId, bool muted) =>
        (project.Tracks ?? []).All(t => t.Id != trackId)
            ? Refuse("That Track is not in this Project.")
            : Done(project with
            {
                Tracks = [.. (project.Tracks ?? []).Select(t => t.Id == trackId ? t with { Muted = muted } : t)],
            });

    /// <summary>
    /// Sets the volume of the selected Segments that are on an audio Track, up to 200%.
    /// Pictures carry no sound of their own, so nothing is set on them.
    /// </summary>
    public static Result<Project> SetVolume(Project project, IReadOnlyCollection<string> segmentIds, double volume)
    {
        // The negated range test also refuses NaN.
        if (!(volume >= 0 && volume <= MaxVolume)) return Refuse("Volume goes from 0 to 200%.");
        var audio = TracksOf(project, TrackKind.Audio).Select(t => t.Id).ToHashSet();
        if (!(project.Segments ?? []).Any(s => segmentIds.Contains(s.Id) && audio.Contains(s.TrackId)))
            return Refuse("Select a Segment with sound first.");

        return Done(project with
        {
            Segments = [.. (project.Segments ?? []).Select(s =>
                segmentIds.Contains(s.Id) && audio.Contains(s.TrackId) ? s with { Volume = volume } : s)],
        });
    }

    /// <summary>
    /// Cuts every Segment under the playhead in two. A Link that had a Segment cut becomes two: one of
    /// what lies up to the cut, and one of what lies from it on; a side left with one Segment links nothing.
    /// </summary>
    public static Result<Project> Split(Project project, TimeSpan at)
    {
        var segments = project.Segments ?? [];
        // Only Segments strictly across the playhead are cut, so no zero-length piece is made.
        // Example: start 2 s, in point 1 s, length 5 s, cut at 4 s. The first half is 2 s long;
        // the second starts at 4 s with in point 3 s and length 3 s.
        var seconds = segments.Where(s => s.Start < at && at < s.End).ToDictionary(
            s => s.Id,
            s => s with { Id = ProjectFiles.NewId(), Start = at, InPoint = s.InPoint + (at - s.Start), Length = s.End - at });
        if (seconds.Count == 0) return Refuse("There is nothing under the playhead to split.");

        var byId = segments.ToDictionary(s => s.Id);

        return Done(project with
        {
            Segments = [.. segments.Select(s => seconds.ContainsKey(s.Id) ? s with { Length = at - s.Start } : s), .. seconds.Values],
            Links = [.. (project.Links ?? []).SelectMany(link =>
            {
                // A Link with no member cut is kept as it was.
                if (link.Segments.All(id => !seconds.ContainsKey(id))) return new[] { link };

                // the first halves keep their ids, the second halves take the new ones
                List<string> through = [.. link.Segments.Where(id => seconds.ContainsKey(id) || byId.TryGetValue(id, out var s) && s.End <= at)];
                // Members wholly before the cut go with the first halves, and those wholly after
                // go with the second. Ids not found as Segments are dropped.
                List<string> after = [.. link.Segments.Select(id => seconds.TryGetValue(id, out var later) ? later.Id : byId.TryGetValue(id, out var s) && s.Start >= at ? id : null).OfType<string>()];
                return new[] { through, after }.Where(l => l.Count > 1).Select(l => new Link(l));
            })],
        });
    }

    public static Result<Project> AddTrack(Project project, TrackKind kind)
    {
        var tracks = (project.Tracks ?? []).ToList();
        // a Track goes after the last of its own kind; a first Video Track goes first, a first Audio Track last
        var last = tracks.FindLastIndex(t => t.Kind == kind);
        // A first Video Track goes at index 0 and so becomes the cut.
        tracks.Insert(last >= 0 ? last + 1 : kind == TrackKind.Video ? 0 : tracks.Count, new Track(ProjectFiles.NewId(), kind, Muted: false));
        return Done(project with { Tracks = tracks });
    }

    public static Result<Project> RemoveTrack(Project project, string trackId)
    {
        if ((project.Tracks ?? []).All(t => t.Id != trackId)) return Refuse("That Track is not in this Project.");

        var gone = (project.Segments ?? []).Where(s => s.TrackId == trackId).Select(s => s.Id).ToHashSet();
        return Done(WithoutSegments(project, gone) with { Tracks = [.. (project.Tracks ?? []).Where(t => t.Id != trackId)] });
    }

    // -------------------------------------------------------------- trimming

    /// <summary>
    /// What a trim would do, before doing it: where every Segment would end up, so a drag can show it
    /// while the edge is held.
    /// <para>
    /// The trimmed Segment and those Linked to it change by the same amount, stopping at a neighbour,
    /// at the start or the end of their footage, and never getting shorter than <see cref="ShortestSegment"/>.
    /// </para>
    /// <para>Trimming the left edge moves the in point along with the start.</para>
    /// </summary>
    public static IReadOnlyList<Segment> Trimmed(Project project, string segmentId, TrimEdge edge, TimeSpan to)
    {
        var segments = project.Segments ?? [];
        var grabbed = segments.FirstOrDefault(s => s.Id == segmentId);
        if (grabbed is null) return [];

        var members = WithLink(project, segmentId);
        var trimming = segments.Where(s => members.Contains(s.Id)).ToList();

        // All Linked members share one delta, and each narrows it in turn. The result fits every
        // one of them, so a pair stays in time.
        var delta = to - (edge == TrimEdge.Left ? grabbed.Start : grabbed.End);
        foreach (var member in trimming)
        {
            var others = segments.Where(s => s.TrackId == member.TrackId && s.Id != member.Id).ToList();
            // A Segment already shorter than ShortestSegment can still grow, but not shrink.
            var shortest = Timeline.Max(member.Length - ShortestSegment, TimeSpan.Zero);
            if (edge == TrimEdge.Left)
            {
                var floor = others.Where(s => s.End <= member.Start).Select(s => s.End).DefaultIfEmpty(TimeSpan.Zero).Max();
                // The left edge reaches back no further than the footage's start (the in point) or
                // the end of the nearest earlier Segment on the Track. It moves in no further than
                // leaves ShortestSegment.
                delta = Clamp(delta, -Min(member.InPoint, member.Start - floor), shortest);
            }
            else
            {
                var footage = project.Footage?.FirstOrDefault(f => f.Id == member.FootageId)?.Length;
                // When its Footage is not in the Project, a Segment cannot grow past its current
                // end.
                var available = footage ?? member.InPoint + member.Length;
                var ceiling = others.Where(s => s.Start >= member.End).Select(s => s.Start).DefaultIfEmpty(TimeSpan.MaxValue).Min();
                // Example: in point 1 s, length 3 s, footage 5 s, and the next Segment 0.5 s after
                // the end. The delta stays between -2.9 s and +0.5 s.
                delta = Clamp(delta, -shortest, Min(available - member.InPoint - member.Length, ceiling - member.End));
            }
        }

        return [.. segments.Where(s => members.Contains(s.Id)).Select(s =>
            edge == TrimEdge.Left
                ? s with { Start = s.Start + delta, InPoint = s.InPoint + delta, Length = s.Length - delta }
                : s with { Length = s.Length + delta })];
    }

    public static Result<Project> Trim(Project project, string segmentId, TrimEdge edge, TimeSpan to)
    {
        var trimmed = Trimmed(project, segmentId, edge, to).ToDictionary(s => s.Id);
        return trimmed.Count == 0
            ? Refuse("That Segment is not in this Project.")
            : Done(project with { Segments = [.. (project.Segments ?? []).Select(s => trimmed.GetValueOrDefault(s.Id, s))] });
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    /// <summary>
    /// When high is below low, low wins.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan low, TimeSpan high) => Min(Max(value, low), Max(high, low));

    // -------------------------------------------------------------- pictures over the cut

    /// <summary>
    /// The Video Tracks above the cut: what is on them is drawn over it.
    /// </summary>
    public static IEnumerable<Track> UpperTracks(Project project) => TracksOf(project, TrackKind.Video).Skip(1);

    /// <summary>Whether a Segment is a picture over the cut instead of the cut itself.</summary>
    public static bool IsUpper(Project project, Segment segment) => UpperTracks(project).Any(t => t.Id == segment.TrackId);

    /// <summary>
    /// Where a Segment is put: its own place, or the default box when it has none.
    /// </summary>
    public static PixelRect PlaceOf(Project project, Segment segment) =>
        segment.Place
            ?? DefaultPlace(FrameSize(project), (project.Footage ?? []).FirstOrDefault(f => f.Id == segment.FootageId));

    /// <summary>
    /// The box a picture gets when it is stood over the cut: a quarter of the frame each way, near its
    /// bottom-right corner, <i>and fitted into that box by its ratio</i>: a picture is never stretched
    /// into a box that is not its shape.
    /// </summary>
    public static PixelRect DefaultPlace(PixelSize frame, Footage? footage)
    {
        var width = frame.Width / 4;
        var height = frame.Height / 4;

        if (footage is { Width: > 0, Height: > 0 })
        {
            // the largest size of the picture's own shape that fits the box, rounded to whole pixels
            var fit = Math.Min((double)width / footage.Width, (double)height / footage.Height);
            (width, height) = ((int)Math.Round(footage.Width * fit), (int)Math.Round(footage.Height * fit));
        }

        // a little off the very corner, so the edit shows it is placed rather than cut off there
        var margin = frame.Height / 60;
        // Example: a 1280×720 frame with 1920×1080 footage gives a 320×180 box and a margin of 12,
        // placed at 948, 528. A 1024×768 picture gets 240×180 instead.
        return new PixelRect(frame.Width - width - margin, frame.Height - height - margin, width, height);
    }

    /// <summary>Moves a picture over the cut to an exact place, refusing how it would be wrong.</summary>
    public static Result<Project> SetPlace(Project project, string segmentId, PixelRect place)
    {
        if (place.Width <= 0 || place.Height <= 0) return Refuse(NoSize);

        // kept inside the frame, so nothing is ever drawn where the cut cannot reach
        var frame = FrameSize(project);
        // The size is capped at the frame first, so the clamp ranges below never go negative.
        // Example: x 1200 with width 320 on a 1280 frame becomes x 960.
        int width = Math.Min(place.Width, frame.Width), height = Math.Min(place.Height, frame.Height);
        var inside = new PixelRect(
            Math.Clamp(place.X, 0, frame.Width - width),
            Math.Clamp(place.Y, 0, frame.Height - height),
            width, height);

        return ChangeUpper(project, segmentId, s => s with { Place = inside });
    }

    /// <summary>
    /// The negated range test also refuses NaN.
    /// </summary>
    public static Result<Project> SetOpacity(Project project, string segmentId, double opacity) =>
        !(opacity >= 0 && opacity <= 1)
            ? Refuse(OpacityRange)
            : ChangeUpper(project, segmentId, s => s with { Opacity = opacity });

    private static Result<Project> ChangeUpper(Project project, string segmentId, Func<Segment, Segment> change)
    {
        var segment = (project.Segments ?? []).FirstOrDefault(s => s.Id == segmentId);
        if (segment is null || !IsUpper(project, segment))
            return Refuse("Only a picture on an upper video Track has a place and an opacity.");

        // a picture that had no place takes the default one it was already shown in
        var changed = change(segment with { Place = PlaceOf(project, segment) });
        return Done(project with
        {
            Segments = [.. (project.Segments ?? []).Select(s => s.Id == segmentId ? changed : s)],
        });
    }

    // -------------------------------------------------------------- playing while paused

    /// <summary>
    /// Where to start reading when playing from a paused playhead. Outside a stretch covered by pictures
    /// over the cut, that is the playhead itself. Inside one, with no cut under the playhead, it is a
    /// little before the playhead, read by the first process. Otherwise it is a point a little before
    /// the covered stretch (or its end, when the stretch starts the Timeline), and then the playhead.
    /// </summary>
    public static SeekPlan PausedSeeks(Project project, TimeSpan at)
    {
        var upper = UpperTracks(project).Select(t => t.Id).ToHashSet();
        var covered = new List<(TimeSpan From, TimeSpan To)>();
        foreach (var segment in (project.Segments ?? []).Where(s => upper.Contains(s.TrackId)).OrderBy(s => s.Start))
        {
            // Stretches that overlap or only touch become one.
            if (covered.Count > 0 && segment.Start <= covered[^1].To)
                covered[^1] = (covered[^1].From, Max(covered[^1].To, segment.End));
            else covered.Add((segment.Start, segment.End));
        }

        // the covered stretch the playhead is in, if any
        var index = covered.FindIndex(c => c.From <= at && at < c.To);
        if (index < 0) return new SeekPlan([at], false);

        // Example: stretches 5–8 s and 9–12 s, with the playhead at 10 s. Reading starts at max(8
        // s, 7 s) = 8 s, then at 10 s. The bound keeps that first point outside every covered
        // stretch.
        var (from, to) = covered[index];
        var video = LowestVideoTrack(project);
        var playable = video is not null && SegmentsOn(project, video.Id).Any(s => s.Start <= at && at < s.End);
        // When no Segment of the cut is under the playhead, reading starts at a single point 0.25
        // s back, never below zero.
        if (!playable) return new SeekPlan([Max(TimeSpan.Zero, at - PlayIntoFrom)], true);

        // a little before the covered stretch, no further back than the stretch before it;
        // or its end when it starts the Timeline
        return from > TimeSpan.Zero
            ? new SeekPlan(
                [Max(index > 0 ? covered[index - 1].To : TimeSpan.Zero, from - OutsideBefore), at],
                false)
            : to < Length(project) ? new SeekPlan([to, at], false)
            // covered to the end: from a little before the playhead
            : new SeekPlan([Max(TimeSpan.Zero, at - PlayIntoFrom)], true);
    }
}
