using System;

namespace GenieTake.Core.Persona;

/// <summary>
/// The read-only counterpart of <see cref="BgraImage"/>, used as the source that
/// <see cref="AffineWarp"/> reads from.
/// </summary>
public readonly ref struct ReadOnlyBgraImage
{
   public ReadOnlyBgraImage(ReadOnlySpan<byte> pixels, int width, int height, int stride)
   {
      // Applies the same size rules as BgraImage, so a view made either way has the same
      // guarantees.
      BgraImage.Validate(pixels.Length, width, height, stride);
      this.Pixels = pixels;
      this.Width = width;
      this.Height = height;
      this.Stride = stride;
   }

   public ReadOnlyBgraImage(ReadOnlySpan<byte> pixels, int width, int height)
      : this(pixels, width, height, width * 4)
   {
   }

   public ReadOnlySpan<byte> Pixels { get; }

   public int Width { get; }

   public int Height { get; }

   public int Stride { get; }

   /// <summary>
   /// Like BgraImage.Row, this excludes row padding.
   /// </summary>
   public ReadOnlySpan<byte> Row(int y) => this.Pixels.Slice(y * this.Stride, this.Width * 4);
}
