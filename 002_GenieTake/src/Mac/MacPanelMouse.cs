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
    }
}
