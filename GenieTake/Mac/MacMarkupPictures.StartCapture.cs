namespace GenieTake.Mac;

internal sealed partial class MacMarkupPictures
{
    private sealed partial class Feed
    {
        /// <summary>
        /// Starts the native picture stream of a display (kind 0) or window, leaving out the excluded
        /// windows; its pictures come to OnPicture with <paramref name="context"/>. The handle, or 0
        /// with the reason.
        /// </summary>
        private static unsafe (nint Handle, string Error) StartCapture(int kind, uint id, uint[] excluded, nint context)
        {
            byte* error = null;
            nint handle;
            // An empty list pins to a null pointer, which is passed with length 0.
            fixed (uint* ids = excluded)
                handle = Native.ScreenPicturesStart(kind, id, ids, excluded.Length, &OnPicture, context, &error);
            string? reason = Native.TakeString(error);
            return (handle, reason ?? (handle == 0 ? "the capture did not start" : ""));
        }
    }
}
