/*
 * Re-encodes a video from source to destination using the given options, with optional progress
 * and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public interface IVideoShrinker
{
    Task ShrinkAsync(string source, string destination, ShrinkOptions options, IProgress<double>? progress, CancellationToken cancel);
}
