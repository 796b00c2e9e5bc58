using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using GenieTake.Core.Photo;

namespace GenieTake.App.ViewModels;

/// <summary>A freehand brush stroke over an area: its size and the points it passes through.</summary>
public sealed record AreaStroke(double Size, List<(double, double)> Points);

/// <summary>
/// Platform seams the photo editor needs but Core cannot provide: turning a
/// file into pixels and back, and copying a picture to the clipboard.
/// </summary>
public interface IPhotoImaging
{
    Task<PhotoPixels> DecodeAsync(string path);
    /// <summary>
    /// Encodes the pixels back to bytes in the given format. The result comes back to the caller,
    /// so nothing is written here.
    /// </summary>
    Task<byte[]> EncodeAsync(PhotoPixels pixels, PhotoFormat format, int quality);
    /// <summary>Returns the clipboard version the copy produced, or <c>0</c> when
    /// the clipboard could not be written — i.e. "not confirmed", never a guess.</summary>
    Task<uint> CopyToClipboardAsync(PhotoPixels pixels);
    /// <summary>
    /// Unlike ReadClipboardTextAsync, this has no default body, so every implementation must supply
    /// it.
    /// </summary>
    Task<PhotoPixels> ReadClipboardAsync();
    /// <summary>Text on the clipboard, or <c>null</c> — never an error.</summary>
    Task<string?> ReadClipboardTextAsync() => Task.FromResult<string?>(null);
    /// <summary>
    /// Same numbering as the value CopyToClipboardAsync returns. A result of 0 from that call means
    /// the copy was not confirmed, so matching 0 against this proves nothing.
    /// </summary>
    uint ClipboardVersion { get; }
}

/// <summary>
/// One photo as the strip shows it. Immutable to the rest of the app: a
/// re-render supplies a fresh item rather than mutating a live one.
/// </summary>
public sealed record PhotoStripItem(
    string Key,
    /// <summary>Empty for a pasted photo that has never been saved.</summary>
    string Path,
    string Name,
    bool HasUnsavedEdits,
    bool IsOpen,
    PhotoPixels Pixels)
{
    /// <summary>The accessible name for the strip item — states, not just the
    /// image.</summary>
    public string AccessibleName => Name + (HasUnsavedEdits ? ", unsaved edits" : "") + (IsOpen ? ", open" : "");
}

/// The editor's tool settings that persist. These are the colours and styles
/// you would otherwise have to set again every time you open the editor.
public sealed record PhotoToolSettings(
    /// Keyed by tool name.
    Dictionary<string, PhotoDrawSettings>? Drawing = null,
    string? ArrowStyle = null, string? TextFont = null, double? TextSize = null,
    string? TextInk = null, string? TextFill = null,
    bool TextBackground = false, bool TextBold = false, bool TextItalic = false,
    bool TextUnderline = false, string? TextAlign = null, string? TextEffect = null,
    string? NumberFill = null, string? NumberOutline = null,
    string? CalloutFill = null, string? CalloutInk = null, string? CalloutShape = null,
    string? BlurStyle = null,
    List<string>? RecentColors = null);

/// <summary>
/// Every member is nullable with a null default, so a tool can remember only the settings it has
/// and leave the rest unset.
/// </summary>
public sealed record PhotoDrawSettings(string? Ink = null, double? Thickness = null, string? Fill = null);
