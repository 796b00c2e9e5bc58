using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GenieTake.App.ViewModels;

/// <summary>A single-use HTTP listener on 127.0.0.1, which is where Supabase tells the browser to send the token.</summary>
public interface ILoopbackListener : IDisposable
{
    /// <summary>Where to point the browser. For PKCE the data arrives in the query string.</summary>
    string RedirectUri { get; }

    /// <summary>
    /// The listener is single-use, so one callback's query pairs come back. The token only stops
    /// the wait.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> WaitForCallbackAsync(CancellationToken cancel);
}
