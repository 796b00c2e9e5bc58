namespace GenieTake.Mac
{
    /// <summary>
    /// The stock cursor kinds a panel can show: 1 the crosshair of a choice, 2 the open hand over
    /// something that moves, 3 the pointing hand over something to click; 4 is a bitmap cursor.
    /// </summary>
    internal static class MacCursor
    {
        public const int OpenHand = 2;
    }
}
