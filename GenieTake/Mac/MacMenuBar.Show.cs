using GenieTake.App.ViewModels;

namespace GenieTake.Mac;

internal sealed partial class MacMenuBar
{
    /// <summary>
    /// Shows the item, or brings a shown one up to date: its indicator and tooltip, the Switch item's
    /// text and whether it can be chosen, and the draw and update items (null leaves one out).
    /// </summary>
    private static unsafe void Show(IndicatorKind indicator, string tooltip, string switchText, bool canSwitch,
        string? draw, string? update)
    {
        try
        {
            Native.ShowMenuBar((int)indicator, tooltip, switchText, canSwitch ? 1 : 0, draw, update, &OnCommand);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // A native library that predates the menu bar.
        }
    }
}
