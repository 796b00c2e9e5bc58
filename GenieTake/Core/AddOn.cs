namespace GenieTake.Core;

/// <summary>One add-on the service offers: a folder of files, downloaded and checked as a whole.</summary>
/// <param name="Size">Bytes to download.</param>
public sealed record AddOn(string Id, string Name, string Version, long Size, IReadOnlyList<AddOnFile> Files);

/// <summary>One file of an add-on, at a path relative to its folder.</summary>
/// <param name="Sha256">The file's SHA-256 as hexadecimal.</param>
public sealed record AddOnFile(string Path, long Size, string Sha256);
