using System;
using System.Collections.Generic;
using System.Linq;

namespace GenieTake.App.ViewModels
{
    /// <summary>
    /// The colours of one skin in one brightness. Glass and Frost carry a <b>translucent surface stack</b> and
    /// <b>diffuse blobs</b> that only read because there is a backdrop to show through them; every other style is
    /// flat and opaque with no blobs.
    /// <para/>
    /// Translucent values are authored with their alpha already in them (ARGB), so callers apply them unchanged.
    /// </summary>
    public sealed record SkinPalette(
        uint Background,
        uint Surface,
        uint Surface2,
        uint Border,
        uint Text,
        uint Muted,
        uint Selected,
        uint Accent,
        uint OnAccent,
        IReadOnlyList<uint> Blobs)
    {
        // The scrim behind a floating dialog.
        public uint Scrim { get; init; } = Rgba(0x000000, 0.60);

        /// <summary>
        /// Alpha is a 0–1 fraction and any top byte in rgb is dropped. Math.Round rounds halves to
        /// even: 0.5 gives 127.5, which becomes 128 (0x80), and 0.60 gives exactly 153 (0x99).
        /// </summary>
        private static uint Rgba(uint rgb, double alpha) =>
            ((uint)Math.Round(alpha * 255) << 24) | (rgb & 0xFFFFFF);

        /// <summary>
        /// The Glass and Frost arms must come before the discard arms, or they would never match.
        /// </summary>
        public static SkinPalette For(AppearanceStyle style, bool dark) => (style, dark) switch
        {
            (AppearanceStyle.Glass, true) => new SkinPalette(
                Background: 0xFF0A0B10,
                Surface: Rgba(0x1C1E28, 0.5),
                Surface2: Rgba(0xFFFFFF, 0.07),
                Border: Rgba(0xFFFFFF, 0.14),
                Text: 0xFFF2F3F7, Muted: 0xFFB4B8C4,
                Selected: Rgba(0x4D9FFF, 0.22),
                Accent: 0xFF4D9FFF, OnAccent: 0xFF0B0D12,
                Blobs: [Rgba(0x3B4BFF, 0.55), Rgba(0xFF5FA2, 0.40), Rgba(0x18C9B5, 0.25)]),

            (AppearanceStyle.Glass, false) => new SkinPalette(
                Background: 0xFFE9ECF4,
                Surface: Rgba(0xFFFFFF, 0.5), Surface2: Rgba(0xFFFFFF, 0.65), Border: Rgba(0xFFFFFF, 0.85),
                Text: 0xFF1C1C21, Muted: 0xFF4A4A55,
                Selected: Rgba(0x0A6CFF, 0.14),
                Accent: 0xFF0A6CFF, OnAccent: 0xFFFFFFFF,
                Blobs: [Rgba(0x7FB2FF, 0.6), Rgba(0xFFB3D1, 0.6), Rgba(0xB9F0E6, 0.5)]),

            (AppearanceStyle.Frost, true) => new SkinPalette(
                Background: 0xFF101218,
                Surface: Rgba(0x242630, 0.62), Surface2: Rgba(0xFFFFFF, 0.06), Border: Rgba(0xFFFFFF, 0.10),
                Text: 0xFFEEF0F4, Muted: 0xFFAEB3BF,
                Selected: Rgba(0x64A0FF, 0.18),
                Accent: 0xFF64A0FF, OnAccent: 0xFF0B0D12,
                Blobs: [Rgba(0x2B4C7E, 0.45), Rgba(0x3E2B6E, 0.40), Rgba(0x1E5A55, 0.30)]),

            (AppearanceStyle.Frost, false) => new SkinPalette(
                Background: 0xFFE9ECF4,
                Surface: Rgba(0xFFFFFF, 0.58), Surface2: Rgba(0xFFFFFF, 0.75), Border: Rgba(0xFFFFFF, 0.90),
                Text: 0xFF1C1C21, Muted: 0xFF4A4A55,
                Selected: Rgba(0x0A6CFF, 0.12),
                Accent: 0xFF0A6CFF, OnAccent: 0xFFFFFFFF,
                Blobs: [Rgba(0xA9C8FF, 0.55), Rgba(0xE3D4FF, 0.50), Rgba(0xCDEFE8, 0.45)]),

            // Every other style: flat, opaque tokens with no blobs.
            (_, true) => new SkinPalette(
                Background: 0xFF0E1014,
                Surface: 0xFF161920, Surface2: 0xFF1D2129, Border: 0xFF262B35,
                Text: 0xFFE8EAEE, Muted: 0xFF9AA1AD,
                Selected: 0xFF1F2430,
                Accent: 0xFF5B8CFF, OnAccent: 0xFF0B0D12,
                Blobs: System.Array.Empty<uint>()),

            (_, false) => new SkinPalette(
                Background: 0xFFEEF0F5,
                Surface: 0xFFFFFFFF, Surface2: 0xFFF3F5F9, Border: 0xFFE1E4EB,
                Text: 0xFF15171C, Muted: 0xFF5A6070,
                Selected: 0xFFEDF2FF,
                Accent: 0xFF2F6BEB, OnAccent: 0xFFFFFFFF,
                Blobs: System.Array.Empty<uint>())
        };

        /// <summary>
        /// Straight over-compositing (<c>src over dst</c>, both ARGB); the result is opaque.
        /// </summary>
        public static uint Over(uint top, uint bottom)
        {
            // The bottom colour's alpha is never read, so it is treated as opaque; composite
            // translucent layers onto an opaque base first. An alpha byte of 0 returns the bottom
            // colour and 255 returns the top.
            var alpha = (top >> 24) / 255.0;
            uint Channel(uint value, double coverage, int shift)
                => (uint)Math.Round(((value >> shift) & 0xFF) * coverage + ((bottom >> shift) & 0xFF) * (1 - coverage)) << shift;
            // The alpha byte is forced to 0xFF, so the result can be passed straight to Contrast.
            return 0xFF000000 | Channel(top, alpha, 16) | Channel(top, alpha, 8) | Channel(top, alpha, 0);
        }

        /// <summary>
        /// What a translucent surface ends up over — the page, then each blob baked over the page.
        /// </summary>
        public static IReadOnlyList<uint> BackdropPoints(SkinPalette palette) =>
            [palette.Background, .. palette.Blobs.Select(blob => Over(blob, palette.Background))];

        /// <summary>WCAG 2.x contrast ratio between two opaque colours (use <see cref="Over"/> for translucent ones).</summary>
        public static double Contrast(uint a, uint b)
        {
            var la = Luminance(a);
            var lb = Luminance(b);
            // The order of the arguments does not matter. The ratio runs from 1 for equal colours
            // to 21 for black against white, which is (1 + 0.05) / (0 + 0.05).
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        /// <summary>
        /// Alpha is ignored, so a translucent colour is measured as if it were opaque.
        /// </summary>
        private static double Luminance(uint argb)
        {
            static double Linear(uint c)
            {
                var s = c / 255.0;
                // Decodes an sRGB byte to linear light: a linear segment near black and a 2.4
                // power curve above it.
                return s <= 0.03928 ? s / 12.92 : Math.Pow((c / 255.0 + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Linear((argb >> 16) & 0xFF)
                 + 0.7152 * Linear((argb >> 8) & 0xFF)
                 + 0.0722 * Linear(argb & 0xFF);
        }

        /// <summary>
        /// Light, mid and dark hues for each rail tile.
        /// </summary>
        public static readonly IReadOnlyList<(uint Light, uint Mid, uint Dark)> RailTiles =
        [
            (0xFFFFB340, 0xFFFF8A00, 0xFFC25E00),
            (0xFFC77DFF, 0xFF8E44EC, 0xFF7B2FD6),
            (0xFF5AC8FA, 0xFF0A84FF, 0xFF0062CC),
            (0xFFFF7A70, 0xFFE5372B, 0xFFC4291E),
            (0xFFFF8AD8, 0xFFE0409F, 0xFFB82E80),
            (0xFF5EEAD4, 0xFF14B8A6, 0xFF0F8A7E),
            (0xFF5EE0A0, 0xFF1FB86A, 0xFF13894E),
            (0xFFA1A1AA, 0xFF636370, 0xFF55555F)
        ];
    }
}
