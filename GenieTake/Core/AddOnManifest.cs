using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GenieTake.Core;

/// <summary>
/// The list of add-ons from the service — <c>GET /api/v1/addons/</c>.<br/>
/// Every add-on comes from here, not from the code: giving an eighth effect a name is
/// a row in the list and a file in the folder, both on the 📋 Add-ons sheet.
/// </summary>
public static partial class AddOnManifest
{
    /// <summary>
    /// A folder name that cannot leave the add-ons folder.<br/>
    /// It cannot start with a dot, so <c>.</c> and <c>..</c> are never names.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_-][A-Za-z0-9._-]*$")]
    private static partial System.Text.RegularExpressions.Regex FolderName();

    /// <summary>What a file's checksum looks like — sixty-four hexadecimal characters.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial System.Text.RegularExpressions.Regex Sha256Hex();

    /// <summary>The add-ons a manifest document lists, checked as they are read.</summary>
    /// <exception cref="FormatException"><paramref name="json"/> is not a manifest.</exception>
    /// <remarks>
    /// <paramref name="json"/> is a document the service sent — <c>text-diffusion.json</c>,
    /// or a copy already on disk that this reads again.
    /// </remarks>
    public static IReadOnlyList<AddOn> Parse(string json)
    {
        // A JSON `null` deserializes to no manifest at all, and a document without the list leaves
        // it null; both read below as a manifest with no add-ons.
        ManifestFile? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize(json, CoreJson.Default.ManifestFile);
        }
        catch (JsonException ex)
        {
            // Bad JSON is rethrown as FormatException, so callers catch one exception type for a
            // bad document, whether the JSON or a row is at fault.
            throw new FormatException($"The add-on manifest is not valid: {ex.Message}", ex);
        }

        // The collection expression runs Checked on every row before anything is returned, so the
        // first bad row throws and no partial list escapes.
        List<AddOn> addOns = [.. (manifest?.AddOns ?? []).Select(Checked)];

        // Two rows with one id name the same folder, so the file list the second
        // replaced was never downloaded and the folder says the add-on is installed
        // when it is not. Ids are compared ignoring case — `solid_color` and
        // `Solid_Color` are one folder on Windows.
        IGrouping<string, AddOn>? duplicate = addOns.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        // Only rows that passed Checked get here, so every Id compared is a plain, non-null folder
        // name.
        if (duplicate is not null)
        {
            throw new FormatException($"The add-on manifest lists '{duplicate.Key}' twice.");
        }

        return addOns;
    }

    /// <summary>
    /// The name a row is filed under, held to one shape.<br/>
    /// It names a folder under appdata and keys the marker's responses map, and nothing
    /// else looked at it. Every file path is checked so that it stays inside that folder.
    /// </summary>
    private static AddOn Checked(AddOn addOn)
    {
        // A null Id or Version is read as empty, and the pattern needs at least one character, so
        // a missing value fails here as well.
        bool badFolder = !FolderName().IsMatch(addOn.Id ?? "") || !FolderName().IsMatch(addOn.Version ?? "");
        // As the last segment of a path after the cache's root, `.` or `..` would be
        // every folder's parent, so neither is a version.
        if (!badFolder && addOn.Version is "." or "..")
        {
            badFolder = true;
        }
        if (badFolder)
        {
            throw new FormatException($"Add-on '{addOn.Id}' version '{addOn.Version}' is not a plain folder name.");
        }

        // Each file's checksum is checked as the service serves it, every use: a row
        // already on disk was checked once when it was saved, but trusting that means
        // the file an HTTP answer becomes is the only copy nothing rereads.
        List<AddOnFile> files =
        [
            .. (addOn.Files ?? []).Select(f =>
            {
                // A path must be relative and use forward slashes only, with no empty, `.` or `..`
                // segment: `models/a.onnx` passes, while `models//a.onnx` and `models/` fail on an
                // empty segment.
                if (f.Path is not { Length: > 0 } || f.Path.Contains('\\') || f.Path.Contains(':')
                    || f.Path.StartsWith('/') || f.Path.Split('/').Any(part => part is "" or "." or ".."))
                {
                    throw new FormatException($"Add-on '{addOn.Id}' has a file path that leaves its folder: '{f.Path}'.");
                }
                // A size of zero passes; only a negative one is refused.
                if (f.Size < 0 || !Sha256Hex().IsMatch(f.Sha256 ?? ""))
                {
                    throw new FormatException($"Add-on '{addOn.Id}' file '{f.Path}' needs a size and a SHA-256.");
                }
                // Stored in lower case, so a checksum has one spelling whatever case the service
                // sent.
                return f with { Sha256 = f.Sha256.ToLowerInvariant() };
            }),
        ];
        // A blank Name falls back to the Id, so every row returned has something to show.
        return addOn with
        {
            Name = string.IsNullOrWhiteSpace(addOn.Name) ? addOn.Id : addOn.Name,
            Files = files,
        };
    }

    /// <summary>The manifest document as the service sends it.</summary>
    internal sealed record ManifestFile(List<AddOn> AddOns);
}
