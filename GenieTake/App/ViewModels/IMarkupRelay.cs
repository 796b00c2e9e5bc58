/*
 * Opens a markup connection by hosting, by joining with a code, or by resuming a session; each
 * reports through callbacks and returns a Result that carries any failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public interface IMarkupRelay
{
    /// <summary>
    /// Unlike the other two, hosting takes no picture callback.
    /// </summary>
    Task<Result<IMarkupConnection>> HostAsync(Action<string> received, Action<string> closed, CancellationToken cancel);

    /// <summary>The picture is jpeg bytes.</summary>
    Task<Result<IMarkupConnection>> JoinAsync(string code, Action<string> received, Action<byte[]> picture, Action<int> closed, CancellationToken cancel);
    Task<Result<IMarkupConnection>> ResumeAsync(string session, Action<string> received, Action<byte[]> picture, Action<int> closed, CancellationToken cancel);
}
