using System.IO;
using System.Text.Json.Serialization.Metadata;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The user's choices, kept in a file in the app-data folder: the camera, the stand-in, the background
/// and its blur, and the settings of the tools. The blur is a number rather than a flag so a slider can set it.
/// </summary>
public sealed record AppPreferences(string? LiveSource, bool StartupConfigured,
    string? PersonaPhoto = null, bool PersonaOn = false, bool ShowMeDuringStandIn = false,
    BackgroundMode Background = default, string? BackgroundImage = null, int BlurStrength = 100,
    BubbleSettings? Bubble = null, bool ScreenHotkeyWarned = false,
    ScreenRecordingSettings? ScreenRecording = null,
    AppearanceSettings? Appearance = null, HotkeySettings? Hotkeys = null,
    ScreenInkSettings? ScreenInk = null,
    SavedTextSettings? Texts = null,
    string? RailTab = null, bool StandInBorder = false, bool MirrorCamera = false,
    string? EditProject = null, ScreenTarget? MarkupTarget = null,
    string? SnapshotFolder = null, bool AddOnsChosen = false,
    PhotoToolSettings? Photo = null)
{
    /// <summary>The file in the app-data folder.</summary>
    public const string FileName = "app.json";

    /// <summary>Reads the saved choices; the saved paths are rebased onto the current app-data folder.</summary>
    public static Result<AppPreferences?> TryLoad(string folder)
    {
        // A read that fails comes back as a failure; a file that was never saved gives a null
        // value, which is passed on as a successful null so callers can tell the two apart.
        var loaded = JsonFile.Load(Path.Combine(folder, FileName), AppJson.Default.AppPreferences);
        if (!loaded.Ok) return Result<AppPreferences?>.Fail(loaded.Error);
        var v = loaded.Value;
        AppPreferences? prefs = null;
        if (v is not null)
        {
            // Everything else is copied as saved; only these three paths are rebased, so any new
            // path field has to be added here too.
            prefs = v with
            {
                PersonaPhoto = AppDataFolder.Rebase(v.PersonaPhoto),
                BackgroundImage = AppDataFolder.Rebase(v.BackgroundImage),
                SnapshotFolder = AppDataFolder.Rebase(v.SnapshotFolder)
            };
        }

        return Result<AppPreferences?>.Success(prefs);
    }

    /// <summary>Null when never saved.</summary>
    public static AppPreferences? Load(string folder)
    {
        var loaded = TryLoad(folder);
        // Any read failure becomes an exception, so a caller that must survive a damaged file
        // should use TryLoad.
        return loaded.Ok ? loaded.Value : throw new InvalidOperationException(TryLoad(folder).Error);
    }

    /// <summary>
    /// The record is written as it stands, so the paths saved are the rebased ones.
    /// </summary>
    public Result Save(string folder) =>
        JsonFile.Save(Path.Combine(folder, FileName), this, AppJson.Default.AppPreferences);
}

/// <summary>
/// Where an overlay sits on the 1920x1080 stream, and how drags and arrow keys move it.
/// </summary>
public static class OverlayGeometry
{
    /// <summary>Smaller would be a sliver nobody can aim at.</summary>
    public const int MinSize = 16;

    /// <summary>
    /// How much of the rectangle must stay on the picture, so that there is always enough of it left to grab.
    /// </summary>
    public const int MinVisible = 16;

    /// <summary>
    /// A drag, however long. <paramref name="dx"/> and <paramref name="dy"/> are screen pixels of the preview;
    /// they become pixels of the stream by the ratio between the two, which is not one to one because the preview has to fit.
    /// </summary>
    /// <remarks>
    /// A corner handle moves only its own edges, and each side stays between the minimum size and 4096 pixels. A move keeps the
    /// size and is only kept in sight.
    /// </remarks>
    public static PixelRect Drag(PixelRect start, DragHandle handle,
        double dx, double dy, double previewWidth, double previewHeight)
    {
        // Written as !(x > 0) so NaN is refused along with zero and negatives; an unmeasured
        // preview leaves the rectangle as it was instead of dividing by zero.
        if (!(previewWidth > 0) || !(previewHeight > 0)) return start;
        // For example, a 3-pixel drag on a 960-wide preview is 3 * 1920 / 960 = 6 stream pixels.
        // Rounding away from zero treats drags to the left and to the right alike.
        int px = (int)Math.Round(dx * GenieConstants.FrameWidth / previewWidth, MidpointRounding.AwayFromZero);
        int py = (int)Math.Round(dy * GenieConstants.FrameHeight / previewHeight, MidpointRounding.AwayFromZero);
        int left = start.X, top = start.Y;
        int right = start.X + start.Width, bottom = start.Y + start.Height;
        if (handle is DragHandle.Move)
        {
            var moved = start;
            moved.X = left + px;
            moved.Y = top + py;
            return KeepOnFrame(moved);
        }

        // Only the dragged edges move; the opposite edges stay fixed, and each side stays between
        // 16 and 4096. With the right edge at 500, dragging the left edge to 495 stops it at 484.
        if (handle is DragHandle.TopLeft or DragHandle.BottomLeft) left = Math.Clamp(left + px, right - 4096, right - MinSize);
        else right = Math.Clamp(right + px, left + MinSize, left + 4096);
        if (handle is DragHandle.TopLeft or DragHandle.TopRight) top = Math.Clamp(top + py, bottom - 4096, bottom - MinSize);
        else bottom = Math.Clamp(bottom + py, top + MinSize, top + 4096);
        // After a resize this may shift the whole rectangle back onto the frame, but it never
        // changes the size.
        return KeepOnFrame(new PixelRect(left, top, right - left, bottom - top));
    }

    /// <summary>Arrow keys: the same fence as a drag.</summary>
    public static PixelRect Nudge(PixelRect rect, int dx, int dy)
    {
        var moved = rect;
        moved.X = rect.X + dx;
        moved.Y = rect.Y + dy;
        return KeepOnFrame(moved);
    }

    /// <summary>At least <see cref="MinVisible"/> pixels each way, or the whole rectangle if smaller, stay on the stream.</summary>
    public static PixelRect KeepOnFrame(PixelRect rect)
    {
        // A rectangle narrower or shorter than MinVisible has to stay fully on the frame. For a
        // 100-wide one, X ranges from -84 to 1904.
        int minV = Math.Min(MinVisible, rect.Width);
        int minH = Math.Min(MinVisible, rect.Height);
        var kept = rect;
        kept.X = Math.Clamp(rect.X, minV - rect.Width, GenieConstants.FrameWidth - minV);
        kept.Y = Math.Clamp(rect.Y, minH - rect.Height, GenieConstants.FrameHeight - minH);
        return kept;
    }

    /// <summary>Where <paramref name="rect"/> lands inside a picture of the given size; for drawing it.</summary>
    public static (double X, double Y, double Width, double Height) ToPreview(PixelRect rect, double previewWidth, double previewHeight)
    {
        double scaleX = previewWidth / GenieConstants.FrameWidth;
        double scaleY = previewHeight / GenieConstants.FrameHeight;
        return (rect.X * scaleX, rect.Y * scaleY, rect.Width * scaleX, rect.Height * scaleY);
    }
}
