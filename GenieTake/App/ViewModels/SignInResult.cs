namespace GenieTake.App.ViewModels;

/// <summary>How a sign-in through the browser ended, with the reason when it failed.</summary>
public sealed record SignInResult(SignInOutcome Outcome, string? Error = null)
{
    public static SignInResult SignedIn { get; } = new(SignInOutcome.SignedIn);
    public static SignInResult Cancelled { get; } = new(SignInOutcome.Cancelled);
    public static SignInResult TimedOut { get; } = new(SignInOutcome.TimedOut);
    public static SignInResult Failed(string error) => new(SignInOutcome.Failed, error);
}

/// <summary>What is kept of a sign-in: the Refresh Token and the account's email.</summary>
public sealed record StoredCredential(string RefreshToken, string? Email);
