using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GenieTake.Core;
using GenieTake.Core.Pets;


namespace GenieTake.App.ViewModels;

public interface IGenieTakeEngine
{
    SwitchState State { get; }
    LiveSourceStatus LiveStatus { get; }

    /// <summary>Why the source is <see cref="LiveSourceStatus.Paused"/>. Null when it is not.</summary>
    string? LiveSourceError { get; }

    /// <summary>The found source this session streams.</summary>
    string? LiveSourceName { get; }

    /// <summary>Whether it is the one everything else is also using.</summary>
    bool LiveSourceShared { get; }
    /// <summary>
    /// Carries the state switched to, including any state reached without a request.
    /// </summary>
    event Action<SwitchState>? StateChanged;
    event Action<LiveSourceStatus>? LiveStatusChanged;

    /// <summary>Something worth telling the person. Never shouted: an unplugged camera is normal life with three devices.</summary>
    event Action<EngineMessage>? Error;

    /// <summary>
    /// A Result only says whether the request was taken. Follow StateChanged for where the switch
    /// ends up.
    /// </summary>
    Result RequestStandIn();
    Result RequestLive();

    IReadOnlyList<ClipInfo> Clips { get; }
    /// <summary>
    /// Null while no clip is selected.
    /// </summary>
    ClipInfo? SelectedClip { get; }

    /// <summary>
    /// Null when there is no picture to show.
    /// </summary>
    ReadOnlyMemory<byte>? SelectedClipFirstFrame { get; }
    bool IsRecording { get; }

    /// <summary>Both come with what went wrong.</summary>
    Result StartRecording();
    /// <summary>
    /// On success the ClipInfo is the new clip.
    /// </summary>
    Result<ClipInfo> StopRecording();

    Result<ClipInfo> ImportClip(string path);
    Result<ClipInfo> SelectClip(string id);
    Result RenameClip(string id, string newName);
    Result DeleteClip(string id);

    // ---- Editor: overlays this session ----

    IReadOnlyList<Overlay> Overlays { get; }
    Result<Overlay> AddTextOverlay(string text, int x, int y, float fontSize);
    /// <summary>
    /// Async because the image file is read before the overlay exists.
    /// </summary>
    Task<Result<Overlay>> AddImageOverlayAsync(string path, int x, int y);

    /// <summary>Points an image overlay at another picture file (a drawing's new render).</summary>
    Result<Overlay> SetOverlayImage(string id, string path);

    /// <param name="persist">False keeps the change from the file.</param>
    Result<Overlay> UpdateOverlay(string id, Func<Overlay, Overlay> change, bool persist = true);

    /// <summary>Writes the overlays to settings.json if they were changed without persisting.</summary>
    Result SaveSettings();
    /// <summary>
    /// Goes through a Result, so a removal can be refused.
    /// </summary>
    Result RemoveOverlay(string id);

    IReadOnlyList<string> StarterPets { get; }
    Task<Result<Overlay>> AddStarterPetAsync(string name, int x, int y, string? startersFolder = null);

    /// <summary>
    /// The names CommandPet accepts for this pet.
    /// </summary>
    IReadOnlyList<string> PetActions(string id);
    Result CommandPet(string id, string action);

    /// <summary>How this pet reacts to each face cue.</summary>
    IReadOnlyDictionary<FaceCue, string> PetReactions(string id);

    /// <summary>What is missing for reactions to follow a person's face, or null when they will.</summary>
    string? FaceSensingUnavailable { get; }

    /// <summary>What is missing for this pet to climb, or null when it can.</summary>
    string? PetClimbUnavailable(string id);

    /// <summary>
    /// A hold stays until the same id is passed with false.
    /// </summary>
    void HoldPet(string id, bool held);
    event Action? PetsFollowed;

    // ---- Text style ----

    /// <summary>Measured in the face and at the size the editor's box draws them in.</summary>
    Result<(int Width, int Height)> MeasureText(string text, string fontFamily, float fontSize);

    // ---- Settings ---- live sources

    Task<IReadOnlyList<string>> ListLiveSourcesAsync();

    /// <summary>
    /// Pass a name from ListLiveSourcesAsync.
    /// </summary>
    Task<Result> ChangeLiveSourceAsync(string name);

    /// <summary>Whether this session streams a persona rather than a webcam.</summary>
    bool LiveSourceIsPersona { get; }

    /// <summary>
    /// The portrait is still a task, so this can be called before it has finished being made.
    /// </summary>
    Task<Result> ChangePersonaLiveSourceAsync(string name, IPersonaPhoto photo, Task<IPersonaPortrait> portrait);

    // ---- Background ----

    /// <summary>Empty when compositing is installed and ready, otherwise what is missing.</summary>
    string BackgroundUnavailable { get; }

    /// <summary>
    /// Whether UseAiAddOns currently has an add-on set.
    /// </summary>
    bool UsesAiAddOn { get; }

    /// <summary>Empty path clears that add-on.</summary>
    void UseAiAddOns(string runtime, string face);

    void SetBlurStrength(int percent);

    void SetMirror(bool on);

    /// <summary>
    /// Not nullable, like BackgroundUnavailable. Test for empty, not null.
    /// </summary>
    string BackgroundProblem { get; }

    /// <summary>Applies to the camera picture.</summary>
    Task<Result> SetBackgroundAsync(BackgroundMode mode, string? imagePath);
}
