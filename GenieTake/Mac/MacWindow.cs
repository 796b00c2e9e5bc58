namespace GenieTake.Mac
{
    /// <summary>The window levels the floating panels are made at.</summary>
    internal static class MacWindow
    {
        /// <summary>
        /// The level of the windows the user holds and drags, such as the Bubble: above the ink and
        /// the borders, below the cards.
        /// </summary>
        public const int Modal = MacWindowPanel.BubbleLevel;
    }
}
