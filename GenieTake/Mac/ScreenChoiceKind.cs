/*
 * Three kinds of screen choice, with Text as the zero default.
 */
namespace GenieTake.Mac
{
    internal enum ScreenChoiceKind
    {
        Text = 0,
        Snapshot = 1,
        Part = 2,
    }
}
