using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

// Making the view model, and the small helpers its pieces share.
public sealed partial class MainViewModel
{
    /// <summary>
    /// The view model over <paramref name="engine"/>. GenieTake's own preferences live in <paramref name="dataFolder"/>
    /// and are read by <see cref="InitializeAsync"/>; <paramref name="post"/> runs an action on the UI thread.
    /// </summary>
    public MainViewModel(IGenieTakeEngine engine, IStartupRegistration startup, string dataFolder,
        TimeProvider time, Action<Action> post)
    {
        _engine = engine;
        _startup = startup;
        _preferencesFolder = dataFolder;
        _time = time;
        _post = post;
        Log = _ => { };

        Clips = [];
        LiveSources = [];
        EditProjects = [];
        MarkupGuests = [];
        // One row per action, at the index of its value (see Row).
        Hotkeys = [.. Enum.GetValues<HotkeyAction>().Select(a => new HotkeyRow(a, HotkeyTitle(a), HotkeyHeader(a) ?? ""))];

        _editProjects = [];
        _editThumbnails = [];
        _editThumbnailsAsked = [];
        _editSelection = [];
        _editHistory = [];
        _drawings = [];
        _drawGate = new SemaphoreSlim(1, 1);
        _sourceChange = new SemaphoreSlim(1, 1);
        _microphones = [];

        // What holds until InitializeAsync has read the preferences.
        _appearance = new AppearanceSettings(AppearanceStyle.Solid, AppearanceMode.System);
        _bubble = new BubbleSettings();
        _hotkeys = new HotkeySettings();
        _screenInk = new ScreenInkSettings();
        _screenSettings = new ScreenRecordingSettings();
        // The pens start at the screen ink's width.
        _drawPenWidth = _screenInk.PenWidth;
        _guestPenWidth = _screenInk.PenWidth;
        _joinCode = "";
        _guestName = "";

        // The ten saved texts, filled from the preferences by InitializeTexts.
        foreach (var number in Enumerable.Range(1, SavedTextSettings.Count))
            SavedTexts.Add(new SavedTextRow(number, OnTextEdited));

        ReadEngineState();
        // The engine tells from its own threads; the view hears on the UI thread.
        _engine.StateChanged += _ => _post(() => { ReadEngineState(); StateUpdated(); });
        _engine.LiveStatusChanged += _ => _post(() => { ReadEngineState(); StateUpdated(); });
        _engine.Error += message => _post(() => OnEngineError(message));
        _engine.PetsFollowed += () => _post(OnPetsFollowed);
    }

    /// <summary>Sets a box of the overlay editor and applies the change it stands for, unless the editor is loading.</summary>
    private void Edit<T>(ref T field, T value, Func<Overlay, Overlay> change, [CallerMemberName] string? name = null)
    {
        if (!Set(ref field, value, name) || _loadingEditor) return;
        Apply(change);
    }

    /// <summary>Brings in what face sensing needs when it is missing, then applies; <paramref name="done"/> hears whether it was applied.</summary>
    private async Task SetWithFaceAsync(Action apply, Action<bool> done)
    {
        var ready = await EnsureAiAsync(_engine.FaceSensingUnavailable, "Face tracking", FaceAddOns);
        if (ready) apply();
        done(ready);
    }

    /// <summary>
    /// Adds files, picked or dropped, to the open Project's Footage: each is read through the engine first, and a
    /// file already in the Project is left as it is. What could not be used is said when <paramref name="report"/>.
    /// </summary>
    public async Task AddEditFootageAsync(IReadOnlyList<string> paths, bool report)
    {
        if (!CanAddEditFootage || EditEngine is not { } engine || _openEditProjectId is not { } projectId) return;
        var added = new List<Footage>();
        var refused = new List<string>();
        foreach (var path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IsEditFootageOf(projectId, path)) continue;
            var (probe, reason) = await ReadEditFootageAsync(engine, path);
            if (probe is null) refused.Add($"{Path.GetFileName(path)} ({reason})");
            else added.Add(new Footage(ProjectFiles.NewId(), path, probe.Kind, probe.Length, probe.Width, probe.Height, probe.HasSound));
        }

        // The Project is read again after the awaits: it may have been changed or closed meanwhile.
        if (added.Count > 0 && _editProjects.FirstOrDefault(p => p.Id == projectId) is { } project)
            ChangeEditProject(project with { Footage = [.. project.Footage ?? [], .. added] });
        if (refused.Count > 0 && report) ShowError("Not added: " + string.Join(", ", refused) + ".");
    }

    /// <summary>Writes the export through the edit engine, at the screen recordings' quality, its progress shown on the UI thread.</summary>
    private Task RenderEditExportAsync(IEditEngine engine, Project snapshot, string path, int framesPerSecond,
        ShrinkPlan? plan, CancellationToken cancel) =>
        engine.ExportAsync(snapshot, path, _screenSettings.Quality.ToRecordingQuality(), framesPerSecond,
            new EditExportProgressReport(progress => _post(() => ShowEditExportProgress(progress))), cancel, plan);
}
