using System.Collections.Generic;
using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>
/// The fonts the app asks for by Windows name, resolved to ones that exist here.
/// </summary>
internal static class MacFonts
{
  // The Windows families and the Mac families that look most alike.
  internal static readonly Dictionary<string, string> Nearest = new(System.StringComparer.OrdinalIgnoreCase) {
    ["Segoe UI"] = "Helvetica Neue",
    ["Calibri"] = "Gill Sans",
    ["Consolas"] = "Menlo",
  };

  /// <summary>
  /// Never returns null: the last fallbacks are the system's default family for the same style,
  /// then SkiaSharp's default typeface.
  /// </summary>
  public static SKTypeface Resolve(string family, SKFontStyleWeight weight, bool italic) {
    var style = new SKFontStyle(weight, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
    var typeface = SKFontManager.Default.MatchFamily(family, style);
    // MatchFamily may return some other family rather than null, so the returned name is compared
    // as well.
    if (typeface is null || !string.Equals(typeface.FamilyName, family, System.StringComparison.OrdinalIgnoreCase)) {
      // No family under the requested name: the nearest Mac family gets a
      // chance, and only when that is missing too does the substitute (or
      // the system's default) stay.
      if (Nearest.TryGetValue(family, out var more)) {
        typeface = SKFontManager.Default.MatchFamily(more, style) ?? typeface;
      }
    }
    return typeface ?? SKFontManager.Default.MatchFamily(null, style) ?? SKTypeface.Default;
  }
}
