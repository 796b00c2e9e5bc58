using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>The account and device list the web server has for the one asking.</summary>
public interface IAccessSource
{
    /// <summary>
    /// Nothing about the account is passed in; the answer depends on who the server sees asking.
    /// </summary>
    Task<RenewResult> RenewAsync(CancellationToken cancel);
}

/// <summary>The sign-in that lets this device use the account.</summary>
public interface IAccessTokens
{
    /// <param name="forceRefresh">The token was rejected; ask for a new one rather than reuse the current one.</param>
    Task<string> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken cancel = default);

    Task SignOutAsync();
}

/// <summary>
/// Opens a page in the system's browser.
/// </summary>
public interface IBrowser
{
    void Open(string url);
}
