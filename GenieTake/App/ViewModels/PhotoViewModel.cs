using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using GenieTake.Core;
using GenieTake.Core.Photo;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The Photo editor: the open pictures and their strip, the edit on the canvas with its history,
/// the marks and tools, zoom and saving. Plain logic: the screen and the pixel work are kept behind
/// interfaces.
/// </summary>
public sealed class PhotoViewModel : Observable
{
    /// <summary>
    /// <paramref name="post"/> puts work back on the screen thread.
    /// </summary>
    public PhotoViewModel(IPhotoImaging imaging, Func<string> folder, TimeProvider time, Action<Action> post)
    {
        this.imaging = imaging;
        this.folder = folder;
        this.time = time;
        this.post = post;
    }

    /// <summary>Shows what went wrong to the user.</summary>
    public Action<string> ShowError { get; init; } = _ => { };

    /// <summary>Where what went wrong underneath is written down.</summary>
    public Action<string> Log { get; init; } = _ => { };

    /// <summary>
    /// The edits that are still running. A closed window waits for them so the file is not
    /// removed out from under one of them, and the tests wait for them.
    /// </summary>
    public Task PendingWork { get; private set; } = Task.CompletedTask;

    /// <summary>Whether a file is a picture Photo can open, by its extension.</summary>
    public static bool CanOpen(string path)
    {
        string extension = Path.GetExtension(path);

        return Extensions.Any(known => known.Equals(extension, StringComparison.OrdinalIgnoreCase));
    }

    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif"];

    private readonly IPhotoImaging imaging;
    private readonly Func<string> folder;
    private readonly TimeProvider time;
    private readonly Action<Action> post;
    private readonly Dictionary<string, Picture> pictures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts Show calls. Work that awaits compares it to see whether a picture was shown
    /// meanwhile.
    /// </summary>
    private long shown;
    /// <summary>
    /// Grows with each picture opened, pasted or saved, and breaks ties in the strip.
    /// </summary>
    private long order;
    /// <summary>
    /// The key of the open picture, null when none is open.
    /// </summary>
    private string? open;

    /// <summary>Which one to show once it has loaded. When another is chosen while the first is still loading, the first is not shown.</summary>
    private string? wanted;

    /// <summary>The edit that has not been kept, only shown while it is being dragged.</summary>
    private PhotoState? live;

    private CropAspect aspect;
    private PhotoOutput output = PhotoOutput.Default;
    private bool estimating;
    private bool estimateAgain;
    private string? estimatedSizeText;
    private string? status;

    /// <summary>The pictures, newest first, as the strip shows them.</summary>
    public ObservableCollection<PhotoStripItem> Strip { get; } = [];

    /// <summary>Where the pictures come from, exactly as it stands now.</summary>
    public string? Folder => folder();

    /// <summary>
    /// What is on the canvas right now: the edit being made, or the kept state of the open
    /// picture. Null while there is no picture.
    /// </summary>
    public PhotoState? Current => live ?? Committed;

    /// <summary>The kept state of the open picture, with its history.</summary>
    private PhotoState? Committed => Open?.History?.Current;

    private Picture? Open => open is null ? null : pictures.GetValueOrDefault(open);

    /// <summary>Whether there is a picture to look at.</summary>
    public bool HasPicture => Current is not null;

    /// <summary>What the canvas shows while there is no picture yet.</summary>
    public string EmptyText => PlatformText.PhotoEmpty(PlatformText.Mac);

