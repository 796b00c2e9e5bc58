namespace GenieTake.App.ViewModels;

/// <summary>
/// ForClipboard turns every line end, lone LF or CR included, into CRLF. Restoring needs both
/// clipboard numbers equal, so any later clipboard write blocks it.
/// </summary>
public static class TextPasting
{
    /// <summary>Text on the clipboard is expected to contain CRLF line ends.</summary>
    public static string ForClipboard(string text) => text.ReplaceLineEndings("\r\n");

    /// <summary>
    /// The clipboard is restored only when the copy went on top of nothing else
    /// (<paramref name="hadOtherContent"/>) and nothing wrote it since
    /// (<paramref name="sequenceAfterPaste"/> is the clipboard number right after our copy,
    /// <paramref name="sequenceNow"/> is the number at restore time).
    /// </summary>
    public static bool ShouldRestoreClipboard(bool hadOtherContent, uint sequenceAfterPaste, uint sequenceNow) =>
        !hadOtherContent && sequenceAfterPaste == sequenceNow;
}
