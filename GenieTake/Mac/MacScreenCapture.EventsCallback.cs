namespace GenieTake.Mac;

internal sealed partial class MacScreenCapture
{
    internal static partial class Events
    {
        /// <summary>The one callback the native recording and microphone meter report through.</summary>
        public static unsafe delegate* unmanaged<nint, int, float, byte*, void> Callback => &OnEvent;
    }
}