    /// <summary>Reads the pictures folder again: new pictures, deleted ones.</summary>
    public void Refresh()
    {
        HashSet<string> listed = new(StringComparer.OrdinalIgnoreCase);
        // Read once, since the folder can change between calls.
        string? folder = Folder;

        if (folder is not null)
        {
            try
            {
                // A missing folder is made, not reported.
                Directory.CreateDirectory(folder);

                foreach (FileInfo known in new DirectoryInfo(folder).EnumerateFiles().Where(f => CanOpen(f.Name)))
                {
                    listed.Add(known.FullName);

                    if (!pictures.TryGetValue(known.FullName, out Picture? picture))
                        pictures[known.FullName] = picture = new(known.FullName, known.FullName, known.Name);

                    // Opened and pasted pictures keep the time they were opened at, so they stay
                    // where they were put in the strip. Listed ones follow their file.
                    if (!picture.Kept) picture.Time = known.LastWriteTime;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowError($"Could not list the Snapshot folder {folder}: {ex.Message}");
            }
        }

        // Pictures gone from the folder are forgotten unless they were opened or pasted (Kept) or
        // hold unsaved edits, so a refresh loses no edit. One whose history is not loaded counts
        // as having none.
        foreach (Picture gone in pictures.Values.Where(p => !p.Kept && !listed.Contains(p.Key) && p.History?.IsDirty != true).ToList())
            pictures.Remove(gone.Key);

        // The open picture was forgotten, so nothing is open. Changed empties the canvas.
        if (open is not null && !pictures.ContainsKey(open)) open = null;

        Changed();
    }

    /// <summary>Opens a picture file and shows it, adding it to the strip when it is not there yet.</summary>
    public Task OpenFileAsync(string path) => Track(OpenFileCoreAsync(Path.GetFullPath(path)));

    private async Task OpenFileCoreAsync(string path)
    {
        if (!CanOpen(path))
        {
            ShowError("Photo opens PNG, JPEG, WebP, BMP and GIF pictures, not " + Path.GetFileName(path) + ".");
            return;
        }

        // Set before the load, so a picture chosen while this one loads wins, and this one is then
        // not shown.
        wanted = path;

        // A new picture enters the list only once it has loaded, so a file that fails to open
        // leaves no entry.
        bool isNew = !pictures.TryGetValue(path, out Picture? picture);
        picture ??= new(path, path, Path.GetFileName(path));

        if (picture.History is null && !await LoadAsync(picture)) return;

        picture.Kept = true;
        picture.Time = time.GetLocalNow();
        picture.Order = ++order;
        if (isNew) pictures[path] = picture;

        ShowIfStillWanted(picture.Key);
    }

    /// <summary>
    /// Pastes the clipboard: marks copied from here back onto the open picture, a picture as a
    /// pasted image on the open one or as a new picture of its own, and text as a text mark.
    /// </summary>
    public async Task<bool> PasteAsync()
    {
        // Captured before the clipboard is read. The paste goes onto this picture only if it is
        // still open afterwards.
        string? onto = HasPicture ? open : null;

        // Marks copied here are put back only while the clipboard still holds that copy.
        if (onto is not null && CopiedMarksAreNewest) return PasteMarks();

        PhotoPixels? pixels;

        try
        {
            pixels = await imaging.ReadClipboardAsync();
        }
        catch (Exception ex)
        {
            Log($"Photo: reading the clipboard failed: {ex}");
            ShowError("Could not read the picture on the clipboard: " + ex.Message);

            return false;
        }

        if (pixels is null)
            return await PasteTextAsync(onto);

        if (onto is not null)
            return AddPasted(onto, pixels);

        DateTimeOffset now = time.GetLocalNow();
        string name = $"Pasted {now:yyyy-MM-dd HHmmss}";
        // A made-up key cannot clash with a full path, and order keeps pasted pictures apart.
        // Names made in the same second can repeat.
        string key = $"pasted:{++order}";

        pictures[key] = new(key, null, name)
        {
            Time = now,
            Order = order,
            Kept = true,
            History = EditHistory<PhotoState>.Unsaved(PhotoState.Start(pixels)),
            SaveAs = name,
        };
        wanted = key;
        // Shown directly, since nothing was awaited after wanted was set.
        Show(key);

        return true;
    }

    /// <summary>The picture that is open, or none while there is no picture yet.</summary>
    public PhotoStripItem? SelectedItem
    {
        get => Strip.FirstOrDefault(i => i.IsOpen);
        set
        {
            // Choosing the open picture again does nothing. A key no longer listed is ignored.
            if (value is not null && value.Key != open && pictures.TryGetValue(value.Key, out Picture? picture))
                Track(SelectAsync(picture));
        }
    }

    private async Task SelectAsync(Picture picture)
    {
        wanted = picture.Key;

        if (picture.History is null && !await LoadAsync(picture)) return;

        ShowIfStillWanted(picture.Key);
    }

    private void ShowIfStillWanted(string key)
    {
        // Compared the way picture keys are. When another picture was chosen meanwhile, the strip
        // is still brought up to date.
        if (string.Equals(wanted, key, StringComparison.OrdinalIgnoreCase)) Show(key);
        else Changed();
    }

    private async Task<bool> LoadAsync(Picture picture)
    {
        try
        {
            PhotoPixels pixels = await imaging.DecodeAsync(picture.Path!);
            // Another load of the same picture may have finished first. Its history, maybe already
            // edited, is kept.
            picture.History ??= new(PhotoState.Start(pixels));
            return true;
        }
        catch (Exception ex)
        {
            Log($"Photo: could not open {picture.Path}: {ex}");
            ShowError("Could not open " + picture.Name + ": " + ex.Message);
            return false;
        }
    }

    private void Show(string? key)
    {
        // Text or a restyle still being shown is kept on the picture being left, before live is
        // dropped. Below, a picture with no file always keeps its history, having nothing to read
        // it back from, and so does the one being shown again.
        CommitCalloutText();

        // A saved picture left without any edits lets go of its history; it is read from its
        // file again when it is shown again.
        if (Open is { Path: not null, History: { } history } left && !history.IsDirty && !history.CanUndo && !history.CanRedo && left.Key != key)
            left.History = null;

        live = null;
        textPending = false;
        restyling = null;
        CancelEyedropper();
        open = key;
        selectedPasted = null;
        // Bumped on every Show, even of the same key. Work started before it, such as removals and
        // blurs, is then not put on what is shown now.
        shown++;
        zoom = null;
        DismissAiError();
        Changed();
        NotifyZoom();
    }

    /// <summary>The proportions the crop is kept to.</summary>
    public CropAspect Aspect
    {
        get => aspect;
        set
        {
            if (!Set(ref aspect, value)) return;

            CommitCalloutText();
            // The crop is bent to the new proportions as a kept edit. Choosing the same value sets
            // nothing and adds no step.
            if (Committed is { } state) Push(state with { Frame = state.Frame.WithAspect(value) });
        }
    }

    /// <summary>Turns the picture 90 degrees anticlockwise and keeps the turn.</summary>
    public void RotateLeft() => Edit(f => f.RotateLeft());

    /// <summary>Turns the picture 90 degrees clockwise and keeps the turn.</summary>
    public void RotateRight() => Edit(f => f.RotateRight());

    /// <summary>Flips the picture back to front and keeps it.</summary>
    public void FlipHorizontal() => Edit(f => f.FlipHorizontal());

    /// <summary>Flips the picture upside down and keeps it.</summary>
    public void FlipVertical() => Edit(f => f.FlipVertical());

    /// <summary>How far the open picture has been turned, whole degrees.</summary>
    public int Angle => Current?.Frame.Angle ?? 0;

    /// <summary>How far the open picture is turned, shown on the bar.</summary>
    public string AngleText => $"{Angle}°";

    /// <summary>Shows a turn while the slider is being dragged, not yet kept.</summary>
    public void PreviewAngle(int angle)
    {
        CommitCalloutText();

        if (Committed is { } state) Preview(state with { Frame = state.Frame.WithAngle(angle, aspect) });
    }

    /// <summary>Turns the picture by a number of degrees and keeps the turn.</summary>
    public void NudgeAngle(int delta) => Edit(f => f.WithAngle(f.Angle + delta, aspect));

    /// <summary>Puts the picture back square.</summary>
    public void ResetAngle() => Edit(f => f.WithAngle(0, aspect));

    /// <summary>
    /// Shows a crop while it is being dragged, not yet kept. The drag is worked from the crop as it
    /// was when the drag started, so the crop does not slip away underneath the mouse.
    /// </summary>
    public void PreviewCrop(PhotoRect start, CropHandle handle, double dx, double dy)
    {
        CommitCalloutText();

        if (Committed is { } state) Preview(state with { Frame = state.Frame.DragCrop(start, handle, dx, dy, aspect) });
    }

    /// <summary>Shows an edit while a drag is still going; <see cref="Commit"/> keeps it.</summary>
    public void Preview(PhotoState state)
    {
        if (Committed is null) return;

        live = state;
        Notify(nameof(Current), nameof(Angle), nameof(AngleText));
        NotifySelection();
    }

    /// <summary>Keeps the edit that was being shown live.</summary>
    public void Commit()
    {
        if (live is { } state) Push(state);
    }

    /// <summary>Forgets the edit that was being shown while a drag was going, and puts the picture back the way it was.</summary>
    public void CancelDrag()
    {
        CommitCalloutText();

        if (live is null) return;

        live = null;
        Notify(nameof(Current), nameof(Angle), nameof(AngleText));
        NotifySelection();
    }

    /// <summary>
    /// Takes back the last kept edit when it is still <paramref name="placed"/>, as if it had
    /// never been made. False when something else has been kept since.
    /// </summary>
    public bool RetractPlacement(PhotoState placed)
    {
        // Compared by reference, so only the very state that was placed is taken back.
        if (Open?.History is not { } history || !ReferenceEquals(history.Current, placed) || !history.Retract()) return false;

        live = null;
        textPending = false;
        restyling = null;
        selectedPasted = null;
        Changed();

        return true;
    }

    /// <summary>Keeps an edit and drops anything still being shown.</summary>
    public void Push(PhotoState next)
    {
        live = null;
        textPending = false;
        restyling = null;

        Open?.History?.Push(next);
        Changed();
    }

    private void Edit(Func<PhotoFrame, PhotoFrame> change)
    {
        CommitCalloutText();

        if (Committed is { } state) Push(state with { Frame = change(state.Frame) });
    }

    #region Adjustments

    /// <summary>The restyle that adjustments being dragged are kept under, since they belong to no mark.</summary>
    private static readonly Guid Adjusting = Guid.Empty;

    /// <summary>The adjustments of what is on the canvas.</summary>
    public PhotoAdjustments Adjustments => Current?.Adjustments ?? default;

    /// <summary>Shows the adjustments while their sliders are being dragged; <see cref="CommitAdjustments"/> keeps them.</summary>
    public void PreviewAdjustments(PhotoAdjustments value)
    {
        // A slider drag that is going on is carried on, not kept at every move. Any other edit
        // still being shown is kept first.
        if (restyling != Adjusting) CommitCalloutText();

        // Nothing to do when the value is what is shown already.
        if (Committed is not { } state || value == Adjustments) return;

        // Dragged back to the kept values, so the shown edit is dropped and leaves nothing to
        // undo.
        if (value == state.Adjustments)
        {
            live = null;
            restyling = null;
            Notify(nameof(Current));
        }
        else
        {
            Preview(state with { Adjustments = value });
            // Marks the shown edit as an adjustment, so CanUndo counts it and CommitCalloutText
            // keeps it as one step.
            restyling = Adjusting;
        }

        Notify(nameof(Adjustments), nameof(CanUndo));
    }

    /// <summary>Keeps what the sliders have been dragged to.</summary>
    public void CommitAdjustments()
    {
        // Only an adjustments drag is kept here. Other edits still being shown are left as they
        // are.
        if (restyling == Adjusting) CommitCalloutText();
    }

    /// <summary>Keeps the adjustments as they stand.</summary>
    public void SetAdjustments(PhotoAdjustments value)
    {
        CommitCalloutText();

        if (Committed is { } state && state.Adjustments != value)
            Push(state with { Adjustments = value });
    }

    /// <summary>Puts the picture back the way it was opened.</summary>
    public void ResetAdjustments() => SetAdjustments(default);

    #endregion

    #region Removing with models

    /// <summary>The loaded models, one for each tool, kept for the next use.</summary>
    private readonly Dictionary<PhotoAiTool, IPhotoRemover> removers = [];

    private bool aiBusy;
    private bool aiShutDown;
    private string? aiStatus;
    private string? aiError;
    private double? aiProgress;
    private PhotoAiTool lastTool;

    /// <summary>What downloads and loads the models; without it there is no removing.</summary>
    public IPhotoAi? Ai { get; init; }

    /// <summary>Whether a model is working.</summary>
    public bool IsAiBusy
    {
        get => aiBusy;
        private set
        {
            if (Set(ref aiBusy, value)) Notify(nameof(CanUseAi), nameof(CanRetryAi));
        }
    }

    /// <summary>Whether a removal can be started now.</summary>
    public bool CanUseAi => HasPicture && !aiBusy && Ai is not null;

    /// <summary>What the model is doing, shown while it works.</summary>
    public string? AiStatus
    {
        get => aiStatus;
        private set => Set(ref aiStatus, value);
    }

    /// <summary>How far a model download has got, null when there is none.</summary>
    public double? AiProgress
    {
        get => aiProgress;
        private set => Set(ref aiProgress, value);
    }

    /// <summary>Why the last removal failed, null when it did not.</summary>
    public string? AiError
    {
        get => aiError;
        private set
        {
            if (Set(ref aiError, value)) Notify(nameof(CanRetryAi));
        }
    }

    /// <summary>Whether the last removal failed and can be tried again.</summary>
    public bool CanRetryAi => aiError is not null && !aiBusy;

    /// <summary>Takes the background out of the picture, or out of the pasted picture that is selected.</summary>
    public Task RemoveBackgroundAsync() => Track(RunAiAsync(PhotoAiTool.RemoveBackground));

    /// <summary>Takes out the area marked with the brush.</summary>
    public Task ApplyAreaAsync() => Track(RunAiAsync(PhotoAiTool.RemoveArea));

    /// <summary>Hides the error of the last removal.</summary>
    public void DismissAiError() => AiError = null;

    /// <summary>Runs the last removal again.</summary>
    public Task RetryAiAsync() => lastTool != PhotoAiTool.RemoveBackground ? ApplyAreaAsync() : RemoveBackgroundAsync();

    private async Task RunAiAsync(PhotoAiTool tool)
    {
        if (aiBusy || aiShutDown || Ai is not { } ai || Committed is not { } state) return;

        byte[]? mask = null;
        Guid? target = ToolTarget?.Id;

        if (tool == PhotoAiTool.RemoveArea)
        {
            if (!HasAreaMask) return;

            // A copy is taken, so painting that goes on during the awaits does not change what the
            // model is given.
            mask = this.mask!.ToArray();
            // The mask is in the pixels of what it was painted on, which can differ from the
            // selection now.
            target = maskTarget;
        }

        // Kept as the from that Apply compares against. Null when the pasted target is gone, and
        // then nothing runs.
        PhotoPixels? pixels = target is { } id ? state.Pasted.FirstOrDefault(p => p.Id == id)?.Pixels : state.Pixels;
        if (pixels is null) return;

        // The count of Show calls when the work started. Apply keeps the result only while nothing
        // has been shown since, not even the same picture again.
        long shown = this.shown;
        lastTool = tool;
        AiError = null;
        IsAiBusy = true;
        AiStatus = Working(tool);

        try
        {
            DownloadProgress progress = new(this, tool);
            Result<string> model = await ai.DownloadAsync(tool, progress);
            // Reports already posted to the screen thread can still run after this. Done makes
            // them do nothing, so they cannot bring the progress back once the download is over.
            progress.Done = true;
            AiProgress = null;
            AiStatus = Working(tool);

            if (!model.Ok)
            {
                AiError = model.Error;
                return;
            }

            // Each tool's model is loaded once and kept until ShutDownAi.
            if (!removers.TryGetValue(tool, out IPhotoRemover? remover))
            {
                removers[tool] = remover = await ai.LoadAsync(tool, model.Value);

                // A shut-down during the load returns here. The model is already in removers, so
                // the finally below lets it go with the rest.
                if (aiShutDown) return;
            }

            byte[] result = await remover.RemoveAsync(pixels, mask);
            Apply(tool, shown, target, pixels, pixels with { Bgra = result });
        }
        catch (Exception ex)
        {
            Log($"Photo: {tool} failed: {ex}");
            AiError = (tool == PhotoAiTool.RemoveBackground ? "Couldn't remove the background: " : "Couldn't remove the area: ") + ex.Message;
        }
        finally
        {
            AiProgress = null;
            AiStatus = null;
            IsAiBusy = false;

            // While a model is working, ShutDownAi leaves disposing to this point, so the model in
            // use is not let go under it.
            if (aiShutDown) DisposeRemovers();
        }
    }

    /// <summary>Puts the result on the picture, unless the picture has changed underneath it since it started.</summary>
    private void Apply(PhotoAiTool tool, long shown, Guid? target, PhotoPixels from, PhotoPixels result)
    {
        CommitCalloutText();

        // The result is applied only when nothing was shown since and the pixels worked on are
        // still the very ones in the kept state, compared by reference. Any kept change to them in
        // between means the result is thrown away with a status note.
        bool applied = shown == this.shown && Committed is { } state && (target is { } id
            ? state.Pasted.FirstOrDefault(p => p.Id == id) is { } image && ReferenceEquals(image.Pixels, from) && ReplacePastedImagePixels(id, result)
            : ReferenceEquals(state.Pixels, from) && PushPixels(state, result));

        if (!applied)
            Status = (tool == PhotoAiTool.RemoveBackground ? "Remove background" : "Remove area") + " finished after the picture changed, so it was not applied.";
    }

    private bool PushPixels(PhotoState onto, PhotoPixels pixels)
    {
        Push(onto with { Pixels = pixels });
        return true;
    }

    private static string Working(PhotoAiTool tool) => tool != PhotoAiTool.RemoveBackground ? "Removing the area…" : "Removing the background…";

    private static string ModelName(PhotoAiTool tool) => tool != PhotoAiTool.RemoveBackground ? "the area removal model" : "the background removal model";

    /// <summary>Lets the models go, now or once the one working has finished.</summary>
    public void ShutDownAi()
    {
        // Set first, so a run that is going lets the models go when it ends.
        aiShutDown = true;

        if (!aiBusy) DisposeRemovers();
    }

    private void DisposeRemovers()
    {
        foreach (IPhotoRemover remover in removers.Values)
        {
            // Each one is let go on its own, so one failure does not keep the others.
            try
            {
                remover.Dispose();
            }
            catch (Exception ex)
            {
                Log($"Photo: letting a model go failed: {ex}");
            }
        }

        removers.Clear();
    }

    private void Post(Action action) => post(action);

    /// <summary>Shows how far a model download has got, on the screen thread, until it is done.</summary>
    private sealed class DownloadProgress(PhotoViewModel photo, PhotoAiTool tool) : IProgress<double>
    {
        public bool Done { get; set; }

        /// <summary>
        /// Report can come from another thread, so the change goes through post.
        /// </summary>
        public void Report(double value) => photo.Post(() =>
        {
            if (Done) return;

            photo.AiProgress = value;
            photo.AiStatus = "Downloading " + ModelName(tool) + " (first use only)…";
        });
    }

    #endregion

    #region Pasted images

    /// <summary>Pastes a picture file onto the open picture.</summary>
    public async Task<bool> AddPastedImageAsync(string path)
    {
        string? onto = open;
        if (onto is null) return false;

        if (!CanOpen(path))
        {
            ShowError("Photo pastes PNG, JPEG, WebP, BMP and GIF pictures, not " + Path.GetFileName(path) + ".");
            return false;
        }

        PhotoPixels pixels;

        try
        {
            pixels = await imaging.DecodeAsync(path);
        }
        catch (Exception ex)
        {
            Log($"Photo: could not read {path} to paste: {ex}");
            ShowError("Could not paste " + Path.GetFileName(path) + ": " + ex.Message);
            return false;
        }

        return AddPasted(onto, pixels);
    }

    private bool AddPasted(string onto, PhotoPixels pixels)
    {
        // Only while the picture is still the one asked for. A switch during the decode drops the
        // paste.
        if (open == onto) CommitCalloutText();

        if (open != onto || Committed is not { } state) return false;

        PhotoState next = state.Paste(pixels);
        selectedPasted = next.Pasted[^1].Id;
        Push(next);

        return true;
    }

    /// <summary>The pasted picture or mark that is selected alone.</summary>
    public PastedImage? SelectedPastedImage => selectedPasted is { } id ? Current?.Pasted.FirstOrDefault(p => p.Id == id) : null;

    /// <summary>Where the selected pasted picture is.</summary>
    public PastedPose? SelectedPastedPose => selectedPasted is { } id ? Current?.PoseOf(id) : null;

    /// <summary>Whether a pasted picture is selected alone.</summary>
    public bool HasSelectedPastedImage => SelectedPastedImage is not null;

    /// <summary>Selects the pasted picture under a point, or nothing when there is none.</summary>
    public bool SelectPastedAt(double x, double y)
    {
        CommitCalloutText();

        // The reach is in screen dips turned into picture units: 6 dips at a scale of 2 is 3.
        selectedPasted = Current?.PastedAt(x, y, ReachDips / Scale)?.Id;
        NotifySelection();

        return selectedPasted is not null;
    }

    /// <summary>Selects nothing.</summary>
    public void ClearPastedSelection()
    {
        CommitCalloutText();

        selectedPasted = null;
        NotifySelection();
    }

    /// <summary>Shows the selected pasted picture moved or sized while it is being dragged.</summary>
    public void PreviewPasted(PastedPose pose)
    {
        CommitCalloutText();

        if (Committed is not { } state || selectedPasted is not { } id || state.PoseOf(id) is not { } current) return;

        // Back at the kept pose, so the shown move is dropped.
        if (pose == current)
        {
            live = null;
            Notify(nameof(Current));
            NotifySelection();
            return;
        }

        Preview(state.Place(id, pose));
    }

    /// <summary>Takes the selected pasted pictures and marks off the picture.</summary>
    public void RemoveSelectedPastedImage()
    {
        CommitCalloutText();

        if (Committed is not { } state) return;

        IReadOnlyList<Guid> ids = SelectedIds;

        if (ids is { Count: > 0 })
            Push(state with { Pasted = [.. state.Pasted.Where(p => !ids.Contains(p.Id))] });
    }

    /// <summary>Puts the selected pasted picture on top of the others.</summary>
    public void BringSelectedToFront() => EditSelected((state, id) => state.BringToFront(id));

    /// <summary>Puts the selected pasted picture under the others.</summary>
    public void SendSelectedToBack() => EditSelected((state, id) => state.SendToBack(id));

    /// <summary>Gives a pasted picture new pixels, as an edit.</summary>
    public bool ReplacePastedImagePixels(Guid id, PhotoPixels pixels)
    {
        CommitCalloutText();

        if (Committed is not { } state || state.PoseOf(id) is null) return false;

        Push(state.WithPastedPixels(id, pixels));

        return true;
    }

    private void EditSelected(Func<PhotoState, Guid, PhotoState> change)
    {
        CommitCalloutText();

        if (Committed is not { } state || selectedPasted is not { } id || state.PoseOf(id) is null) return;

        PhotoState next = change(state, id);
        // The same state back means nothing changed, so no step is added.
        if (!ReferenceEquals(next, state)) Push(next);
    }

    private void NotifySelection()
    {
        Notify(nameof(SelectedPastedImage), nameof(SelectedPastedPose), nameof(HasSelectedPastedImage), nameof(SelectedIds), nameof(HasSelection), nameof(HasGroup), nameof(GroupPoses));
        NotifyMarks();
        KeepAreaMaskOnlyIfStillValid();
    }

    #endregion

    #region Selection

    private IReadOnlyList<Guid> selection = [];

    /// <summary>The one pasted picture or mark selected, null when none or several are.</summary>
    private Guid? selectedPasted
    {
        // Only when exactly one id is selected and still on the canvas.
        get => SelectedIds is [var only] ? only : null;
        set
        {
            // Selecting one drops the rest of a group.
            if (value is { } id) selection = [id];
            else selection = [];
        }
    }

    /// <summary>The selected pasted pictures and marks that are still on the picture.</summary>
    public IReadOnlyList<Guid> SelectedIds
    {
        get
        {
            if (Current is not { } state) return [];

            // Ids whose items are gone, by undo or removal, drop out here. The stored selection is
            // left as it is.
            return [.. selection.Where(id => state.Pasted.Any(p => p.Id == id))];
        }
    }

    /// <summary>Whether anything is selected.</summary>
    public bool HasSelection => SelectedIds.Count > 0;

    /// <summary>Whether more than one thing is selected.</summary>
    public bool HasGroup => SelectedIds.Count > 1;

    /// <summary>Where each of a selected group is.</summary>
    public IReadOnlyList<PastedPose> GroupPoses
    {
        get
        {
            if (!HasGroup) return [];

            // Each id came from SelectedIds, so it is on Current and has a pose.
            return [.. SelectedIds.Select(id => Current!.PoseOf(id)!.Value)];
        }
    }

    /// <summary>Adds the pasted picture under a point to the selection, or takes it out.</summary>
    public bool ToggleSelectionAt(double x, double y)
    {
        CommitCalloutText();

        // Only without a tool, so a click with a tool is left to that tool.
        if (tool != PhotoTool.None || Current?.PastedAt(x, y, ReachDips / Scale) is not { } hit) return false;

        IReadOnlyList<Guid> ids = SelectedIds;

        if (ids.Contains(hit.Id)) selection = [.. ids.Where(id => id != hit.Id)];
        else selection = [.. ids, hit.Id];

        NotifySelection();

        return true;
    }

    /// <summary>Selects what lies inside a dragged box, added to the selection when <paramref name="add"/>.</summary>
    public void SelectInMarquee(double x0, double y0, double x1, double y1, bool add)
    {
        if (tool != PhotoTool.None || Current is not { } state) return;

        // A box with no size counts as a click.
        if (x0 == x1 && y0 == y1)
        {
            if (add) ToggleSelectionAt(x0, y0);
            else SelectPastedAt(x0, y0);

            return;
        }

        CommitCalloutText();

        IReadOnlyList<Guid> inside = state.PastedIn(new PhotoRect(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0)));
        selection = add ? [.. SelectedIds.Union(inside)] : inside;
        NotifySelection();
    }

