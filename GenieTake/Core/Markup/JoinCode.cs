namespace GenieTake.Core.Markup;

/// <summary>
/// Six characters, with the look-alikes left out so one that was read aloud still arrives.
/// </summary>
public static class JoinCode
{
    /// <summary>
    /// 31 characters; 0, 1, I, L and O are absent.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const int Length = 6;

    /// <summary>
    /// Case matters: a lowercase code is rejected.
    /// </summary>
    public static bool IsValid(string code) => code.Length == Length && code.All(Alphabet.Contains);
}
