using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>What the recording dialog started (or the error why it didn't), and against which target.</summary>
public sealed record ScreenCaptureStart(Result<IScreenRecording> Started, ScreenTarget Target);
