/*
 * Holds the screen ink options with their defaults; Valid returns a copy in which out-of-range
 * numbers and undefined colors fall back to those defaults, while Fade is kept as it is.
 */
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public sealed record ScreenInkSettings(
    InkColor PenColor = InkColor.Red,
    int PenWidth = 4,
    int FadeSeconds = 4,
    int WhiteboardPercent = 70,
    InkColor WaveColor = InkColor.Blue,
    bool Fade = false,
    int TextSize = 32) {
    public const int MinPenWidth = 2, MaxPenWidth = 20;
    public const int MinFadeSeconds = 1, MaxFadeSeconds = 30;
    public const int MinTextSize = 12, MaxTextSize = 120, TextSizeStep = 4;

    /// <summary>
    /// Bad values are replaced, not clamped: a PenWidth of 25 becomes 4, not 20. WhiteboardPercent
    /// is checked against the literal range 40 to 95.
    /// </summary>
    public ScreenInkSettings Valid() => this with {
        PenColor = Enum.IsDefined(PenColor) ? PenColor : InkColor.Red,
        PenWidth = PenWidth is >= MinPenWidth and <= MaxPenWidth ? PenWidth : 4,
        FadeSeconds = FadeSeconds is >= MinFadeSeconds and <= MaxFadeSeconds ? FadeSeconds : 4,
        WhiteboardPercent = WhiteboardPercent is >= 40 and <= 95 ? WhiteboardPercent : 70,
        WaveColor = Enum.IsDefined(WaveColor) ? WaveColor : InkColor.Blue,
        TextSize = TextSize is >= MinTextSize and <= MaxTextSize ? TextSize : 32,
    };
}
