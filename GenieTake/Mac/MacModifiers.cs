namespace GenieTake.Mac
{
    /// <summary>The modifier bits of <see cref="MacPanelEvent.Modifiers"/> (MacWindowGeometry.Modifiers).</summary>
    internal static class MacModifiers
    {
        public const int Option = 1;
    }
}
