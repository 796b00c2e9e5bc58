/*
 * Tells whether someone is signed in and under which email, and offers cancellable sign-in and
 * sign-out.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GenieTake.App.ViewModels;

public interface ISignInService
{
    bool SignedIn { get; }
    string? Email { get; }

    Task<SignInResult> SignInAsync(CancellationToken cancel);
    Task SignOutAsync();

    event Action? SignedOutByServer;
}
