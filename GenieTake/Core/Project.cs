namespace GenieTake.Core;

/// <summary>A project: its footage, tracks, segments and the links between them.</summary>
public sealed record Project(
    string Id,
    string Name,
    IReadOnlyList<Footage>? Footage = null,
    IReadOnlyList<Track>? Tracks = null,
    IReadOnlyList<Segment>? Segments = null,
    IReadOnlyList<Link>? Links = null)
{
    /// <summary>
    /// Surrounding whitespace is dropped and the trimmed name returned; an empty or all-whitespace
    /// name fails.
    /// </summary>
    public static Result<string> CheckName(string name)
    {
        string trimmed = name.Trim();
        return trimmed.Length > 0 ? Result<string>.Success(trimmed) : Result<string>.Fail("A Project needs a name.");
    }
}
