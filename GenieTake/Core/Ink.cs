using System.Text;

namespace GenieTake.Core;

/// <summary>A point in ink space.</summary>
public readonly record struct InkPoint(float X, float Y);

/// <summary>A size in ink space.</summary>
public readonly record struct InkSize(float Width, float Height);

/// <summary>Where a note sits, the text it shows, and for how long it is shown.</summary>
public sealed record InkNote(InkPoint At, string Text, TimeSpan Shown);

/// <summary>An upright rectangle in ink space, origin at its top-left like <see cref="InkPoint"/>.</summary>
public readonly record struct InkRect(float X, float Y, float Width, float Height)
{
	/// <summary>Whether a point is inside it, edges included.</summary>
	public bool Contains(InkPoint p) => p.X >= this.X && p.Y >= this.Y && p.X <= this.X + this.Width && p.Y <= this.Y + this.Height;
}

/// <summary>A stroke of ink: points in ink space, drawn in one color and width, and whether it fades.</summary>
public sealed class InkStroke
{
	/// <summary>
	/// Points returns this same list rather than a copy, so readers see points added later.
	/// </summary>
	internal readonly List<InkPoint> PointList = new();

	public InkStroke(InkColor color, float width, bool fading)
	{
		this.Color = color;
		this.Width = width;
		this.Fading = fading;
	}

	public IReadOnlyList<InkPoint> Points => this.PointList;

	public InkColor Color { get; }

	public float Width { get; }

	public bool Fading { get; }

	/// <summary>
	/// Stays null until code in this assembly sets it.
	/// </summary>
	public TimeSpan? EndedAt { get; internal set; }
}

/// <summary>A text note laid down in ink space: where it is anchored, its color and size, and the text typed so far.</summary>
public sealed class InkText
{
	/// <summary>
	/// Text builds a new string from this builder on every read.
	/// </summary>
	internal readonly StringBuilder Builder = new();

	public InkText(InkPoint at, InkColor color, float size)
	{
		this.At = at;
		this.Color = color;
		this.Size = size;
	}

	/// <summary>
	/// At, Color and Size can change after construction, but only from inside this assembly.
	/// </summary>
	public InkPoint At { get; internal set; }

	public InkColor Color { get; internal set; }

	/// <summary>The text's measured extent, if it has been measured.</summary>
	public InkSize? Measured { get; set; }

	public float Size { get; internal set; }

	public string Text => this.Builder.ToString();
}