    /// <summary>Whether a point is on one of a selected group.</summary>
    public bool GroupAt(double x, double y) => HasGroup && Current?.PastedAt(x, y, ReachDips / Scale) is { } hit && SelectedIds.Contains(hit.Id);

    /// <summary>Shows the selected group moved while it is being dragged.</summary>
    public void PreviewGroupMove(double dx, double dy)
    {
        CommitCalloutText();

        if (Committed is not { } state) return;

        PhotoState moved = state.Moved(SelectedIds, dx, dy);

        // The same state back means nothing moved, and an earlier shown move is dropped.
        if (!ReferenceEquals(moved, state))
        {
            Preview(moved);
            return;
        }

        if (live is not null)
        {
            live = null;
            Notify(nameof(Current));
            NotifySelection();
        }
    }

    /// <summary>Lines a selected group up.</summary>
    public bool Align(PhotoAlign align)
    {
        CommitCalloutText();

        if (Committed is not { } state || !HasGroup) return false;

        PhotoState aligned = state.Aligned(SelectedIds, align);
        if (ReferenceEquals(aligned, state)) return false;

        Push(aligned);

        return true;
    }

    /// <summary>Crops the picture to what is selected.</summary>
    public bool CropToSelection()
    {
        CommitCalloutText();

        if (Committed is not { } state || SelectedIds is not { Count: > 0 } ids) return false;

        List<PhotoRect> boxes = ids.Select(state.PoseOf).OfType<PastedPose>().Select(p => p.Bounds).ToList();
        if (boxes.Count == 0) return false;

        var (width, height) = state.Frame.CanvasSize;
        var (x, w) = Fit(boxes.Min(b => b.X), boxes.Max(b => b.X + b.Width), width);
        var (y, h) = Fit(boxes.Min(b => b.Y), boxes.Max(b => b.Y + b.Height), height);
        PhotoRect crop = new(x, y, w, h);

        // The same crop adds no step.
        if (crop == state.Frame.Crop) return false;

        // The proportions are let go without the Aspect setter, which would push a crop of its
        // own. The crop follows the selection's box as it is.
        if (aspect != default)
        {
            aspect = default;
            Notify(nameof(Aspect));
        }

        Push(state with { Frame = state.Frame with { Crop = crop } });

        return true;

        // Kept on the canvas and at least a few pixels long.
        static (double Start, double Length) Fit(double lo, double hi, double max)
        {
            lo = Math.Clamp(lo, 0, max);
            hi = Math.Clamp(hi, 0, max);
            // From 50 to 52 on a side of 100 this gives (47, 8), centred on the box. From -5 to 20
            // it gives (0, 20). On a side shorter than 8, the whole side is used.
            double length = Math.Max(hi - lo, Math.Min(8, max));

            return (Math.Clamp((lo + hi - length) / 2, 0, max - length), length);
        }
    }

    /// <summary>Lets go of a dragged group: kept when it moved, otherwise a click that selects what is under it.</summary>
    public void ReleaseGroup(double x, double y, bool moved)
    {
        if (moved)
        {
            Commit();
            return;
        }

        CancelDrag();
        SelectPastedAt(x, y);
    }

    #endregion

    /// <summary>Whether there is an edit to take back, kept or still being shown.</summary>
    public bool CanUndo => Open?.History?.CanUndo == true || restyling is not null;

    /// <summary>Lets a step be redone, when the one before it was undone.</summary>
    public bool CanRedo => Open?.History?.CanRedo == true;

    /// <summary>Puts the picture back the way it was before the last thing that was done.</summary>
    public bool Undo() => Step(h => h.Undo());

    /// <summary>Does the edit that was undone again.</summary>
    public bool Redo() => Step(h => h.Redo());

    private bool Step(Func<EditHistory<PhotoState>, bool> step)
    {
        // A restyle still being shown is kept first, so undo takes it back as a step of its own.
        if (restyling is not null) CommitCalloutText();

        // Text being typed and not yet kept is dropped before the step.
        live = null;
        textPending = false;

        bool moved = Open?.History is { } history && step(history);
        Changed();

        return moved;
    }

    /// <summary>Whether any open picture, not only the one being looked at, has something to lose.</summary>
    public bool HasUnsavedPictures => pictures.Values.Any(p => p.History?.IsDirty == true);

    /// <summary>What to ask before quitting, naming what would be lost.</summary>
    public string UnsavedPicturesPrompt
    {
        get
        {
            List<string> names = pictures.Values.Where(p => p.History?.IsDirty == true).Select(p => p.Name).ToList();

            // The wording switches between a single name and a count.
            return (names.Count == 1 ? names[0] + " has" : $"{names.Count} pictures have")
                + " unsaved edits in Photo (" + string.Join(", ", names) + "). Quit and lose them?";
        }
    }

    /// <summary>Where and as what the edit is saved. Changing it changes the estimate, not the edit.</summary>
    public PhotoOutput Output
    {
        get => output;
        set
        {
            if (!Set(ref output, value)) return;

            Notify(nameof(JpegNote));
            Estimate();
        }
    }

    /// <summary>What to say while JPEG is the format, since it keeps no transparency.</summary>
    public string? JpegNote => output.Format == PhotoFormat.Jpeg ? "JPEG has no transparency: see-through parts become white." : null;

    /// <summary>How big the file would be as chosen, blank while the program does not know.</summary>
    public string? EstimatedSizeText
    {
        get => estimatedSizeText;
        private set => Set(ref estimatedSizeText, value);
    }

