using System.Text.Json;
using System.Text.Json.Serialization;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>Floating-bubble shape.</summary>
public enum BubbleShape
{
    /// <summary>
    /// Enums are written as their numeric value, since no string converter is configured, so Circle
    /// is stored as 0 and Square as 1. Inserting or reordering members changes how saved files read
    /// back.
    /// </summary>
    Circle,
    Square,
}

/// <summary>Which part of the wide webcam frame the bubble shows when square.</summary>
public enum BubbleCrop
{
    /// <summary>
    /// These are stored by number like BubbleShape: Center is 0, HighlightSpeaker 1, Smart 2. New
    /// members belong at the end.
    /// </summary>
    Center,
    HighlightSpeaker,
    Smart,
}

/// <summary>Floating webcam bubble appearance + position.</summary>
public sealed record BubbleSettings(
    BubbleShape Shape = BubbleShape.Circle,
    int Size = 200,
    int? X = null,
    int? Y = null,
    BubbleCrop Crop = BubbleCrop.Center,
    bool Mirror = false,
    double Zoom = 1.0,
    double PanX = 0.5,
    double PanY = 0.5,
    bool SnapToCorner = true);

/// <summary>Per-tool draw settings: pen colors + shape fill. <c>null</c> on any field
/// means "use the calm default from the tool module".</summary>
public sealed record PhotoDrawSettings(string? Ink = null, double? Thickness = null, string? Fill = null);

/// <summary>Photo-window toolbar + per-tool draw settings.</summary>
public sealed class PhotoToolSettings(
    Dictionary<string, PhotoDrawSettings>? Draw = null,
    string? Active = null,
    string? Shape = null,
    double? Thickness = null,
    string? Ink = null,
    string? Fill = null,
    bool FillOn = false,
    bool Smooth = true,
    bool GuideGrid = false,
    bool Rulers = false,
    string? ArrowHead = null,
    string? ArrowStyle = null,
    string? FontFamily = null,
    // Last-used text look — restored on next launch so reopening the
    // app keeps the size/style the user picked last time.
    string? FontSize = null,
    string? FontWeight = null,
    string? FontStyle = null,
    // Eraser width preset (Small / Medium / Large).
    string? EraserSize = null,
    // Drag a shape in its own colour vs. draw with the main ink while
    // Shape is active. String instead of bool so it round-trips back to the
    // toolbar's ShapePaint cyclable.
    string? ShapePaint = null,
    // Extra lines the ✨ "How can I improve this?" button appends to the prompt.
    List<string>? ImproveExtra = null)
{
    /// <summary>Per-tool draw settings keyed by ToolSwitcher.ActiveTool (the tool's Name).</summary>
    [JsonPropertyName("draw")] public Dictionary<string, PhotoDrawSettings>? Draw { get; init; } = Draw;
    /// <summary>
    /// These literals are the on-disk key names. Renaming one drops the saved value on the next
    /// load, because a missing key falls back to the constructor parameter's default.
    /// </summary>
    [JsonPropertyName("active")] public string? Active { get; init; } = Active;
    [JsonPropertyName("shape")] public string? Shape { get; init; } = Shape;
    [JsonPropertyName("thickness")] public double? Thickness { get; init; } = Thickness;
    [JsonPropertyName("ink")] public string? Ink { get; init; } = Ink;
    [JsonPropertyName("fill")] public string? Fill { get; init; } = Fill;
    [JsonPropertyName("fillOn")] public bool FillOn { get; init; } = FillOn;
    /// <summary>
    /// This defaults to true, so a file without "smooth" loads with smoothing on.
    /// </summary>
    [JsonPropertyName("smooth")] public bool Smooth { get; init; } = Smooth;
    [JsonPropertyName("guideGrid")] public bool GuideGrid { get; init; } = GuideGrid;
    [JsonPropertyName("rulers")] public bool Rulers { get; init; } = Rulers;
    [JsonPropertyName("arrowHead")] public string? ArrowHead { get; init; } = ArrowHead;
    [JsonPropertyName("arrowStyle")] public string? ArrowStyle { get; init; } = ArrowStyle;
    /// <summary>
    /// The JSON lists this key before fontFamily because output follows property declaration order,
    /// not constructor parameter order.
    /// </summary>
    [JsonPropertyName("shapePaint")] public string? ShapePaint { get; init; } = ShapePaint;
    [JsonPropertyName("fontFamily")] public string? FontFamily { get; init; } = FontFamily;
    [JsonPropertyName("fontSize")] public string? FontSize { get; init; } = FontSize;
    [JsonPropertyName("fontWeight")] public string? FontWeight { get; init; } = FontWeight;
    [JsonPropertyName("fontStyle")] public string? FontStyle { get; init; } = FontStyle;
    [JsonPropertyName("eraserSize")] public string? EraserSize { get; init; } = EraserSize;
    [JsonPropertyName("improveExtra")] public List<string>? ImproveExtra { get; init; } = ImproveExtra;
}

/// <summary>Plain name → current hotkey.</summary>
public sealed record HotkeySettings(IReadOnlyDictionary<string, Hotkey>? Keys = null);

/// <summary>Local source-generated JSON metadata source for the app preference records.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(AppPreferences))]
internal sealed partial class AppJson : JsonSerializerContext;
