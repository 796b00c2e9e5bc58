using System;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Mac;

/// <summary>
/// Persona on the Mac: it does not run, because it needs an NVIDIA graphics card.
/// An honest unavailable state, never a fake swap.
/// </summary>
sealed class MacPersona : IPersona
{
    /// <summary>
    /// Fixed answers: nothing is ever installed and no NVIDIA card is ever reported.
    /// </summary>
    public bool Installed => false;
    public bool HasNvidiaGpu => false;
    public string Unsupported => "Persona can't run in real time on a Mac: it needs an NVIDIA graphics card to animate the photo.";

    /// <summary>
    /// A photo load fails through the Result. The two calls below instead throw at the call itself,
    /// not from a returned task.
    /// </summary>
    public Task<Result<IPersonaPhoto>> LoadPhotoAsync(string path) => Task.FromResult(Result<IPersonaPhoto>.Fail(Unsupported));
    public Task LoadModelsAsync(IProgress<string> progress) => throw new NotSupportedException(Unsupported);
    public Task<IPersonaPortrait> PrepareAsync(IPersonaPhoto photo) => throw new NotSupportedException(Unsupported);
    /// <summary>
    /// No models are ever loaded, so there is nothing to free.
    /// </summary>
    public void DisposeModels() { }
}
