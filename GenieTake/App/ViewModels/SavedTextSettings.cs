using System.Collections.Generic;
using System.Linq;

namespace GenieTake.App.ViewModels;

/// <summary>The ten saved texts.</summary>
public sealed record SavedTextSettings(IReadOnlyList<string>? Texts = null)
{
    public const int Count = 10;
    public const int MaxLength = 10000;

    /// <summary>Never fewer or more than ten entries, never one over <see cref="MaxLength"/>.</summary>
    public SavedTextSettings Valid() => this with
    {
        Texts = Enumerable.Range(0, Count).Select(i => Texts != null && i < Texts.Count ? Texts[i] : null).Select(Cut).ToList()
    };

    /// <summary>
    /// Cuts to MaxLength and drops a high surrogate left at the cut so no pair is split: 10001
    /// chars with a high surrogate at index 9999 keep 9999. Null becomes "".
    /// </summary>
    public static string Cut(string? text) => text is { Length: > MaxLength } t ? t[..(char.IsHighSurrogate(t[MaxLength - 1]) ? MaxLength - 1 : MaxLength)] : text ?? "";
}
