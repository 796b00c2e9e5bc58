using System.Diagnostics.CodeAnalysis;

namespace GenieTake.Core;

/// <summary>Operation outcome: whether it failed and why.</summary>
public readonly record struct Result(string? Error)
{
	/// <summary>
	/// In default, Error is null, so Success reports Ok.
	/// </summary>
	public static Result Success => default;

	public static Result Fail(string error) => new(error);

	[MemberNotNullWhen(false, nameof(Error))]
	public bool Ok => this.Error is null;

	public override string ToString() => this.Ok ? "OK" : this.Error!;
}

/// <summary>A value or why there is none (<see cref="Result"/> for the reasons alone).</summary>
public readonly record struct Result<T>(T? Value, string? Error)
{
	public static Result<T> Success(T value) => new(value, null);

	public static Result<T> Fail(string error) => new(default, error);

	[MemberNotNullWhen(true, nameof(Value))]
	[MemberNotNullWhen(false, nameof(Error))]
	public bool Ok => this.Error is null;

	/// <summary>
	/// The conversion drops Value and keeps only the Error, if there is one.
	/// </summary>
	public static implicit operator Result(Result<T> result) => new(result.Error);
}
