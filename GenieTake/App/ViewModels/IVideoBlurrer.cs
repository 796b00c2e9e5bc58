using System;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>Writes a re-encoded copy and never touches the original.</summary>
public interface IVideoBlurrer
{
    /// <summary>
    /// Give a destination other than source, since the original is never touched.
    /// </summary>
    Task BlurAsync(string source, string destination, PixelRect area, IProgress<double>? progress, CancellationToken cancel);
}
