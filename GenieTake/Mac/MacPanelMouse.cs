namespace GenieTake.Mac
{
    internal enum MacPanelMouse
    {
        /// <summary>
        /// Through is zero, so a default value selects it.
        /// </summary>
        Through = 0,
        Catch = 1,
        WhereDrawn = 2,
        /// <summary>The ink's name for catching every click.</summary>
        Capture = Catch,
    }
}