    /// <summary>What the program has been doing or failed to do, where the user can see it.</summary>
    public string? Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    /// <summary>Saves the picture in the chosen format, beside the original - or under a free numbered name when there is none.</summary>
    public async Task<bool> SaveAsync()
    {
        // A drag still being shown is kept first, so it is in the file.
        Commit();

        if (Open is not { History: { } history } picture) return false;

        // State and output are taken now, so edits or a format change during the awaits do not mix
        // into this file.
        PhotoState state = history.Current;
        PhotoOutput output = this.output;
        // A pasted picture has no file. It is saved in the pictures folder, under its SaveAs name
        // with the format's extension.
        string original = picture.Path ?? Path.Combine(Folder ?? "", picture.SaveAs + PhotoOutput.ExtensionOf(output.Format));
        string? saved = null;

        try
        {
            PhotoPixels pixels = await Task.Run(() => PhotoRender.Flatten(state, output));
            byte[] bytes = await imaging.EncodeAsync(pixels, output.Format, output.Quality);

            string directory = Path.GetDirectoryName(original)!;
            Directory.CreateDirectory(directory);
            // The bytes go first to a hidden file beside the target. The move is then a rename
            // within one folder, and a partly written file never has the picture's name.
            string temp = Path.Combine(directory, $".{Guid.NewGuid():N}.part");
            await File.WriteAllBytesAsync(temp, bytes);

            try
            {
                // The free name is chosen only after the bytes are written, so the check is made
                // as late as possible. File.Move fails when the name was taken meanwhile, and that
                // is reported like any other failure.
                saved = picture.Path is null ? NextFree(original) : PhotoSaveName.Next(original, output.Format, File.Exists);
                File.Move(temp, saved);
            }
            finally
            {
                // This runs when the move failed, so no temporary file is left behind.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        catch (Exception ex)
        {
            Log($"Photo: saving {picture.Name} failed: {ex}");
            ShowError("Could not save " + picture.Name + ": " + ex.Message);
            return false;
        }

        // History is marked saved only when no edit was kept during the save.
        if (ReferenceEquals(history.Current, state)) history.MarkSaved();
        Status = "Saved " + Path.GetFileName(saved);

        // Refresh lists only the pictures folder, so a file saved elsewhere is added by hand. It
        // is Kept so that Refresh does not drop it.
        if (!IsInFolder(saved))
            pictures[saved] = new(saved, saved, Path.GetFileName(saved)) { Kept = true, Time = time.GetLocalNow(), Order = ++order };

        Refresh();

        return true;
    }

    /// <summary>Puts the flattened picture on the clipboard.</summary>
    public async Task<bool> CopyAsync()
    {
        Commit();

        return Committed is { } state && await CopyPictureAsync(state) is not null;
    }

    /// <summary>
    /// Flattens <paramref name="state"/> and puts it on the clipboard, returning the clipboard's
    /// version afterwards so what the program itself put there can be told apart later. Null when
    /// it could not be done.
    /// </summary>
    private async Task<uint?> CopyPictureAsync(PhotoState state)
    {
        uint version;

        try
        {
            PhotoPixels pixels = await CopyPixelsAsync(state);
            version = await imaging.CopyToClipboardAsync(pixels);
        }
        catch (Exception ex)
        {
            Log($"Photo: copying failed: {ex}");
            ShowError("Could not copy the picture: " + ex.Message);
            return null;
        }

        Status = "Copied to the clipboard.";

        return version;
    }

    /// <summary>Flattens a state for the clipboard or a drag, off the screen thread.</summary>
    private Task<PhotoPixels> CopyPixelsAsync(PhotoState state) => Task.Run(() => PhotoRender.Flatten(state, output));

    /// <summary>The first numbered name beside <paramref name="path"/> that no file has.</summary>
    private static string NextFree(string path) => PhotoSaveName.Numbered(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path), Path.GetExtension(path)).First(p => !File.Exists(p));

    /// <summary>Whether a file is in the pictures folder, so <see cref="Refresh"/> lists it.</summary>
    private bool IsInFolder(string path)
    {
        string? folder = Folder;
        // GetDirectoryName has no trailing separator, so the folder's is trimmed before comparing.
        // Case is ignored, as for the picture keys.
        return folder is not null && string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Works out how big the picture would be the way it is set now, off the screen thread.</summary>
    private void Estimate()
    {
        if (estimating)
        {
            estimateAgain = true;
            return;
        }

        Track(EstimateAsync());
    }

    private async Task EstimateAsync()
    {
        // Only one estimate runs at a time. While this flag is up, Estimate sets estimateAgain
        // instead of starting a second one.
        estimating = true;

        try
        {
            do
            {
                // Cleared before the state is read. A change made during the work below then sends
                // the loop round again with the newer state.
                estimateAgain = false;

                if (Committed is not { } state)
                {
                    // Set through post, since after an await this may not run on the screen
                    // thread.
                    post(() => EstimatedSizeText = null);
                    return;
                }

                PhotoOutput output = this.output;
                string? text;

                try
                {
                    PhotoPixels pixels = await Task.Run(() => PhotoRender.Flatten(state, output));
                    byte[] bytes = await imaging.EncodeAsync(pixels, output.Format, output.Quality);
                    text = "About " + SizeText(bytes.LongLength);
                }
                catch (Exception ex)
                {
                    // A size that cannot be worked out is not shown, it does not go to the user as an error.
                    Log($"Photo: estimating the size failed: {ex}");
                    text = null;
                }

                // The result is dropped when a newer request came in meanwhile, so the text shown
                // is always for the latest request of this run.
                if (!estimateAgain) post(() => EstimatedSizeText = text);
            }
            while (estimateAgain);
        }
        finally
        {
            // This sits in finally, so a run that failed or returned early does not hold back
            // later estimates.
            estimating = false;
        }
    }

    /// <summary>
    /// Below 1 MiB the size is in whole KB, never under 1: 300 bytes gives 1 KB. 1,572,864 bytes
    /// gives 1.5 MB.
    /// </summary>
    private static string SizeText(long bytes) => bytes < 1024 * 1024 ? $"{Math.Max(1, Math.Round(bytes / 1024.0)):0} KB" : $"{bytes / (1024.0 * 1024):0.0} MB";

    /// <summary>What to ask before a picture leaves the strip and, for one that was saved, before its file goes too.</summary>
    public string DeletePrompt(PhotoStripItem item) => (item.Path is null ? "Remove " + item.Name + "? It was never saved." : "Delete " + item.Name + "? The file is deleted.")
        + (item.HasUnsavedEdits ? " Its unsaved edits are lost." : "");

    /// <summary>Takes a picture out of the list, and off disc when it was saved.</summary>
    public void Delete(PhotoStripItem item)
    {
        if (item.Path is not null)
        {
            try
            {
                // The file goes first. When that fails, the picture stays listed.
                File.Delete(item.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowError("Could not delete " + item.Name + ": " + ex.Message);
                return;
            }
        }

        pictures.Remove(item.Key);

        // The open picture was deleted, so the canvas empties.
        if (open == item.Key) Show(null);
        else Changed();
    }

    /// <summary>
    /// Orders the strip newest first. Equal times go by the order pictures were opened or pasted,
    /// newest first, then by name. Only a picture with no file carries its current pixels on its
    /// item.
    /// </summary>
    private void Changed()
    {
        // Items are replaced only where they differ, so the strip is not rebuilt while an edit is dragged.
        List<PhotoStripItem> wanted = pictures.Values
            .OrderByDescending(p => p.Time).ThenByDescending(p => p.Order)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new PhotoStripItem(p.Key, p.Path, p.Name, p.History?.IsDirty == true, p.Key == open, p.Path is null ? p.History?.Current.Pixels : null))
            .ToList();

        for (int i = 0; i < wanted.Count; i++)
        {
            if (i == Strip.Count) Strip.Add(wanted[i]);
            else if (Strip[i] != wanted[i]) Strip[i] = wanted[i];
        }

        while (Strip.Count > wanted.Count) Strip.RemoveAt(Strip.Count - 1);

        Notify(nameof(Current), nameof(HasPicture), nameof(SelectedItem), nameof(CanUndo), nameof(CanRedo), nameof(Angle), nameof(AngleText), nameof(HasUnsavedPictures), nameof(CanUseAi), nameof(Adjustments));

        NotifySelection();

        // Any change may change the size of the file, so it is estimated again.
        Estimate();
    }

    /// <summary>
    /// Adds work to what <see cref="PendingWork"/> waits for. The result is the work itself.
    /// </summary>
    private Task Track(Task work)
    {
        // A finished PendingWork is replaced rather than joined, so the chain does not grow with
        // every edit. Task.WhenAll fails when any task in it failed, so a waiter sees a failure
        // while that work is still part of the chain.
        PendingWork = PendingWork.IsCompleted ? work : Task.WhenAll(PendingWork, work);
        return work;
    }

    #region Hand-outs

    /// <summary>Where a dragged-out picture is written before it is handed to another program.</summary>
    public string DragFolder { get; init; } = Path.Combine(Path.GetTempPath(), "GenieTake", "Drag");

    /// <summary>
    /// Writes the open picture as a PNG for dragging into another program and returns its path,
    /// null when there is no picture or it failed. Older drag files are cleaned up.
    /// </summary>
    public async Task<string?> WriteDragFileAsync()
    {
        Commit();

        if (Open is not { History: not null } picture || Committed is not { } state) return null;

        try
        {
            PhotoPixels pixels = await CopyPixelsAsync(state);
            // A drag is always a PNG at 100, whatever the save format.
            byte[] bytes = await imaging.EncodeAsync(pixels, PhotoFormat.Png, 100);
            string file = PhotoDragFile.NewPath(DragFolder, time.GetUtcNow(), PhotoDragFile.NameFor(picture.Path, picture.SaveAs));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, bytes);

            // A failed clean-up is only logged, so the drag still gets its file.
            try { PhotoDragFile.Clean(DragFolder, 3, file); }
            catch (Exception ex) { Log($"Photo: cleaning up older drag files failed: {ex}"); }

            return file;
        }
        catch (Exception ex)
        {
            Log($"Photo: writing the picture to drag failed: {ex}");
            ShowError("Could not drag the picture: " + ex.Message);
            return null;
        }
    }

    #endregion

    #region Copy and paste

    /// <summary>How far a pasted copy is moved from the last one, in dips, so it is seen.</summary>
    public const double PasteOffset = 16;

    private IReadOnlyList<(PastedImage Image, PastedPose Pose)> copied = [];
    private uint copiedAt;
    private int pastes;
    private string? pastedOnto;

    /// <summary>Copies the picture, and remembers the selected marks and pasted pictures so pasting puts them back.</summary>
    public async Task<bool> CopyShortcutAsync()
    {
        Commit();
        CommitCalloutText();

        if (Committed is not { } state) return false;

        // Taken before the awaits, so it belongs to state.
        IReadOnlyList<Guid> ids = SelectedIds;

        if (await CopyPictureAsync(state) is not { } version) return false;

        // With nothing selected, the remembered marks stay. Their clipboard version no longer
        // matches, though, so a paste reads the clipboard instead.
        if (ids.Count > 0)
        {
            copied = [.. state.Pasted.Where(p => ids.Contains(p.Id)).Select(p => (p, state.PoseOf(p.Id)!.Value))];
            // The version this copy left on the clipboard. A later copy by any program changes it.
            copiedAt = version;
            pastes = 0;
        }

        return true;
    }

    /// <summary>Whether the clipboard still holds what was copied with the marks.</summary>
    private bool CopiedMarksAreNewest => copied.Count > 0 && imaging.ClipboardVersion == copiedAt;

    private bool PasteMarks()
    {
        CommitCalloutText();

        if (Committed is not { } state) return false;

        // The offset counts up again from the start on each new picture.
        if (pastedOnto != open)
        {
            pastedOnto = open;
            pastes = 0;
        }

        // 16 dips are turned into picture units, at least one. At a scale of 2 each paste moves 8
        // more, so the third is 24 off the copy.
        double offset = Math.Max(1, PasteOffset / Scale) * ++pastes;
        List<PastedPose> poses = copied.Select(c => c.Pose.Moved(offset, offset)).ToList();
        // The copies are then moved as one so they lie in the crop.
        var (dx, dy) = IntoArea(poses.Select(p => p.Bounds).ToList(), state.Frame.Crop);
        // New ids make each paste a separate set of items.
        List<PastedImage> pasted = copied.Select((c, i) => c.Image with { Id = Guid.NewGuid(), Placement = state.Frame.PlacementOf(poses[i].Moved(dx, dy)) }).ToList();

        // With a tool out the copies are not selected, so clicks stay with the tool.
        if (tool == PhotoTool.None) selection = [.. pasted.Select(p => p.Id)];
        else selection = [];

        Push(state with { Pasted = [.. state.Pasted, .. pasted] });

        return true;
    }

    /// <summary>How far to move boxes so they lie inside an area, or are centred on it when they are bigger.</summary>
    private static (double X, double Y) IntoArea(IReadOnlyList<PhotoRect> boxes, PhotoRect area)
    {
        double left = boxes.Min(b => b.X);
        double top = boxes.Min(b => b.Y);
        double right = boxes.Max(b => b.X + b.Width);
        double bottom = boxes.Max(b => b.Y + b.Height);

        // A run shorter than the area moves in by the least amount: 90..110 into 0..100 moves by
        // -10. A run at least as long is centred: -10..130 into 0..100 also moves by -10, to span
        // -20..120.
        return (Shift(left, right, area.X, area.X + area.Width), Shift(top, bottom, area.Y, area.Y + area.Height));

        static double Shift(double lo, double hi, double areaLo, double areaHi) =>
            !(hi - lo >= areaHi - areaLo) ? Math.Max(areaLo - lo, Math.Min(0, areaHi - hi)) : (areaLo + areaHi - lo - hi) / 2;
    }

    #endregion

    #region Marks

    public const double MinMarkSize = 8;
    public const double MaxMarkSize = 400;

    /// <summary>How near a click has to be to a mark to hit it, in dips.</summary>
    private const double ReachDips = 6;

    private const string CalloutPlaceholder = "Text";

    private PhotoColor numberFill = PhotoColor.Blue;
    private PhotoColor numberOutline = PhotoColor.White;
    private PhotoColor calloutFill = PhotoColor.White;
    private PhotoColor calloutInk = PhotoColor.Black;
    private CalloutShape calloutShape;
    private bool textPending;

    /// <summary>When an edit of an existing mark is being shown, which one; the next restyle of that mark carries on that edit.</summary>
    private Guid? restyling;

    /// <summary>Draws the marks into pixels.</summary>
    public IPhotoMarkRenderer? MarkRenderer { get; init; }

    /// <summary>The way the selected callout's line goes back to its point.</summary>
    public CalloutShape CalloutShape
    {
        get => SelectedMark is { Kind: PhotoMarkKind.Callout } m ? m.Shape : calloutShape;
        set => Restyle(PhotoMarkKind.Callout, ref calloutShape, value, m => m with { Shape = value });
    }

    /// <summary>Raised when a callout has been put on, so its words can be typed.</summary>
    public event Action? CalloutPlaced;

    /// <summary>What the next numbered mark will be.</summary>
    public int NextNumber => Current?.NextNumber ?? 1;

    /// <summary>What the next number will be, shown on the tool's options.</summary>
    public string NextNumberText => $"Next: {NextNumber}";

    private PhotoMark? SelectedMark => SelectedPastedImage?.Mark;

    /// <summary>Whether the selected item is a callout.</summary>
    public bool HasSelectedCallout => SelectedMark is { Kind: PhotoMarkKind.Callout };

    /// <summary>The words of the selected callout, null when no callout is selected.</summary>
    public string? CalloutText => SelectedMark is { Kind: PhotoMarkKind.Callout } m ? m.Text : null;

    /// <summary>Whether the colours of a number are what would change: the tool while there is one, or the selected number.</summary>
    public bool ShowsNumberOptions => tool == PhotoTool.Number || SelectedMark?.Kind == PhotoMarkKind.Number;

    /// <summary>Whether the colours of a callout are what would change: the tool while there is one, or the selected callout.</summary>
    public bool ShowsCalloutOptions => tool == PhotoTool.Callout || HasSelectedCallout;

    /// <summary>The circle of a new number, and of the selected one when it is one.</summary>
    public PhotoColor NumberFill
    {
        get => SelectedMark is { Kind: PhotoMarkKind.Number } m ? m.Fill : numberFill;
        set => Restyle(PhotoMarkKind.Number, ref numberFill, value, m => m with { Fill = value, Ink = DigitsOn(value) });
    }

    /// <summary>The ring around a number, so one over a dark part of the picture still has an edge.</summary>
    public PhotoColor NumberOutline
    {
        get => SelectedMark is { Kind: PhotoMarkKind.Number } m ? m.Outline : numberOutline;
        set => Restyle(PhotoMarkKind.Number, ref numberOutline, value, m => m with { Outline = value });
    }

    /// <summary>The fill of a new callout, and of the selected one when it is one.</summary>
    public PhotoColor CalloutFill
    {
        get => SelectedMark is { Kind: PhotoMarkKind.Callout } m ? m.Fill : calloutFill;
        set => Restyle(PhotoMarkKind.Callout, ref calloutFill, value, m => m with { Fill = value });
    }

    /// <summary>The ink of a new callout, and of the selected one when it is one - the words and the line.</summary>
    public PhotoColor CalloutInk
    {
        get => SelectedMark is { Kind: PhotoMarkKind.Callout } m ? m.Ink : calloutInk;
        set => Restyle(PhotoMarkKind.Callout, ref calloutInk, value, m => m with { Ink = value, Outline = value });
    }

    /// <summary>Puts the next number where it was pressed, in the current colours, unless a mark there is selected instead.</summary>
    public bool PlaceNumberAt(double x, double y)
    {
        // A press on a mark selects it instead of placing a number.
        if (SelectMarkAt(x, y) || Committed is not { } state) return false;

        // The number is 2.2% of the shorter side, at least 14: 1920×1080 gives 24.
        double size = Math.Max(14, Math.Round(Math.Min(state.Pixels.Width, state.Pixels.Height) * 0.022));
        return Place(state, PhotoMark.NumberMark(state.NextNumber, size, numberFill, numberOutline, DigitsOn(numberFill)), x, y);
    }

    /// <summary>
    /// Selects the mark under a point so it can be changed. Returns whether there was one: false
    /// means the tool is to be used at that point.
    /// </summary>
    public bool SelectMarkAt(double x, double y)
    {
        CommitCalloutText();

        if (Committed?.MarkAt(x, y, ReachDips / Scale, true) is not { } hit) return false;

        selectedPasted = hit.Id;
        NotifySelection();

        return true;
    }

    /// <summary>Puts a callout on: its tip at one point and its words at the other.</summary>
    public bool PlaceCallout(double tipX, double tipY, double x, double y)
    {
        CommitCalloutText();

        if (Committed is not { } state) return false;

        // The callout is 3% of the shorter side, at least 16: 1920×1080 gives 32.
        double size = Math.Max(16, Math.Round(Math.Min(state.Pixels.Width, state.Pixels.Height) * 0.03));
        // The tip is kept relative to the words.
        PhotoMark mark = PhotoMark.CalloutMark(CalloutPlaceholder, size, calloutFill, calloutInk, calloutInk, tipX - x, tipY - y, calloutShape);

        if (!Place(state, mark, x, y)) return false;

        // Raised only after the callout is kept, so its words are typed onto it.
        CalloutPlaced?.Invoke();

        return true;
    }

    private bool Place(PhotoState state, PhotoMark mark, double x, double y)
    {
        // Without a renderer, or when drawing fails, nothing is placed.
        if (Draw(mark) is not { } drawing) return false;

        PhotoState next = state.AddMark(mark, drawing.Pixels, x, y, (drawing.AnchorX, drawing.AnchorY));
        // The new mark is the last pasted item, and it is selected.
        selectedPasted = next.Pasted[^1].Id;
        Push(next);

        return true;
    }

    /// <summary>Shows the words of the selected callout or text while they are typed; <see cref="CommitCalloutText"/> keeps them.</summary>
    public void PreviewCalloutText(string text)
    {
        // A restyle still being shown is kept first, so typing starts from it.
        if (restyling is not null && !textPending) CommitCalloutText();

        // While typing goes on, each keystroke builds on the shown text. Otherwise it builds on
        // the kept state.
        PhotoState? state = textPending ? Current : Committed;
        if (state is null || selectedPasted is not { } id
            || state.Pasted.FirstOrDefault(p => p.Id == id)?.Mark is not { Kind: PhotoMarkKind.Callout or PhotoMarkKind.Text } mark) return;

        PhotoMark edited = mark with { Text = Lines(text) };

        // Typed back to the kept words, so there is nothing to keep.
        if (edited == CommittedMark(id))
        {
            DropPending();
            return;
        }

        if (Draw(edited) is not { } drawing) return;

        Preview(state.WithMark(id, edited, drawing.Pixels, (drawing.AnchorX, drawing.AnchorY)));
        textPending = true;
    }

    /// <summary>Keeps the text being typed or the restyle being shown as one edit.</summary>
    public void CommitCalloutText()
    {
        if (!textPending && restyling is null) return;

        textPending = false;
        restyling = null;
        Commit();
    }

    /// <summary>Puts back the words as they were, for when the editor is left with Escape.</summary>
    public void CancelCalloutText()
    {
        if (textPending) DropPending();
    }

    private PhotoMark? CommittedMark(Guid id) => Committed?.Pasted.FirstOrDefault(p => p.Id == id)?.Mark;

    private void DropPending()
    {
        live = null;
        textPending = false;
        restyling = null;
        Notify(nameof(Current), nameof(CanUndo));
        NotifySelection();
    }

    /// <summary>Keeps an edit still being shown, unless it is a restyle of the selected mark, which the next restyle carries on.</summary>
    private void CommitOtherEdits()
    {
        // A restyle of the selected mark is left shown. Text being typed, or a restyle of another
        // mark, is kept first.
        if (!textPending && restyling is not null && restyling != selectedPasted) CommitCalloutText();
    }

    /// <summary>Makes the selected mark smaller or bigger by steps of wheel clicks.</summary>
    public bool StepMarkSize(int steps)
    {
        // A restyle of the selected mark is carried on, so a run of wheel clicks is one step to
        // undo.
        CommitOtherEdits();

        if (steps == 0 || SelectedMark is not { } mark) return false;

        if (mark.IsDrawn)
        {
            // About an eighth a click and at least a pixel, between the thinnest and thickest line.
            double thickness = mark.Thickness;

            // A thickness of 4 goes up by 1 a click, since Math.Round of 0.5 is 0 and the floor of
            // 1 holds. A thickness of 24 goes up by 3.
            for (int i = 0; i < Math.Abs(steps); i++)
                thickness = Math.Clamp(thickness + Math.Sign(steps) * Math.Max(1.0, Math.Round(thickness / 8)), MinThickness, MaxThickness);

            return thickness != mark.Thickness && Redraw(mark with { Thickness = thickness });
        }

        double size = mark.FontSize;

        // Font sizes step by at least 2: 16 goes to 18, and 40 to 45.
        for (int i = 0; i < Math.Abs(steps); i++)
            size = Math.Clamp(size + Math.Sign(steps) * Math.Max(2.0, Math.Round(size / 8)), MinMarkSize, MaxMarkSize);

        return size != mark.FontSize && Redraw(mark with { FontSize = size });
    }

    /// <summary>
    /// Keeps a chosen style as the one marks are started with, and puts it on the selected mark
    /// of that kind - shown, not yet kept, so a run of changes is one step to undo.
    /// </summary>
    private void Restyle<T>(PhotoMarkKind kind, ref T chosen, T value, Func<PhotoMark, PhotoMark> change)
    {
        // A pending edit of something else is kept, but a restyle of this mark carries on, so a
        // run of changes is one undo step.
        CommitOtherEdits();

        // Kept for new marks even when no mark of that kind is selected.
        chosen = value;

        if (SelectedMark is { Kind: var currentKind } mark && currentKind == kind) Redraw(change(mark));

        NotifyMarks();
        ToolSettingsMayHaveChanged();
    }

    /// <summary>Shows a changed mark, under the same id so it stays the same item.</summary>
    private bool Redraw(PhotoMark mark)
    {
        // Back where it was, there is nothing to keep.
        if (selectedPasted is { } id && mark == CommittedMark(id))
        {
            DropPending();
            return true;
        }

        // Built on Current, so it carries on a restyle already shown.
        if (Current is not { } state || selectedPasted is not { } moved || Draw(mark) is not { } drawing) return false;

        PhotoState next = state.WithMark(moved, mark, drawing.Pixels, (drawing.AnchorX, drawing.AnchorY));
        // The same state back means nothing changed.
        if (ReferenceEquals(next, state)) return false;

        Preview(next);
        // The next restyle of this mark carries on from here.
        restyling = moved;
        Notify(nameof(CanUndo));

        return true;
    }

    /// <summary>The colour a digit of that fill is drawn in.</summary>
    private static PhotoColor DigitsOn(PhotoColor fill) => fill.Contrasting;

    /// <summary>
    /// Draws a mark with the renderer. Null when there is none or drawing fails, which is shown
    /// to the user unless <paramref name="quiet"/>.
    /// </summary>
    private MarkDrawing? Draw(PhotoMark mark, bool quiet = false)
    {
        if (MarkRenderer is not { } renderer) return null;

        try
        {
            return renderer.Render(mark);
        }
        catch (Exception ex)
        {
            Log($"Photo: drawing a {mark.Kind} mark failed: {ex}");
            if (!quiet) ShowError("Could not draw the " + mark.Kind.ToString().ToLowerInvariant() + ": " + ex.Message);
            return null;
        }
    }

    private void NotifyMarks() => Notify(
        nameof(NextNumber), nameof(NextNumberText),
        nameof(HasSelectedCallout), nameof(CalloutText), nameof(ShowsNumberOptions), nameof(ShowsCalloutOptions),
        nameof(NumberFill), nameof(NumberOutline), nameof(CalloutFill), nameof(CalloutInk), nameof(CalloutShape),
        nameof(HasSelectedText), nameof(MarkText), nameof(ShowsTextOptions),
        nameof(TextFont), nameof(TextSize), nameof(TextInk), nameof(TextFill), nameof(TextBackground), nameof(TextBold), nameof(TextItalic), nameof(TextUnderline), nameof(TextAlign), nameof(TextEffect),
        nameof(ShowsShapeOptions), nameof(ShapeInk), nameof(ShapeThickness), nameof(ShowsShapeFill), nameof(ShapeFill), nameof(ShowsArrowStyle), nameof(ArrowStyle));

    /// <summary>The selected pasted picture that is not a mark, which the brush, blur and removal work on.</summary>
    private PastedImage? ToolTarget => SelectedPastedImage is { Mark: null } image ? image : null;

    #endregion

    #region Shapes

    /// <summary>How thick a pen stroke, a highlighter, an arrow or a shape can be.</summary>
    public const double MinThickness = 1;
    public const double MaxThickness = 100;

    /// <summary>How far a drag has to go, in dips, before it draws a shape rather than being a click.</summary>
    private const double ClickDips = 3;

    /// <summary>The ink, thickness and fill each drawn kind starts with; no thickness means one worked out from the picture.</summary>
    private readonly Dictionary<PhotoMarkKind, (PhotoColor Ink, double? Thickness, PhotoColor? Fill)> drawStyle = new()
    {
        [PhotoMarkKind.Pen] = (PhotoColor.Red, null, null),
        [PhotoMarkKind.Highlighter] = (PhotoColor.Yellow, null, null),
        [PhotoMarkKind.Arrow] = (PhotoColor.Red, null, null),
        [PhotoMarkKind.Rectangle] = (PhotoColor.Red, null, null),
        [PhotoMarkKind.Ellipse] = (PhotoColor.Red, null, null),
    };

    private ArrowStyle arrowStyle;

    /// <summary>The drawn kind the shape options are about: the selected drawn mark, else the tool.</summary>
    private PhotoMarkKind? ShapeKind => SelectedMark is { IsDrawn: true } m ? m.Kind : DrawnKindOf(tool);

    private static PhotoMarkKind? DrawnKindOf(PhotoTool tool) => tool switch
    {
        PhotoTool.Pen => PhotoMarkKind.Pen,
        PhotoTool.Highlighter => PhotoMarkKind.Highlighter,
        PhotoTool.Arrow => PhotoMarkKind.Arrow,
        PhotoTool.Rectangle => PhotoMarkKind.Rectangle,
        PhotoTool.Ellipse => PhotoMarkKind.Ellipse,
        _ => null,
    };

    /// <summary>Whether the options of a drawn mark are shown.</summary>
    public bool ShowsShapeOptions => ShapeKind is not null;

    /// <summary>The ink of a new drawn mark, and of the selected one.</summary>
    public PhotoColor ShapeInk
    {
        get => SelectedMark is { IsDrawn: true } m ? m.Ink : ShapeKind is { } kind ? drawStyle[kind].Ink : PhotoColor.Red;
        // A drawn mark's ink is its fill and outline too.
        set => RestyleDrawn(style => style with { Ink = value }, m => m with { Fill = value, Outline = value, Ink = value });
    }

    /// <summary>Whether the drawn kind has a fill: rectangles and ellipses.</summary>
    public bool ShowsShapeFill => ShapeKind is PhotoMarkKind.Rectangle or PhotoMarkKind.Ellipse;

    /// <summary>The fill of a new rectangle or ellipse, and of the selected one; null for none.</summary>
    public PhotoColor? ShapeFill
    {
        get => !ShowsShapeFill ? null : SelectedMark is { IsDrawn: true } m ? m.ShapeFill : drawStyle[ShapeKind!.Value].Fill;
        set
        {
            // Ignored for kinds that have no fill.
            if (ShowsShapeFill) RestyleDrawn(style => style with { Fill = value }, m => m with { ShapeFill = value });
        }
    }

    /// <summary>Whether the drawn kind is an arrow.</summary>
    public bool ShowsArrowStyle => ShapeKind == PhotoMarkKind.Arrow;

    /// <summary>The heads of a new arrow, and of the selected one.</summary>
    public ArrowStyle ArrowStyle
    {
        get => !ShowsArrowStyle ? default : SelectedMark is { IsDrawn: true } m ? m.ArrowStyle : arrowStyle;
        set
        {
            if (!ShowsArrowStyle) return;

            arrowStyle = value;
            // Arrow heads are kept outside drawStyle, which stays as it is.
            RestyleDrawn(style => style, m => m with { ArrowStyle = value });
        }
    }

    /// <summary>The thickness of a new drawn mark, and of the selected one.</summary>
    public double ShapeThickness
    {
        get => SelectedMark is { IsDrawn: true } m ? m.Thickness : ShapeKind is { } kind ? ThicknessFor(kind) : 4;
        set
        {
            double thickness = Math.Clamp(value, MinThickness, MaxThickness);
            RestyleDrawn(style => style with { Thickness = thickness }, m => m with { Thickness = thickness });
        }
    }

    /// <summary>
    /// Draws a shape of the current tool along the points. <paramref name="constrained"/> keeps an
    /// arrow to steps of 45 degrees and a rectangle or ellipse square.
    /// </summary>
    public bool PlaceShape(IReadOnlyList<(double X, double Y)> points, bool constrained = false)
    {
        CommitCalloutText();

        if (DrawnKindOf(tool) is not { } kind || Committed is not { } state || points.Count < 2) return false;

        // Constrained, only the first and last points are kept, with the last one moved.
        if (constrained) points = [points[0], ConstrainedEnd(kind, points[0], points[^1])];

        // Every point lying within ClickDips screen dips of the first makes a click, and no shape
        // is drawn. At a scale of 2 that is 1.5 picture units.
        if (points.All(p => Math.Abs(p.X - points[0].X) < ClickDips / Scale && Math.Abs(p.Y - points[0].Y) < ClickDips / Scale)) return false;

        PhotoMark mark = PhotoMark.Drawn(kind, points, drawStyle[kind].Ink, ThicknessFor(kind)) with
        {
            ShapeFill = drawStyle[kind].Fill,
            ArrowStyle = kind == PhotoMarkKind.Arrow ? arrowStyle : default,
        };

        if (Draw(mark) is not { } drawing) return false;

        PhotoState next = state.AddMark(mark, drawing.Pixels, points[0].X, points[0].Y, (drawing.AnchorX, drawing.AnchorY));
        // The new drawn mark is not selected, so the shape options go on speaking for the tool.
        selectedPasted = null;
        Push(next);

        return true;
    }

    private static (double X, double Y) ConstrainedEnd(PhotoMarkKind kind, (double X, double Y) start, (double X, double Y) end) => kind switch
    {
        PhotoMarkKind.Arrow => ShapeConstraint.Snap45(start, end),
        PhotoMarkKind.Rectangle or PhotoMarkKind.Ellipse => ShapeConstraint.Square(start, end),
        _ => end,
    };

    /// <summary>
    /// A thickness kept in drawStyle wins. Null means one worked out from the kept picture.
    /// </summary>
    private double ThicknessFor(PhotoMarkKind kind) =>
        drawStyle[kind].Thickness ?? (Committed is { } state ? AutoThickness(kind, state.Pixels.Width, state.Pixels.Height) : AutoThickness(kind, 0, 0));

    /// <summary>The thickness a drawn mark starts with on a picture of that size.</summary>
    public static double AutoThickness(PhotoMarkKind kind, int width, int height)
    {
        int side = Math.Min(width, height);

        // On a 1920×1080 picture a highlighter starts at 32 and the other kinds at 5. With no
        // picture, the start is 12 and 3.
        return Math.Clamp(kind == PhotoMarkKind.Highlighter ? Math.Max(12, Math.Round(side * 0.03)) : Math.Max(3, Math.Round(side * 0.005)), MinThickness, MaxThickness);
    }

    private void RestyleDrawn(Func<(PhotoColor Ink, double? Thickness, PhotoColor? Fill), (PhotoColor Ink, double? Thickness, PhotoColor? Fill)> style, Func<PhotoMark, PhotoMark> change)
    {
        CommitOtherEdits();

        if (ShapeKind is not { } kind) return;

        drawStyle[kind] = style(drawStyle[kind]);

        if (SelectedMark is { IsDrawn: true } mark) Redraw(change(mark));

        NotifyMarks();
        ToolSettingsMayHaveChanged();
    }

    #endregion

    #region Text

    private const string TextPlaceholder = "Text";

    private string textFont = TextFonts[0];
    private double? textSize;
    private PhotoColor textInk = PhotoColor.Red;
    private PhotoColor textFill = PhotoColor.White;
    private bool textBackground;
    private bool textBold;
    private bool textItalic;
    private bool textUnderline;
    private TextAlign textAlign;
    private TextEffect textEffect;

    /// <summary>The fonts text can be set in.</summary>
    public static IReadOnlyList<string> TextFonts { get; } = ["Segoe UI", "Arial", "Calibri", "Consolas", "Georgia", "Times New Roman", "Comic Sans MS", "Impact"];

    /// <summary>Raised when a new text has been put on, so its words can be typed.</summary>
    public event Action? TextPlaced;

    /// <summary>Raised when an existing text is opened for typing.</summary>
    public event Action? TextEditStarted;

    /// <summary>Whether the selected item has words: a callout or a text.</summary>
    public bool HasSelectedText => SelectedMark is { Kind: PhotoMarkKind.Callout or PhotoMarkKind.Text };

    /// <summary>The words of the selected callout or text.</summary>
    public string? MarkText => HasSelectedText ? SelectedMark!.Text : null;

    /// <summary>Whether the text options are shown: the tool while there is one, or the selected text.</summary>
    public bool ShowsTextOptions => tool == PhotoTool.Text || SelectedMark?.Kind == PhotoMarkKind.Text;

    private PhotoMark? SelectedTextItem => SelectedMark is { Kind: PhotoMarkKind.Text } m ? m : null;

    public string TextFont
    {
        get => SelectedTextItem?.FontFamily ?? textFont;
        set => Restyle(PhotoMarkKind.Text, ref textFont, value, m => m with { FontFamily = value });
    }

    public double TextSize
    {
        // 24 while there is no picture.
        get => SelectedTextItem is { } m ? m.FontSize : textSize ?? (Committed is { } state ? AutoTextSize(state.Pixels.Width, state.Pixels.Height) : 24);
        set
        {
            double size = Math.Clamp(value, MinMarkSize, MaxMarkSize);
            Restyle<double?>(PhotoMarkKind.Text, ref textSize, size, m => m with { FontSize = size });
        }
    }

    public PhotoColor TextInk
    {
        get => SelectedTextItem?.Ink ?? textInk;
        set => Restyle(PhotoMarkKind.Text, ref textInk, value, m => m with { Ink = value });
    }

    public PhotoColor TextFill
    {
        get => SelectedTextItem?.Fill ?? textFill;
        set => Restyle(PhotoMarkKind.Text, ref textFill, value, m => m with { Fill = value, Outline = value });
    }

    public bool TextBackground
    {
        get => SelectedTextItem is { } m ? !m.NoFill : textBackground;
        set => Restyle(PhotoMarkKind.Text, ref textBackground, value, m => m with { NoFill = !value });
    }

    public bool TextBold
    {
        get => SelectedTextItem?.Bold ?? textBold;
        set => Restyle(PhotoMarkKind.Text, ref textBold, value, m => m with { Bold = value });
    }

    public bool TextItalic
    {
        get => SelectedTextItem?.Italic ?? textItalic;
        set => Restyle(PhotoMarkKind.Text, ref textItalic, value, m => m with { Italic = value });
    }

    public bool TextUnderline
    {
        get => SelectedTextItem?.Underline ?? textUnderline;
        set => Restyle(PhotoMarkKind.Text, ref textUnderline, value, m => m with { Underline = value });
    }

    public TextAlign TextAlign
    {
        get => SelectedTextItem?.Align ?? textAlign;
        set => Restyle(PhotoMarkKind.Text, ref textAlign, value, m => m with { Align = value });
    }

    public TextEffect TextEffect
    {
        get => SelectedTextItem?.Effect ?? textEffect;
        set => Restyle(PhotoMarkKind.Text, ref textEffect, value, m => m with { Effect = value });
    }

    /// <summary>Opens the text under a point for typing, with no tool or the text tool.</summary>
    public bool EditTextAt(double x, double y)
    {
        if (tool is not (PhotoTool.None or PhotoTool.Text)
            || !(tool == PhotoTool.Text ? SelectMarkAt(x, y) : SelectPastedAt(x, y)) || SelectedTextItem is not { } item) return false;

        // A text still holding its placeholder was never typed into, so it counts as just placed.
        if (item.Text == TextPlaceholder) TextPlaced?.Invoke();
        else TextEditStarted?.Invoke();

        return true;
    }

    /// <summary>Puts a new text where it was pressed, unless a mark there is selected instead or a selected text is let go.</summary>
    public bool PlaceTextAt(double x, double y)
    {
        if (SelectMarkAt(x, y)) return false;

        // A press beside a selected text lets it go instead of placing another.
        if (SelectedMark is { Kind: PhotoMarkKind.Text })
        {
            ClearPastedSelection();
            return false;
        }

        if (Committed is not { } state || !Place(state, NewText(state, TextPlaceholder), x, y)) return false;

        TextPlaced?.Invoke();

        return true;
    }

    private async Task<bool> PasteTextAsync(string? onto)
    {
        string? text;

        try
        {
            text = await imaging.ReadClipboardTextAsync();
        }
        catch (Exception ex)
        {
            Log($"Photo: reading text on the clipboard failed: {ex}");
            ShowError("Could not read the text on the clipboard: " + ex.Message);
            return false;
        }

        text = text is null ? null : Lines(text).Trim();

        if (string.IsNullOrEmpty(text))
        {
            ShowError("There is no picture or text on the clipboard to paste.");
            return false;
        }

        // Checked after reading, so an empty clipboard gets its own message first.
        if (onto is null)
        {
            ShowError("Open a picture first, then paste the text onto it.");
            return false;
        }

        if (open == onto) CommitCalloutText();

        if (open != onto || Committed is not { } state) return false;

        PhotoRect area = state.Frame.Crop;
        PhotoMark mark = NewText(state, text);
        MarkDrawing drawing;

        // The text is made smaller until it fits in the crop, down to the smallest size.
        while (true)
        {
            // While the size can still go down, drawing errors are not shown. Only a failure at
            // the smallest size is reported.
            MarkDrawing? drawn = Draw(mark, mark.FontSize > MinMarkSize);
            // A failed drawing halves the size on the next try.
            double fit = drawn is null ? 0.5 : Math.Min(area.Width / drawn.Pixels.Width, area.Height / drawn.Pixels.Height);

            if (drawn is not null && (fit >= 1 || mark.FontSize <= MinMarkSize))
            {
                drawing = drawn;
                break;
            }

            if (mark.FontSize <= MinMarkSize) return false;

            // The size always shrinks by at least one, so the loop ends: 40 at a fit of 0.6 goes
            // to 24, and at 0.99 to 39.
            mark = mark with { FontSize = Math.Max(MinMarkSize, Math.Min(mark.FontSize - 1, Math.Floor(mark.FontSize * fit))) };
        }

        // Centres the drawing in the crop. A mark is placed by its anchor, so half the drawing is
        // taken off and the anchor added back. A crop 1000 wide from 0, with a drawing 200 wide
        // anchored at 10, gives x = 410.
        double x = area.X + area.Width / 2 - drawing.Pixels.Width / 2.0 + drawing.AnchorX;
        double y = area.Y + area.Height / 2 - drawing.Pixels.Height / 2.0 + drawing.AnchorY;
        PhotoState next = state.AddMark(mark, drawing.Pixels, x, y, (drawing.AnchorX, drawing.AnchorY));
        selectedPasted = next.Pasted[^1].Id;
        Push(next);

        return true;
    }

    private PhotoMark NewText(PhotoState state, string text) =>
        PhotoMark.TextMark(text, textSize ?? AutoTextSize(state.Pixels.Width, state.Pixels.Height), textFont, textInk, textFill, !textBackground)
        with { Bold = textBold, Italic = textItalic, Underline = textUnderline, Align = textAlign, Effect = textEffect };

    /// <summary>The size text starts at on a picture of that size.</summary>
    public static double AutoTextSize(int width, int height) => Math.Clamp(Math.Max(16, Math.Round(Math.Min(width, height) * 0.03)), MinMarkSize, MaxMarkSize);

    /// <summary>
    /// Every line ending becomes a carriage return, so pasted, typed and kept text compare alike.
    /// </summary>
    private static string Lines(string text) => text.ReplaceLineEndings("\r");

    #endregion

    #region Tools

    private PhotoTool tool;
    private PhotoBlurStyle blurStyle;

    /// <summary>The tool a click on the picture uses.</summary>
    public PhotoTool Tool
    {
        get => tool;
        set
        {
            // Taken before the commit and the change, for the brush check below.
            PhotoTool previous = tool;
            CommitCalloutText();

            if (!Set(ref tool, value)) return;

            CancelEyedropper();

            // Leaving the brush throws the painted area away.
            if (previous == PhotoTool.RemoveArea) ClearAreaMask();

            // Choosing a drawing tool deselects a drawn mark, so the shape options speak for the
            // tool.
            if (DrawnKindOf(value) is not null && SelectedMark is { IsDrawn: true })
            {
                selectedPasted = null;
                NotifySelection();
            }

            Notify(nameof(IsBrushOn), nameof(IsBlurOn), nameof(IsNumberOn), nameof(IsCalloutOn), nameof(IsTextOn), nameof(IsPenOn), nameof(IsHighlighterOn), nameof(IsArrowOn), nameof(IsRectangleOn), nameof(IsEllipseOn), nameof(IsEraserOn));
            NotifyMarks();
        }
    }

    public bool IsBlurOn
    {
        get => tool == PhotoTool.Blur;
        set => Toggle(PhotoTool.Blur, value);
    }

    /// <summary>How strongly the blur hides what is underneath.</summary>
    public PhotoBlurStyle BlurStyle
    {
        get => blurStyle;
        set
        {
            if (Set(ref blurStyle, value)) ToolSettingsMayHaveChanged();
        }
    }

    public bool IsNumberOn
    {
        get => tool == PhotoTool.Number;
        set => Toggle(PhotoTool.Number, value);
    }

    public bool IsCalloutOn
    {
        get => tool == PhotoTool.Callout;
        set => Toggle(PhotoTool.Callout, value);
    }

    public bool IsTextOn
    {
        get => tool == PhotoTool.Text;
        set => Toggle(PhotoTool.Text, value);
    }

    public bool IsPenOn
    {
        get => tool == PhotoTool.Pen;
        set => Toggle(PhotoTool.Pen, value);
    }

    public bool IsHighlighterOn
    {
        get => tool == PhotoTool.Highlighter;
        set => Toggle(PhotoTool.Highlighter, value);
    }

    public bool IsArrowOn
    {
        get => tool == PhotoTool.Arrow;
        set => Toggle(PhotoTool.Arrow, value);
    }

    public bool IsRectangleOn
    {
        get => tool == PhotoTool.Rectangle;
        set => Toggle(PhotoTool.Rectangle, value);
    }

    public bool IsEllipseOn
    {
        get => tool == PhotoTool.Ellipse;
        set => Toggle(PhotoTool.Ellipse, value);
    }

    public bool IsEraserOn
    {
        get => tool == PhotoTool.Eraser;
        set => Toggle(PhotoTool.Eraser, value);
    }

    /// <summary>Shows the marks the eraser has passed over taken off, until the drag is kept.</summary>
    public void EraseAlong(double x0, double y0, double x1, double y1)
    {
        CommitCalloutText();

        if (tool != PhotoTool.Eraser || Current is not { } state) return;

        PhotoState erased = state.EraseMarks(x0, y0, x1, y1, ReachDips / Scale);
        if (!ReferenceEquals(erased, state)) Preview(erased);
    }

    private void Toggle(PhotoTool tool, bool on)
    {
        // Turning off clears the tool only when it is the one that is on.
        if (on) Tool = tool;
        else if (this.tool == tool) Tool = PhotoTool.None;
    }

    /// <summary>The tool a key chooses, null for a key that chooses none.</summary>
    public static PhotoTool? ToolForKey(char key) => char.ToUpperInvariant(key) switch
    {
        'T' => PhotoTool.Text,
        'P' => PhotoTool.Pen,
        'H' => PhotoTool.Highlighter,
        'A' => PhotoTool.Arrow,
        'R' => PhotoTool.Rectangle,
        'E' => PhotoTool.Ellipse,
        'B' => PhotoTool.Blur,
        'N' => PhotoTool.Number,
        'C' => PhotoTool.Callout,
        'X' => PhotoTool.Eraser,
        'V' => PhotoTool.None,
        _ => null,
    };

    /// <summary>Whether a plain key press is for the tools rather than for something else.</summary>
    public static bool ToolKeyIsOurs(bool shown, bool hasPicture, bool modified, bool typing, bool dragging, bool repeat) =>
        shown && hasPicture && !modified && !typing && !dragging && !repeat;

    /// <summary>Chooses the tool of a key, or puts it away when it is the tool already; I takes the eyedropper.</summary>
    public bool PressToolKey(char key)
    {
        if (!HasPicture) return false;

        if (char.ToUpperInvariant(key) == 'I') return StartToolEyedropper();

        if (ToolForKey(key) is not { } chosen) return false;

        Tool = chosen == tool ? PhotoTool.None : chosen;

        return true;
    }

    /// <summary>Puts away the first of what Escape puts away; false when there was nothing.</summary>
    public bool Escape()
    {
        // Each press puts away one thing, in this order.
        if (IsEyedropperOn) CancelEyedropper();
        else if (HasAreaMask) ClearAreaMask();
        else if (CanRetryAi) DismissAiError();
        else if (tool != PhotoTool.None) Tool = PhotoTool.None;
        else if (HasSelection) ClearPastedSelection();
        else return false;

        return true;
    }

    #endregion

    #region Blurring

    /// <summary>Blurs an area of the picture, or of the pasted picture it lies on.</summary>
    public Task<bool> BlurAsync(PhotoRect area)
    {
        // Track is given the work, but the Task<bool> itself is returned for its result.
        Task<bool> work = BlurCoreAsync(area);
        Track(work);
        return work;
    }

    private async Task<bool> BlurCoreAsync(PhotoRect area)
    {
        CommitCalloutText();

        if (Committed is not { } state) return false;

        // The selected pasted picture, else the top pasted picture under the middle of the area.
        Guid? target = ToolTarget?.Id
            ?? state.Pasted.LastOrDefault(p => p.Mark is null && state.PoseOf(p.Id)!.Value.Contains(area.X + area.Width / 2, area.Y + area.Height / 2))?.Id;
        // Kept to check, after the blur, that these pixels are still the ones on the picture.
        PhotoPixels before = target is { } t ? state.Pasted.First(p => p.Id == t).Pixels : state.Pixels;
        long shown = this.shown;
        PhotoBlurStyle style = blurStyle;
        PhotoState blurred;

        try
        {
            blurred = await Task.Run(() => PhotoBlur.Apply(state, target, area, style));
        }
        catch (Exception ex)
        {
            Log($"Photo: blurring failed: {ex}");
            ShowError("Could not blur that part of the picture: " + ex.Message);
            return false;
        }

        // The same state back means nothing was blurred and no step is added.
        if (ReferenceEquals(blurred, state)) return false;

        PhotoPixels after = target is { } id ? blurred.Pasted.First(p => p.Id == id).Pixels : blurred.Pixels;

        // Pending text is kept before the check, since keeping it changes Committed.
        CommitCalloutText();

        bool applied = shown == this.shown && Committed is { } current && (target is { } image
            ? current.Pasted.FirstOrDefault(p => p.Id == image) is { } pasted && ReferenceEquals(pasted.Pixels, before) && ReplacePastedImagePixels(image, after)
            : ReferenceEquals(current.Pixels, before) && PushPixels(current, after));

        if (!applied) Status = "Blur finished after the picture changed, so it was not applied.";

        return applied;
    }

    #endregion

    #region Areas to remove

    private double brushSize = 40;
    private byte[]? mask;
    private Guid? maskTarget;
    private PhotoState? maskState;
    private bool maskPainted;
    private bool strokeOpen;

    /// <summary>The strokes of the brush, in the order they were made.</summary>
    private readonly List<AreaStroke> strokes = [];

    /// <summary>Whether the brush that marks an area to remove is the tool.</summary>
    public bool IsBrushOn
    {
        get => tool == PhotoTool.RemoveArea;
        set => Toggle(PhotoTool.RemoveArea, value);
    }

    /// <summary>How wide the brush is, in dips of the picture.</summary>
    public double BrushSize
    {
        get => brushSize;
        set => Set(ref brushSize, Math.Clamp(value, 1, 1000));
    }

    /// <summary>Whether there is a part marked to be removed.</summary>
    public bool HasAreaMask => maskPainted;

    /// <summary>Where the mouse has been dragged while the brush has been in use, in the order it was moved.</summary>
    public IReadOnlyList<AreaStroke> AreaStrokes => strokes;

    /// <summary>Starts a brush stroke where the mouse goes down.</summary>
    public void PaintAt(double x, double y)
    {
        if (!IsBrushOn || aiBusy || Committed is not { } state) return;

        // A new mask has one byte for each pixel of what is painted on: the selected pasted
        // picture, or else the picture.
        bool fresh = mask is null;

        if (fresh)
        {
            PastedImage? target = ToolTarget;
            PhotoPixels pixels = target?.Pixels ?? state.Pixels;
            mask = new byte[pixels.Width * pixels.Height];
            maskTarget = target?.Id;
            // Kept so the mask is dropped once another state is kept.
            maskState = state;
        }

        // A press that misses the picture marks nothing and starts no stroke.
        strokeOpen = Dab(state, x, y);

        if (!strokeOpen)
        {
            if (fresh)
            {
                // A fresh mask that got no mark is thrown away. An existing one is kept.
                mask = null;
                maskTarget = null;
                maskState = null;
            }

            return;
        }

        maskPainted = true;
        // Each stroke remembers the brush size it was made with.
        strokes.Add(new(brushSize, [(x, y)]));
        Notify(nameof(HasAreaMask), nameof(AreaStrokes));
    }

    /// <summary>Carries the brush on to where the mouse has been dragged, continuing the stroke that was started.</summary>
    public void PaintTo(double x, double y)
    {
        if (!strokeOpen || mask is null || Committed is not { } state)
        {
            // With no stroke open, a new one is started here.
            PaintAt(x, y);
            return;
        }

        if (!IsBrushOn || aiBusy) return;

        List<(double X, double Y)> points = strokes[^1].Points;
        var (fromX, fromY) = points[^1];
        // Dabs fall a quarter of the brush apart, at least half a unit. 20 units with a brush of
        // 40 gives 2 dabs. A brush of 1 gives at most 2 dabs a unit.
        int steps = (int)Math.Ceiling(Math.Sqrt((x - fromX) * (x - fromX) + (y - fromY) * (y - fromY)) / Math.Max(0.5, brushSize / 4));

        // Any dab that lands marks the mask as painted.
        for (int i = 1; i <= steps; i++)
            maskPainted |= Dab(state, fromX + (x - fromX) * i / steps, fromY + (y - fromY) * i / steps);

        // The point is added even when no dab landed.
        points.Add((x, y));
        Notify(nameof(HasAreaMask), nameof(AreaStrokes));
    }

    /// <summary>Marks the spot the brush is at in the mask, in the pixels of what it is painted on.</summary>
    private bool Dab(PhotoState state, double x, double y)
    {
        PhotoPixels pixels = maskTarget is { } id ? state.Pasted.First(p => p.Id == id).Pixels : state.Pixels;

        // The brush's half width is scaled by the last two values PixelAt gives.
        return state.PixelAt(maskTarget, x, y) is { } point
            && AreaMask.Paint(mask.AsSpan(), pixels.Width, pixels.Height, point.Item1, point.Item2, brushSize / 2 * point.Item3, brushSize / 2 * point.Item4);
    }

    /// <summary>Throws away what has been marked.</summary>
    public void ClearAreaMask()
    {
        // An error from the last area removal was about this mask, so it goes too, unless a
        // removal is still running.
        if (lastTool == PhotoAiTool.RemoveArea && !aiBusy) AiError = null;

        if (mask is null && strokes.Count == 0) return;

        mask = null;
        maskTarget = null;
        maskState = null;
        maskPainted = false;
        strokeOpen = false;
        strokes.Clear();

        Notify(nameof(HasAreaMask), nameof(AreaStrokes));
    }

    /// <summary>Throws the marked area away once the picture or the target under it has changed.</summary>
    private void KeepAreaMaskOnlyIfStillValid()
    {
        if (mask is null) return;

        // The mask is in the pixels of maskState's target. Any kept edit or a new target makes it
        // stale. This runs on each NotifySelection, so also after every change.
        if (!ReferenceEquals(Committed, maskState) || maskTarget != ToolTarget?.Id)
            ClearAreaMask();
    }

    #endregion

    #region Colours

    /// <summary>How many recent colours are kept.</summary>
    public const int MaxRecentColors = 6;

    private readonly List<PhotoColor> recentColors = [];

    /// <summary>The colours the colour pickers offer first.</summary>
    public static IReadOnlyList<(string Name, PhotoColor Color)> MarkColors { get; } =
    [
        ("Blue", PhotoColor.Blue),
        ("Red", PhotoColor.Red),
        ("Green", PhotoColor.Green),
        ("Yellow", PhotoColor.Yellow),
        ("White", PhotoColor.White),
        ("Black", PhotoColor.Black),
    ];

    /// <summary>The colours that have been chosen besides the fixed ones, the newest first.</summary>
    public IReadOnlyList<PhotoColor> RecentColors => recentColors;

    /// <summary>Puts a colour to the front of the recent ones, unless it is one of the fixed colours.</summary>
    public void RememberColor(PhotoColor color)
    {
        // The fixed colours are always offered, so they are not kept a second time.
        if (MarkColors.Any(m => m.Color == color) || recentColors.Count > 0 && recentColors[0] == color) return;

        // A colour that is there already is moved to the front.
        recentColors.Remove(color);
        recentColors.Insert(0, color);

        // Only one can be over the limit: the oldest.
        if (recentColors.Count > MaxRecentColors) recentColors.RemoveAt(MaxRecentColors);

        Notify(nameof(RecentColors));
        ToolSettingsMayHaveChanged();
    }

    #endregion

    #region Eyedropper

    /// <summary>What a click on the picture gives its colour to, while the eyedropper is out.</summary>
    private Action<PhotoColor>? eyedropper;

    /// <summary>Whether the next click on the picture takes its colour instead of doing what the tool does.</summary>
    public bool IsEyedropperOn => eyedropper is not null;

    /// <summary>
    /// Takes the eyedropper out: the next click on the picture gives <paramref name="apply"/> the
    /// colour there, which is then kept on <see cref="RecentColors"/>.
    /// </summary>
    public void StartEyedropper(Action<PhotoColor> apply)
    {
        if (!HasPicture) return;

        eyedropper = apply;
        Notify(nameof(IsEyedropperOn));
    }

    /// <summary>
    /// Takes the eyedropper out for the current tool: the ink of a text or of a drawn mark. False
    /// for a tool that has none.
    /// </summary>
    public bool StartToolEyedropper()
    {
        Action<PhotoColor>? apply = tool == PhotoTool.Text ? c => TextInk = c
            : DrawnKindOf(tool) is not null ? c => ShapeInk = c
            : null;

        if (apply is null) return false;

        CancelEyedropper();
        StartEyedropper(apply);

        // False when there is no picture.
        return IsEyedropperOn;
    }

    /// <summary>Puts the eyedropper away without a colour.</summary>
    public void CancelEyedropper()
    {
        if (eyedropper is null) return;

        eyedropper = null;
        Notify(nameof(IsEyedropperOn));
    }

    /// <summary>
    /// Takes the colour at a point of the picture for the eyedropper, and puts the eyedropper
    /// away. False when there was no colour taken.
    /// </summary>
    public bool PickColorAt(double x, double y)
    {
        if (eyedropper is not { } apply) return false;

        // Put away even when no colour is found there.
        CancelEyedropper();

        if (Current is not { } state || PhotoRender.ColorAt(state, x, y) is not { } color) return false;

        apply(color);
        RememberColor(color);

        return true;
    }

    #endregion

    #region Zoom

    /// <summary>The smallest zoom.</summary>
    public const double MinZoom = 0.1;

    /// <summary>The biggest zoom, eight times.</summary>
    public const double MaxZoom = 8;

    /// <summary>
    /// Kept in rising order, which the searches in ZoomBy need.
    /// </summary>
    private static readonly double[] Steps = [0.1, 0.125, 1.0 / 6, 0.25, 1.0 / 3, 0.5, 2.0 / 3, 0.75, 1, 1.25, 1.5, 2, 2.5, 3, 4, 5, 6, 8];

    private double fitScale = 1;
    private double? zoom;
    private double displayScale = 1;

    /// <summary>The scale that fits the picture to the canvas, set by the view that knows the canvas's size.</summary>
    public double FitScale
    {
        get => fitScale;
        set
        {
            if (Set(ref fitScale, value) && zoom is null) NotifyZoom();
        }
    }

    /// <summary>The scale the picture is drawn at: the zoom chosen, or else the fit, no bigger than <see cref="MaxZoom"/>.</summary>
    public double Scale => zoom ?? Math.Min(MaxZoom, fitScale);

    /// <summary>Whether the picture follows the fit rather than a chosen zoom.</summary>
    public bool IsFit => zoom is null;

    /// <summary>What the zoom box shows, as a percentage of the screen's pixels.</summary>
    public string ZoomText => $"{Math.Round(Scale * displayScale * 100):0}%";

    /// <summary>The next step in.</summary>
    public void ZoomIn() => ZoomBy(1);

    /// <summary>The next step out.</summary>
    public void ZoomOut() => ZoomBy(-1);

    /// <summary>One step in or out per notch, for the wheel.</summary>
    public void ZoomBy(int notches)
    {
        if (notches == 0 || !HasPicture) return;

        double scale = Scale;

        // Each notch moves one step. From a fit of 0.3, one step in gives 1/3 and one out gives
        // 0.25. A small slack keeps a scale a hair off a step from stopping on it. Past the last
        // step in, the scale is MaxZoom. Out past the first step it stays at the smaller of
        // MinZoom and the scale, so a fit of 0.05 stays 0.05.
        for (int i = 0; i < Math.Abs(notches); i++)
            scale = notches > 0
                ? Steps.FirstOrDefault(s => s > scale + 1e-9, MaxZoom)
                : Steps.LastOrDefault(s => s < scale - 1e-9, Math.Min(MinZoom, scale));

        // A notch that changes nothing leaves a fit as a fit.
        if (scale == Scale) return;

        zoom = scale;
        NotifyZoom();
    }

    /// <summary>A scale that was asked for, kept between the smallest and the biggest zoom.</summary>
    public void ZoomTo(double scale)
    {
        // Rules out NaN, zero, negative and infinite scales.
        if (!HasPicture || !(scale > 0) || !double.IsFinite(scale)) return;

        // The floor is the current scale when that is already below MinZoom.
        scale = Math.Clamp(scale, Math.Min(MinZoom, Scale), MaxZoom);
        if (scale == Scale) return;

        zoom = scale;
        NotifyZoom();
    }

    /// <summary>Back to fitting the canvas.</summary>
    public void ZoomToFit()
    {
        if (zoom is null) return;

        zoom = null;
        NotifyZoom();
    }

    /// <summary>
    /// How far to scroll so that <paramref name="canvasPoint"/>, drawn at <paramref name="scale"/>
    /// past <paramref name="margin"/>, stays at <paramref name="viewportPoint"/>; never below zero.
    /// </summary>
    public static double ScrollToKeep(double canvasPoint, double scale, double margin, double viewportPoint) => Math.Max(0, margin + canvasPoint * scale - viewportPoint);

    /// <summary>How far to scroll after the pointer moved from <paramref name="startPointer"/> to <paramref name="pointer"/> while panning.</summary>
    public static double PanTo(double startOffset, double startPointer, double pointer) => Math.Max(0, startOffset - (pointer - startPointer));

    /// <summary>Whether a press pans: the middle or right button, or the left one with Space held.</summary>
    public static bool IsPanPress(bool left, bool middle, bool right, bool spaceHeld) => middle || right || left && spaceHeld;

    /// <summary>Whether Space is for panning rather than for what has the focus.</summary>
    public static bool SpaceIsOurs(bool shown, bool hasPicture, SpaceFocus focus) => shown && hasPicture && focus != SpaceFocus.Other;

    /// <summary>The cursor while panning or ready to pan.</summary>
    public static PanCursor PanCursorFor(bool panning, bool spaceDown, bool spaceIsOurs) =>
        panning ? PanCursor.Move : spaceDown && spaceIsOurs ? PanCursor.Hand : PanCursor.None;

    /// <summary>The screen's scale, so that 100% means a picture pixel on a screen pixel.</summary>
    public double DisplayScale
    {
        get => displayScale;
        set
        {
            if (Set(ref displayScale, value)) Notify(nameof(ZoomText));
        }
    }

    private RenderSource? renderSource;
    private (int Width, int Height) renderSize;

    /// <summary>
    /// What the canvas shows now: the state and its picture's file. The key stays the same object
    /// while neither the state nor the size it is shown at changes, so a view compares keys by
    /// reference to know whether it is already showing it.
    /// </summary>
    public RenderSource CurrentRenderSource()
    {
        PhotoState state = Current!;
        (double width, double height) = state.Frame.CanvasSize;
        (int Width, int Height) size = PhotoRender.ShownSize(width, height, Scale, displayScale);
        if (renderSource is not { } source || !ReferenceEquals(source.Frame, state) || renderSize != size || source.SourcePath != Open?.Path)
        {
            renderSource = new RenderSource(new object(), state, Open?.Path);
            renderSize = size;
        }
        return renderSource;
    }

    /// <summary>
    /// Draws a state the way the canvas shows it: the whole canvas, every layer and the
    /// adjustments, at the zoom and screen scale now, as straight BGRA. Throws
    /// <see cref="DecodeCancelled"/> when the canvas moved on to another state or size meanwhile.
    /// </summary>
    public async Task<byte[]> DecodeFrameAsync(PhotoState frame, string? sourcePath)
    {
        (double width, double height) = frame.Frame.CanvasSize;
        (int Width, int Height) size = PhotoRender.ShownSize(width, height, Scale, displayScale);
        PhotoPixels shown = await Task.Run(() => PhotoRender.Render(frame, new PhotoRect(0, 0, width, height), size.Width, size.Height, adjustShown: true));
        if (!ReferenceEquals(Current, frame) || PhotoRender.ShownSize(width, height, Scale, displayScale) != size)
            throw new DecodeCancelled();
        return shown.Bgra;
    }

    /// <summary>Shows the picture at 100%.</summary>
    public void ZoomToActualPixels() => ZoomToPercentValue(100);

    /// <summary>Zooms to a percentage that was typed, unless it is what is shown already.</summary>
    public void ZoomToPercent(string? text)
    {
        // Compared with the rounded percentage shown, so typing back what is shown keeps a fit.
        if (ParseZoomPercent(text) is { } percent && percent != Math.Round(Scale * displayScale * 100))
            ZoomToPercentValue(percent);
    }

    private void ZoomToPercentValue(double percent)
    {
        if (!HasPicture) return;

        // A percent is of screen pixels: 100% on a display scale of 1.5 is a zoom of about 0.667.
        // Here MinZoom is the floor even below a small fit.
        zoom = Math.Clamp(percent / 100 / displayScale, MinZoom, MaxZoom);
        NotifyZoom();
    }

    /// <summary>A typed percentage, with or without the % sign; null when it is not a positive number.</summary>
    public static double? ParseZoomPercent(string? text)
    {
        string? trimmed = text?.Trim();

        if (trimmed?.EndsWith('%') == true) trimmed = trimmed[..^1].TrimEnd();

        // Only digits and a decimal point, read the invariant way. "150 %" and "12.5" parse.
        // "1,5", "-20" and "0" give null.
        return double.TryParse(trimmed, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double percent) && percent > 0 && double.IsFinite(percent)
            ? percent
            : null;
    }

    private void NotifyZoom() => Notify(nameof(Scale), nameof(IsFit), nameof(ZoomText));

    #endregion

    #region Overview

    /// <summary>The overview's longest side, in dips.</summary>
    public const double OverviewLongSide = 160;

    /// <summary>The overview's shortest side, in dips.</summary>
    public const double OverviewMinSide = 24;

    /// <summary>The smallest the frame of the shown part gets in the overview, in dips.</summary>
    public const double OverviewMinOutline = 8;

    /// <summary>Whether the overview is shown: only while the picture is zoomed in past its fit.</summary>
    public bool ShowsOverview => HasPicture && Scale > Math.Min(MaxZoom, fitScale) + 1e-9;

    /// <summary>
    /// How big the overview is drawn: the picture's longest side <see cref="OverviewLongSide"/>
    /// dips, no side below <see cref="OverviewMinSide"/>; (0, 0) for a size that is not one.
    /// </summary>
    public static (double Width, double Height) OverviewSize(double width, double height)
    {
        // !(x > 0) also rules out NaN.
        if (!(width > 0) || !(height > 0) || !double.IsFinite(width) || !double.IsFinite(height)) return (0, 0);

        // 1600×900 gives (160, 90). 1600×100 gives (160, 24).
        double scale = OverviewLongSide / Math.Max(width, height);

        return (Math.Max(OverviewMinSide, width * scale), Math.Max(OverviewMinSide, height * scale));
    }

    /// <summary>Where, along one side of an overview <paramref name="map"/> long, the part of the picture that is shown starts, and how long it is.</summary>
    public static (double Start, double Length) OverviewSpan(double picture, double scale, double viewport, double offset, double margin, double map)
    {
        if (!Valid(picture, scale, viewport, map)) return (0, 0);

        double dips = picture * scale;
        double ratio = map / dips;
        // The offset is taken past the margin and kept on the picture.
        double start = Math.Clamp(offset - margin, 0, dips);
        // The frame is never shorter than OverviewMinOutline, or than the map when that is
        // shorter.
        double length = Math.Max((Math.Clamp(offset - margin + viewport, 0, dips) - start) * ratio, Math.Min(OverviewMinOutline, map));

        // The start is pulled back so the frame stays in the map. A picture 1000 long at scale 2,
        // a 160 map, offset 500, margin 20 and viewport 800 give (38.4, 64).
        return (Math.Min(start * ratio, map - length), length);
    }

    /// <summary>The room the overview's card takes, while the picture with its margin is bigger than the view; otherwise none.</summary>
    public static double OverviewRoom(double picture, double scale, double viewport, double margin, double card)
        => Valid(picture, scale, viewport, 1) && picture * scale + 2 * margin > viewport ? card : 0;

    /// <summary>
    /// For a click in the overview: the scroll offset that puts the middle of the view where the
    /// click went. <paramref name="room"/> is what the overview's card adds to what can be scrolled.
    /// </summary>
    public static double OverviewCentre(double picture, double scale, double viewport, double margin, double map, double mapPoint, double room = 0)
    {
        if (!Valid(picture, scale, viewport, map)) return 0;

        double dips = picture * scale;

        // A click in the middle of a 160 map over 2000 dips, with margin 20 and viewport 800,
        // gives 620.
        return ClampScroll(margin + Math.Clamp(mapPoint, 0, map) * dips / map - viewport / 2, dips + room, viewport, margin);
    }

    /// <summary>For dragging the frame in the overview: the scroll offset the drag has moved to.</summary>
    public static double OverviewDrag(double startOffset, double startPoint, double mapPoint, double picture, double scale, double viewport, double margin, double map, double room = 0)
    {
        if (!Valid(picture, scale, viewport, map)) return startOffset;

        double dips = picture * scale;
        double ratio = dips / map;

        // Start and now go the other way round into PanTo, so the view moves with the frame. A
        // drag 10 to the right at a ratio of 12.5 scrolls 125 further.
        return ClampScroll(PanTo(startOffset, mapPoint * ratio, startPoint * ratio), dips + room, viewport, margin);
    }

    /// <summary>
    /// A scroll runs from 0 to the picture plus both margins less the view, never below zero.
    /// </summary>
    private static double ClampScroll(double offset, double dips, double viewport, double margin)
        => Math.Clamp(offset, 0, Math.Max(0, dips + 2 * margin - viewport));

    private static bool Valid(double picture, double scale, double viewport, double map) => picture > 0 && scale > 0 && viewport > 0 && map > 0 && double.IsFinite(picture) && double.IsFinite(scale) && double.IsFinite(viewport) && double.IsFinite(map);

    #endregion

    #region Tool settings

    private PhotoToolSettings? savedSettings;
    private bool choosingColor;

    /// <summary>Raised when the tools' colours, sizes or styles have changed, so they can be kept.</summary>
    public Action? ToolSettingsChanged { get; init; }

    /// <summary>Holds back <see cref="ToolSettingsChanged"/> while a colour is being chosen, and raises it when let go.</summary>
    internal void HoldToolSettings(bool hold)
    {
        choosingColor = hold;
        if (!hold) ToolSettingsMayHaveChanged();
    }

    /// <summary>The colours, sizes and styles the tools start with, to be kept and brought back.</summary>
    public PhotoToolSettings ToolSettings => new(
        drawStyle.ToDictionary(s => s.Key.ToString(), s => new PhotoDrawSettings(s.Value.Ink.Hex, s.Value.Thickness, s.Value.Fill?.Hex)),
        arrowStyle.ToString(), textFont, textSize, textInk.Hex, textFill.Hex, textBackground, textBold, textItalic, textUnderline,
        textAlign.ToString(), textEffect.ToString(), numberFill.Hex, numberOutline.Hex, calloutFill.Hex, calloutInk.Hex, calloutShape.ToString(), blurStyle.ToString(),
        recentColors.Select(c => c.Hex).ToList());

    /// <summary>
    /// Puts back what <see cref="ToolSettings"/> gave. What is missing or out of range falls back
    /// to the starting value.
    /// </summary>
    public void RestoreToolSettings(PhotoToolSettings? settings)
    {
        if (settings is null) return;

        foreach (PhotoMarkKind kind in drawStyle.Keys.ToList())
        {
            PhotoColor ink = drawStyle[kind].Ink;
            PhotoDrawSettings? saved = settings.Drawing?.GetValueOrDefault(kind.ToString());
            // A missing or out-of-range thickness becomes null, which means one worked out from
            // the picture.
            double? thickness = saved?.Thickness is >= MinThickness and <= MaxThickness ? saved.Thickness : null;
            // A fill that does not parse becomes no fill.
            PhotoColor? fill = PhotoColor.TryParseHex(saved?.Fill, out PhotoColor parsed) ? parsed : null;

            // A missing or bad ink keeps the current one.
            drawStyle[kind] = (ColorOr(saved?.Ink, ink), thickness, fill);
        }

        arrowStyle = EnumOr(settings.ArrowStyle, default(ArrowStyle));
        // Only a font on the list is taken.
        textFont = TextFonts.Contains(settings.TextFont) ? settings.TextFont : TextFonts[0];
        textSize = settings.TextSize is >= MinMarkSize and <= MaxMarkSize ? settings.TextSize : null;
        textInk = ColorOr(settings.TextInk, PhotoColor.Red);
        textFill = ColorOr(settings.TextFill, PhotoColor.White);
        textBackground = settings.TextBackground;
        textBold = settings.TextBold;
        textItalic = settings.TextItalic;
        textUnderline = settings.TextUnderline;
        textAlign = EnumOr(settings.TextAlign, default(TextAlign));
        textEffect = EnumOr(settings.TextEffect, default(TextEffect));
        numberFill = ColorOr(settings.NumberFill, PhotoColor.Blue);
        numberOutline = ColorOr(settings.NumberOutline, PhotoColor.White);
        calloutFill = ColorOr(settings.CalloutFill, PhotoColor.White);
        calloutInk = ColorOr(settings.CalloutInk, PhotoColor.Black);
        calloutShape = EnumOr(settings.CalloutShape, default(CalloutShape));
        blurStyle = EnumOr(settings.BlurStyle, default(PhotoBlurStyle));

        recentColors.Clear();

        foreach (string text in settings.RecentColors ?? [])
        {
            // Bad, repeated and fixed colours are skipped, and at most MaxRecentColors are kept,
            // as RememberColor would do.
            if (PhotoColor.TryParseHex(text, out PhotoColor color) && !recentColors.Contains(color)
                && !MarkColors.Any(m => m.Color == color) && recentColors.Count < MaxRecentColors)
                recentColors.Add(color);
        }

        // Taken as what was last raised, so putting settings back does not raise
        // ToolSettingsChanged.
        savedSettings = ToolSettings;

        Notify(nameof(BlurStyle), nameof(RecentColors));
        NotifyMarks();
    }

    private void ToolSettingsMayHaveChanged()
    {
        // Nothing is raised while a colour is being chosen. HoldToolSettings(false) checks once at
        // the end.
        if (choosingColor) return;

        PhotoToolSettings settings = ToolSettings;

        // Raised only when the settings differ from what was last raised.
        if (savedSettings is { } saved && SameSettings(saved, settings)) return;

        savedSettings = settings;
        ToolSettingsChanged?.Invoke();
    }

    /// <summary>The collections compared on their own, since the generated equality does not look into them.</summary>
    private static bool SameSettings(PhotoToolSettings a, PhotoToolSettings b) =>
        (a with { Drawing = null, RecentColors = null }) == (b with { Drawing = null, RecentColors = null })
        && a.RecentColors.SequenceEqual(b.RecentColors)
        && a.Drawing.Count == b.Drawing.Count
        && a.Drawing.All(d => b.Drawing.GetValueOrDefault(d.Key) == d.Value);

    private static PhotoColor ColorOr(string? text, PhotoColor fallback) => PhotoColor.TryParseHex(text, out PhotoColor color) ? color : fallback;

    /// <summary>
    /// Enum.TryParse takes numbers as well as names, so IsDefined drops numbers that name no
    /// member.
    /// </summary>
    private static T EnumOr<T>(string? text, T fallback) where T : struct, Enum
        => Enum.TryParse(text, out T value) && Enum.IsDefined(value) ? value : fallback;

    #endregion

    /// <summary>An open or listed picture, with its history once it has been loaded.</summary>
    private sealed class Picture(string key, string? path, string name)
    {
        /// <summary>
        /// The full path, or a made-up key for a pasted picture.
        /// </summary>
        public string Key { get; } = key;

        /// <summary>
        /// Null for a picture with no file.
        /// </summary>
        public string? Path { get; } = path;

        public string Name { get; } = name;

        public DateTimeOffset Time { get; set; }

        public long Order { get; set; }

        /// <summary>
        /// Opened or pasted on purpose. Refresh keeps it and its time.
        /// </summary>
        public bool Kept { get; set; }

        /// <summary>
        /// Null until loaded, and again once Show lets go of an unedited saved picture.
        /// </summary>
        public EditHistory<PhotoState>? History { get; set; }

        /// <summary>
        /// The name a picture with no file is saved under.
        /// </summary>
        public string? SaveAs { get; init; }
    }
}
