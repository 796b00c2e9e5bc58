namespace GenieTake.Core.Photo;

// The photo editor's value sets. The pickers map an index to a value, so the order is theirs.

/// <summary>How a text mark's lines sit in its box.</summary>
public enum TextAlign { Left, Center, Right }

/// <summary>What is drawn around a text mark's letters.</summary>
public enum TextEffect { None, Shadow, Outline }

/// <summary>The outline of a callout.</summary>
public enum CalloutShape { Rounded, Cloud }

/// <summary>The look of an arrow mark.</summary>
public enum ArrowStyle { Straight, Curved, Tapered, Chevron }

/// <summary>The file format a photo is saved in.</summary>
public enum PhotoFormat { Png, Jpeg, Webp }

/// <summary>Which edges or centres a set of pasted images lines up on.</summary>
public enum PhotoAlign { Left, Centre, Right, Top, Middle, Bottom }

/// <summary>How an area is hidden.</summary>
public enum PhotoBlurStyle { Blur, Pixelate, BlackBar }

/// <summary>What a mark is.</summary>
public enum PhotoMarkKind { Pen, Highlighter, Line, Arrow, Rectangle, Ellipse, Text, Callout, Number }

/// <summary>The proportions a crop is held to.</summary>
public enum CropAspect { Free, Square, Standard, Widescreen }

/// <summary>What part of the crop rectangle a drag holds.</summary>
public enum CropHandle { None, Move, TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>
/// A corner of a pasted image. Opposite corners add up to 3.
/// </summary>
public enum PastedHandle { TopLeft, TopRight, BottomLeft, BottomRight }
