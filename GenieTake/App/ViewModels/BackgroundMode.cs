namespace GenieTake.Core;

/// <summary>
/// What is shown behind the presenter: nothing changed, a blur, or a picture. Saved by number and
/// used as the background radio's index, so the order stays Off, Blur, Picture.
/// </summary>
public enum BackgroundMode
{
    Off,
    Blur,
    Picture,
    /// <summary>The engine's names for the same choices.</summary>
    None = Off,
    Image = Picture,
}
