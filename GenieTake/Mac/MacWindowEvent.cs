/*
 * Codes window events starting at one, so zero matches none; each mouse button has down, drag and
 * up codes.
 */
namespace GenieTake.Mac
{
    internal enum MacWindowEvent
    {
        LeftDown = 1,
        LeftDrag = 2,
        LeftUp = 3,
        RightDown = 4,
        RightDrag = 5,
        RightUp = 6,
        Move = 7,
        Wheel = 8,
        Key = 9,
        Menu = 10,
        ScreensChanged = 11,
        LostKeyboard = 12,
    }
}
