namespace GenieTake.App.ViewModels;

/// <summary>
/// What Settings's account row shows and does: sign in and sign out, while GenieTake is running.
/// Account and payment pages live on the web, never in GenieTake (DESIGN.md §10.5), so this row has
/// no "Manage account" button. The status line is the same account line as the window's, so the two
/// places never disagree about the account.
///
/// The ballot (§21.8): sign-out lives here, and only here (the window's Set-up row holds
/// <see cref="SignInCommand"/> while signed out, and nothing once signed in).
/// </summary>
public sealed class Account : Observable
{
	private readonly ISignInService _service;
	private CancellationTokenSource? _signingIn;
	private string? _message;
	private bool _wasSignedIn;

	public Account(ISignInService service)
	{
		_service = service;
		// The starting state, so SignedInChanged is raised only when the state actually crosses.
		_wasSignedIn = _service.SignedIn;
		_service.SignedOutByServer += () =>
		{
			Message = "The server no longer accepts this sign-in. Sign in again.";
			Changed();
		};
	}

	/// <summary>Raised when the account's state crosses the signed-in line.</summary>
	public event Action<bool>? SignedInChanged;

	public bool SignedIn => _service.SignedIn;

	/// <summary>A sign-in is waiting on the browser and its local callback listener.</summary>
	public bool SigningIn => _signingIn != null;

	public bool CanSignIn => !SignedIn && !SigningIn;

	/// <summary>The signed-in account's email, when the current access carries one.</summary>
	public string? Email => _service.Email;

	public string SignedInText => Email is { } email ? "Signed in as " + email : "Signed in";

	/// <summary>The last sign-in or sign-out outcome, as a sentence the user can read (never vocalised).</summary>
	public string? Message
	{
		get => _message;
		private set => Set(ref _message, value);
	}

	/// <summary>Signs in through the browser; a second click while one is waiting does nothing.</summary>
	public async Task SignInAsync()
	{
		if (_signingIn != null || SignedIn)
			return;
		// A local copy, so the finally block disposes this source even after _signingIn is
		// cleared.
		var signingIn = _signingIn = new CancellationTokenSource();
		try
		{
			Message = null;
			Changed();
			SignInResult result;
			try
			{
				result = await _service.SignInAsync(signingIn.Token);
			}
			catch (Exception ex)
			{
				// Any error becomes a failed sign-in, so the user gets a message rather than an
				// exception.
				result = SignInResult.Failed(ex.Message);
			}
			// Cleared before Changed so SigningIn and CanSignIn read as finished, and CancelSignIn
			// no longer reaches this source.
			_signingIn = null;
			Message = result.Outcome switch
			{
				SignInOutcome.SignedIn => null,
				SignInOutcome.Cancelled => "Sign-in was cancelled. You can try again.",
				SignInOutcome.TimedOut => "Sign-in timed out: the browser did not come back. You can try again.",
				_ => "Could not sign in: " + result.Error + ". You can try again.",
			};
			Changed();
		}
		finally
		{
			signingIn.Dispose();
		}
	}

	/// <summary>Cancels a sign-in waiting on the browser, if there is one.</summary>
	public void CancelSignIn() => _signingIn?.Cancel();

	/// <summary>Signs out and forgets any Entitlement this PC kept for this account.</summary>
	public async Task SignOutAsync()
	{
		Message = null;
		try
		{
			await _service.SignOutAsync();
		}
		catch (Exception ex)
		{
			Message = "Could not sign out: " + ex.Message;
		}
		// Runs whether or not sign-out threw, so the signed-in state is read again and a crossing
		// is raised.
		Changed();
	}

	private void Changed()
	{
		if (_wasSignedIn != SignedIn)
			SignedInChanged?.Invoke(_wasSignedIn = SignedIn);
		Notify(nameof(SignedIn), nameof(SigningIn), nameof(CanSignIn), nameof(Email), nameof(SignedInText));
	}
}
