using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The Persona render: an optional component that shows a face prepared from a photo
/// in place of the camera.
/// </summary>
public interface IPersona
{
    bool Installed { get; }

    /// <summary>Non-null when this platform cannot run Persona: the reason shown instead.</summary>
    public string? Unsupported => null;

    bool HasNvidiaGpu { get; }

    Task<Result<IPersonaPhoto>> LoadPhotoAsync(string path);

    Task LoadModelsAsync(IProgress<string> progress);

    Task<IPersonaPortrait> PrepareAsync(IPersonaPhoto photo);

    void DisposeModels();
}

/// <summary>The Persona the main window is built with at launch.</summary>
/// <remarks>
/// A photo that cannot be loaded gives no photo and a <see cref="Reason"/> to show.
/// </remarks>
public sealed record PersonaRestore(IPersonaPhoto? Photo, TaskCompletionSource<IPersonaPortrait>? Portrait, string? Reason)
{
    /// <summary>
    /// Holds nothing, so Wrapped is false.
    /// </summary>
    public static readonly PersonaRestore None = new(null, null, null);

    /// <summary>True when a photo was restored or a reason must be shown.</summary>
    public bool Wrapped => Photo is not null || Reason is not null;

    /// <summary>
    /// Returns None when persona, preferences, the Persona switch or the saved path is missing; a
    /// photo that fails to load gives only a Reason.
    /// </summary>
    public static async Task<PersonaRestore> DecideAsync(AppPreferences? preferences, IPersona? persona)
    {
        if (persona is null || preferences is null || !preferences.PersonaOn
            || preferences.PersonaPhoto is not { } path) return None;
        var photo = await persona.LoadPhotoAsync(path);
        if (!photo.Ok) return new PersonaRestore(null, null, $"Persona's photo is missing: {Path.GetFileName(path)}. Choose a photo or turn Persona off to show your camera.");
        // RunContinuationsAsynchronously keeps code awaiting the portrait from running inline on
        // the thread that completes it.
        var ready = new TaskCompletionSource<IPersonaPortrait>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? unavailable = MainViewModel.PersonaUnavailable(persona);
        // When Persona cannot run here, the portrait task is canceled at once so nothing waits on
        // it; the photo is kept and the reason shown.
        if (unavailable is not null) ready.SetCanceled();
        return new PersonaRestore(photo.Value, ready, unavailable);
    }
}
