/*
 * Reports the native Win32 error code when there is one, otherwise the exception's HResult.
 */
using System.ComponentModel;

namespace GenieTake.Engine;

internal static class Failure
{
    public static int HResultOf(Exception e) => e is Win32Exception w ? w.NativeErrorCode : e.HResult;
}
