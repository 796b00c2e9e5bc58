using System;
using System.Runtime.CompilerServices;

namespace GenieTake.Core.Persona;

/// <summary>
/// A non-owning view of a BGRA image held in a byte buffer. Each row starts
/// <see cref="Stride"/> bytes after the one before.
/// </summary>
public readonly ref struct BgraImage
{
   /// <param name="pixels">The pixels.</param>
   /// <param name="width">The width, in pixels.</param>
   /// <param name="height">The height.</param>
   /// <param name="stride">The stride, at least <c>width * 4</c>.</param>
   public BgraImage(Span<byte> pixels, int width, int height, int stride)
   {
      Validate(pixels.Length, width, height, stride);
      this.Pixels = pixels;
      this.Width = width;
      this.Height = height;
      this.Stride = stride;
   }

   /// <summary>
   /// Rows are packed with no padding.
   /// </summary>
   public BgraImage(Span<byte> pixels, int width, int height)
      : this(pixels, width, height, width * 4)
   {
   }

   /// <summary>
   /// Blue, green, red, alpha per pixel.
   /// </summary>
   public Span<byte> Pixels { get; }

   /// <summary>
   /// The width of the image, in pixels.
   /// </summary>
   public int Width { get; }

   /// <summary>
   /// The height of the image, in pixels.
   /// </summary>
   public int Height { get; }

   /// <summary>
   /// The number of bytes between the beginning of one row and the beginning of the next.
   /// </summary>
   public int Stride { get; }

   /// <summary>
   /// The slice leaves out any padding past width * 4 at the row's end.
   /// </summary>
   public Span<byte> Row(int y) => this.Pixels.Slice(y * this.Stride, this.Width * 4);

   /// <summary>
   /// The conversion goes through the validating constructor, so the sizes are checked again.
   /// </summary>
   public static implicit operator ReadOnlyBgraImage(BgraImage image)
   {
      return new ReadOnlyBgraImage(image.Pixels, image.Width, image.Height, image.Stride);
   }

   /// <summary>
   /// Validates the specified length.
   /// </summary>
   /// <exception cref="System.ArgumentException">
   /// <paramref name="length"/> is too short for
   /// <paramref name="width"/>, <paramref name="height"/>, <paramref name="stride"/> .
   /// </exception>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   internal static void Validate(int length, int width, int height, int stride)
   {
      ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
      ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
      // The long product avoids int overflow. The last row needs only width * 4 bytes, not a full
      // stride: width 10, height 3 and stride 48 need 48 * 2 + 40 = 136 bytes.
      if (stride < (width * 4) || length < (((long)stride * (height - 1)) + (width * 4)))
      {
         throw new ArgumentException($"A {width}x{height} BGRA image needs stride >= {width * 4} and enough bytes.");
      }
   }
}
