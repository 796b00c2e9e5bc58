namespace GenieTake.Core.Photo;

/// <summary>
/// One downloadable model - where it comes from, how to check it, and where it lives. A record, no code of its own.
/// </summary>
public sealed record ModelFile(string Name, Uri Url, string Sha256, long Size, string Path);
