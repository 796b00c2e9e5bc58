using System.Security.Cryptography;

namespace GenieTake.Core;

/// <summary>
/// The shared-section name the editor publishes the live comp through, and the virtual camera
/// reads it from. Each run names it afresh, so a reader holding an earlier name reads it as stale,
/// not as live.
/// </summary>
public static class OutputFeedName
{
    public const string Prefix = @"Selsano.OutputFeed.";

    /// <summary>
    /// Two hex digits per random byte.
    /// </summary>
    const int HexLength = 16 * 2;

    /// <summary>Prefix plus 32 lower-case hex digits of 128 bits from the system RNG.</summary>
    public static string New() => Prefix + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// A null name fails the first test. Only lower-case hex passes, which matches what New emits,
    /// so an upper-cased copy of a real name is rejected.
    /// </summary>
    public static bool IsValid(string? name) =>
        name is {  } typedName &&
        typedName.Length == Prefix.Length + HexLength &&
        typedName.StartsWith(Prefix, StringComparison.Ordinal) &&
        typedName.AsSpan(Prefix.Length) is var hex &&
        hex.ToArray().All(static c => char.IsAsciiHexDigitLower(c));

    /// <summary>The <c>Session\id\</c> path of a valid feed name; <c>null</c> for no session,
    /// session 0, a session above 65535, or an invalid name.</summary>
    public static string? SectionPath(uint? sessionId, string name) =>
        sessionId is {  } typedSession and > 0 and <= ushort.MaxValue && IsValid(name)
            ? $@"Session\{sessionId}\{name}"
            : null;
}
