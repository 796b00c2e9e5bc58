using System.Collections.ObjectModel;
using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>The add-on that reads the segmentation and face-mesh models.</summary>
    public const string AiAddOnId = "ai";

    /// <summary>The add-on for live face tracking.</summary>
    public const string FaceAddOnId = "face";

    private AppearanceSettings _appearance;

    private BackgroundMode _background;

    private string? _backgroundImage;

    private bool _changingBackground;

    private int _blurStrength;

    private bool _mirrorCamera;

    private BubbleSettings _bubble;

    private bool _bubbleOpen;

    private bool _followFaceSaved;

    private ClipItemViewModel? _selectedClip;

    private bool _isRecording;

    private DateTimeOffset _recordingStarted;

    private bool _clipsBusy;

    private readonly IGenieTakeEngine _engine;

    private readonly IStartupRegistration _startup;

    private readonly string _preferencesFolder;

    private readonly TimeProvider _time;

    private readonly Action<Action> _post;

    private SwitchState _state;

    private LiveSourceStatus _liveStatus;

    private string? _lastLiveSourceMessage;

    private string? _errorMessage;

    private string? _hotkeyText;

    private AppPreferences? _preferences;

    private bool _startWithWindows;

    private string? _startupNotice;

    private string? _selectedLiveSource;

    private const string BlurredFolderName = "Blurred";

    private string? _editBlurSegment;

    private PixelRect? _editBlurRect;

    private CancellationTokenSource? _editBlurCancel;

    private Task? _editBlur;

    private double _editBlurProgress;

    private string? _editBlurStatus;

    private string? _editBlurringName;

    private readonly List<Project> _editProjects;

    private string? _openEditProjectId;

    private const string EditExportFallbackName = "Video export";

    private readonly string _editExportFolder;

    private CancellationTokenSource? _editExportCancel;

    private Task? _editExport;

    private double _editExportProgress;

    private string? _editExportStatus;

    private string? _editExportedFile;

    private string? _editExportingName;

    private const int EditThumbnailSide = 160;

    private readonly Dictionary<string, byte[]> _editThumbnails;

    private readonly HashSet<string> _editThumbnailsAsked;

    private Project? _editPreviewTimeline;

    private TimeSpan _editPlayhead;

    private bool _editPlaying;

    private (TimeSpan Position, bool Scrubbing)? _editSeekWanted;

    private bool _editSeeking;

    private Task? _editSeekRun;

    private int _editLoads;

    private readonly HashSet<string> _editSelection;

    private readonly Dictionary<string, (Stack<EditStep>, Stack<EditStep>)> _editHistory;

    private const double EditEndRoom = 1.1;

    private const int LargeNudgePixels = 10;

    private (string, TimeSpan, TimeSpan)? _editZoom;

    private bool _clipsPanelOpen;

    private bool _showMeDuringStandIn;

    private bool _standInBorder;

    private const int VkBack = 8;

    private const int VkTab = 9;

    private const int VkEscape = 27;

    private const int VkDelete = 46;

    private HotkeySettings _hotkeys;

    private HotkeyAction? _capturing;

    private HotkeyAction? _justChosen;

    private string? _takenError;

    public const int MacControlKey = 91;

    private MarkupSession? _markup;

    private IMarkupConnection? _markupConnection;

    private object? _markupAttempt;

    private string? _markupStatus;

    private string? _markupRoster;

    public const int GuestPenTool = 0;

    public const int GuestTextTool = 1;

    public const int GuestWaveTool = 2;

    private MarkupGuestSide _guest;

    private IMarkupConnection? _guestConnection;

    private object? _guestAttempt;

    private string? _joinCode;

    private string? _guestName;

    private byte[]? _guestPicture;

    private bool _pictureUnacked;

    private bool _guestDrawing;

    private bool _guestAnimating;

    private bool _guestFullScreen;

    private bool _guestFade;

    private int _guestTool;

    private double _guestPenWidth;

    private IReadOnlyList<PaletteColour>? _shownColours;

    private DateTimeOffset _guestRetryAt;

    private IMarkupPictureFeed? _markupPictures;

    private CapturePickerViewModel _markupPicker;

    private CaptureCandidate _markupTarget;

    public const string DrawingsFolderName = "Drawings";

    private readonly Dictionary<string, DrawingState> _drawings;

    private readonly SemaphoreSlim _drawGate;

    private DrawingState _drawing;

    private InkColor _drawColor;

    private int _drawPenWidth;

    private const float EraserRadius = 12f;

    private OverlayItemViewModel _selectedOverlay;

    private PixelRect _dragStart;

    private bool _loadingEditor;

    private string? _editText;

    private double _editFontSize;

    private double _editOpacity;

    private double _editX;

    private double _editY;

    private double _editWidth;

    private double _editHeight;

    private string? _editColor;

    private bool _dragging;

    private string? _heldPet;

    private PixelRect? _dragPending;

    private DateTimeOffset _lastResizeApplied;

    public const string PersonaOnText = "Persona is on.";

    private const string StillMeanwhile = "Meeting apps see your photo, still, until Persona is ready.";

    private readonly SemaphoreSlim _sourceChange;

    private bool _usePersona;

    private bool _personaIsSource;

    private IPersonaPhoto? _personaPhoto;

    private Task<IPersonaPortrait>? _personaPortrait;

    private IPersonaPortrait? _portrait;

    private int _personaAttempt;

    private bool _preparing;

    private Task? _modelsLoad;

    private Task? _disposals;

    private string? _photoPath;

    private string? _personaStatus;

    private bool _changingPhoto;

    private bool _personaShutDown;

    private string? _personaProblem;

    public const int PetHotkeys = 4;

    private PhotoViewModel? _photo;

    private const string NoHotkey = "No hotkey: set one in Settings › Hotkeys.";

    private ScreenInkSettings _screenInk;

    private ScreenInkMode _screenInkMode;

    private IScreenRecording? _screenRecording;

    private bool _recordingWithMicrophone;

    private bool _startingScreenRecording;

    private bool _quittingScreenRecording;

    private string? _screenRecordingStatus;

    private string? _screenRecordingHotkeyText;

    private string? _screenRecordingsFolderNotice;

    private ScreenRecordingSettings _screenSettings;

    private readonly List<Microphone> _microphones;

    private int _microphoneIndex;

    private string? _microphoneNote;

    private bool _recordingPanelOpen;

    private IDisposable? _meter;

    private double _microphoneLevel;

    private bool _microphoneDenied;

    private string? _screenRecordingNotice;

    private bool _microphonesListed;

    private int _shrinkResolutionIndex;

    private int _shrinkQualityIndex;

    private double _shrinkFitUnderMb;

    private bool _shrinkEditExport;

    private CancellationTokenSource? _shrinkCancel;

    private Task? _shrink;

    private double _shrinkProgress;

    private string? _shrinkStatus;

    private string? _shrunkFile;

    private string? _shrinkingName;

    private int _nextTextFrom;

    private UpdateState _updateState;

    private string? _updateVersion;

    private Task? _updateCheck;

    public AppearanceSettings Appearance => _appearance;

    /// <summary>How GenieTake looks, saved in GenieTake's own preferences.</summary>
    public int AppearanceStyleIndex
    {
        get => (int)_appearance.Style;
        // The index is cast without a range check. ChangeAppearance rejects any value that Valid()
        // would alter, so an out-of-range index leaves the look unchanged.
        set => ChangeAppearance(_appearance with { Style = (AppearanceStyle)value }, nameof(AppearanceStyleIndex));
    }

    /// <summary>Whether the window follows the system's light/dark, or a chosen one.</summary>
    public int AppearanceModeIndex
    {
        get => (int)_appearance.Mode;
        set => ChangeAppearance(_appearance with { Mode = (AppearanceMode)value }, nameof(AppearanceModeIndex));
    }

    /// <summary>Restores the saved choice and tells every view the indexes changed.</summary>
    private void InitializeAppearance()
    {
        // With no saved preferences the look starts as Solid, following the system; a saved value
        // is passed through Valid() so a damaged file cannot leave an undefined style or mode.
        _appearance = (_preferences?.Appearance ?? new AppearanceSettings(AppearanceStyle.Solid, AppearanceMode.System)).Valid();

        Notify(nameof(Appearance), nameof(AppearanceStyleIndex), nameof(AppearanceModeIndex));
    }

    /// <summary>Applies a changed look and saves it.</summary>
    private void ChangeAppearance(AppearanceSettings changed, string property)
    {
        // Anything Valid() would repair is refused rather than repaired, so a bad index from the
        // view never gets saved in a corrected form.
        if (changed == _appearance || changed.Valid() != changed)
        {
            return;
        }

        _appearance = changed;

        // A null _preferences means loading failed at startup; the change still applies for this
        // session but is not written.
        if (_preferences is not null)
        {
            SavePreferences(_preferences with { Appearance = changed });
        }

        Notify(property, nameof(Appearance));
    }

    /// <summary>The ids in the list that the add-ons screen reports missing. No screen, or an engine that does not
    /// use the AI add-on, means none.</summary>
    private List<string> MissingAddOns(string[] ids) =>
        _engine.UsesAiAddOn && this.AddOns is { } screen
            ? [.. ids.Where(id => screen.Rows.FirstOrDefault(r => r.AddOn.Id == id) is { IsInstalled: false })]
            : [];

    /// <summary>Whether an AI-only feature needs its add-ons: it cannot run and the add-ons screen reports an
    /// add-on missing.</summary>
    private bool AiNeeded(string? unavailable, string[] ids) =>
        unavailable is not null && MissingAddOns(ids).Count > 0;

    /// <summary>Brings an AI feature's missing add-ons in and moves the engine onto the installed copies; false
    /// when the install does not complete.</summary>
    private async Task<bool> EnsureAiAsync(string? unavailable, string feature, string[] ids)
    {
        // True whenever nothing has to be installed, including when the feature is unavailable for
        // some other reason. Callers must still handle the engine refusing.
        if (!AiNeeded(unavailable, ids))
        {
            return true;
        }

        // The AI add-on's folder is required even when only the face add-on was missing, because
        // the engine is always moved onto both together.
        if (await this.AddOns.EnsureAsync(MissingAddOns(ids), feature) != AddOnResult.Installed
            || this.AddOns.Folder(AiAddOnId) is not { } folder)
        {
            return false;
        }

        // The face folder is passed only when this feature asked for the face add-on.
        _engine.UseAiAddOns(folder, ids.Contains(FaceAddOnId) ? this.AddOns.Folder(FaceAddOnId) : null);

        // These properties depend on engine availability that has just changed, so the view has to
        // re-read them.
        Notify(
            nameof(CanSenseFace), nameof(FaceSensingNote),
            nameof(CanToggleFollowFace), nameof(CanToggleReactToFace), nameof(CanToggleClimbs),
            nameof(CanBubbleFollowFace), nameof(BubbleCropNote),
            nameof(CanChangeBackground), nameof(BackgroundNote));

        return true;
    }

    /// <summary>Which background view effect is on, as the radio's index (0–2, the BackgroundMode order).</summary>
    public int BackgroundIndex
    {
        get => (int)_background;

        set
        {
            var changed = (BackgroundMode)value;

            // The radio index is cast straight to the enum. An undefined value, or the mode
            // already on, does nothing.
            if (changed == _background || !Enum.IsDefined(changed))
            {
                return;
            }

            if (changed == BackgroundMode.Picture && _backgroundImage is null)
            {
                // Picking the radio with no picture has nothing to apply: put the radio back, and ask for one.
                ShowError("Choose a background picture first.");
                Notify(nameof(BackgroundIndex));
                return;
            }

            // The radio keeps its old index until the engine accepts the change, because
            // _background only moves inside SetBackgroundAsync.
            Track(ChangeBackgroundAsync(changed, _backgroundImage));
        }
    }

    /// <summary>How much the background is blurred, 0 to 100%.</summary>
    public double BlurStrength
    {
        get => _blurStrength;

        set
        {
            // NaN is dropped here because clamping and casting it would not give a meaningful
            // level.
            if (double.IsNaN(value))
            {
                return;
            }

            // Rounds half away from zero, then clamps. For example 49.5 gives 50, 150 gives 100
            // and -3 gives 0.
            var level = (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, 100);

            // For an unchanged level, notifying still snaps a slider left at 49.6 back to the 50
            // actually used. If the saved value differs from the level in memory, the code falls
            // through so the level gets saved.
            if (level == _blurStrength && (_preferences is null || _preferences.BlurStrength == level))
            {
                Notify(nameof(BlurStrength));
                return;
            }

            _blurStrength = level;
            _engine.SetBlurStrength(_blurStrength);

            if (_preferences is not null && _preferences.BlurStrength != _blurStrength)
            {
                SavePreferences(_preferences with { BlurStrength = _blurStrength });
            }

            Notify(nameof(BlurStrength));
        }
    }

    /// <summary>Whether the visible image is mirrored, saved in GenieTake's own preferences.</summary>
    public bool MirrorCamera
    {
        get => _mirrorCamera;

        set
        {
            if (value == _mirrorCamera)
            {
                return;
            }

            _mirrorCamera = value;
            _engine.SetMirror(value);

            if (_preferences is not null)
            {
                SavePreferences(_preferences with { MirrorCamera = value });
            }

            Notify(nameof(MirrorCamera));
        }
    }

    /// <summary>Whether the blur strength can be changed: the background can be changed and the blur is on.</summary>
    public bool CanChangeBlurStrength => CanChangeBackground && _background == BackgroundMode.Blur;

    /// <summary>The file name of the chosen background picture, if there is one.</summary>
    public string? BackgroundImageName => _backgroundImage is null ? null : Path.GetFileName(_backgroundImage);

    /// <summary>Whether the background can be changed right now: it is available, Persona is not the source,
    /// and no change is already under way.</summary>
    public bool CanChangeBackground => BackgroundUnavailable is null && !_personaIsSource && !_changingBackground;

    /// <summary>Why the background effect cannot be changed right now, or what is wrong with the one that is on.</summary>
    public string? BackgroundNote
    {
        get
        {
            var reason = BackgroundUnavailable ?? (_personaIsSource ? "Not used with Persona: meeting apps see the photo, not your camera." : null);

            if (reason is null && _background != BackgroundMode.Off)
            {
                reason = _engine.BackgroundProblem;
            }

            return reason;
        }
    }

    /// <summary>Makes <paramref name="path"/> the background image and switches to it. The path comes from
    /// whatever file dialog the caller has, which keeps the view-model off the concrete UI type (the same shape
    /// as <see cref="ImportClipAsync"/>).</summary>
    public Task ChooseBackgroundImageAsync(string path)
    {
        var task = ChangeBackgroundAsync(BackgroundMode.Picture, path);

        Track(task);

        return task;
    }

    private void InitializeBackground()
    {
        _backgroundImage = _preferences?.BackgroundImage;
        // A saved level outside 0–100 is clamped, and a missing one means full blur.
        _blurStrength = Math.Clamp(_preferences?.BlurStrength ?? 100, 0, 100);
        _mirrorCamera = _preferences?.MirrorCamera ?? false;

        if (_mirrorCamera)
        {
            // The saved choice; the default (off) needs none.
            _engine.SetMirror(true);
        }

        if (_blurStrength != 100)
        {
            // The saved level; the default needs none.
            _engine.SetBlurStrength(_blurStrength);
        }

        // A background is restored only if the engine can apply one now. Enum.IsDefined guards
        // against a damaged saved mode.
        if (_preferences is { Background: not BackgroundMode.Off } saved
            && Enum.IsDefined(saved.Background)
            && _engine.BackgroundUnavailable is null)
        {
            Track(RestoreBackgroundAsync(saved.Background));
        }

        BackgroundUpdated();
    }

    private async Task RestoreBackgroundAsync(BackgroundMode mode)
    {
        // remember: false keeps the saved choice untouched, so a failed restore or the blur
        // fallback does not overwrite what the user picked.
        var restored = await SetBackgroundAsync(mode, _backgroundImage, remember: false);

        if (restored.Ok)
        {
            ReportModelProblem();
            return;
        }

        // Only a failed picture falls back to blur. A failed blur reports its error and leaves the
        // background off.
        if (mode == BackgroundMode.Picture)
        {
            // The full blur the error message promises.
            _blurStrength = 100;
            _engine.SetBlurStrength(100);
        }

        if (mode == BackgroundMode.Picture && (await SetBackgroundAsync(BackgroundMode.Blur, null, remember: false)).Ok)
        {
            ShowError(restored.Error + " The background is blurred instead.");
        }
        else
        {
            ShowError(restored.Error);
        }
    }

    /// <summary>Why the background cannot be set. A missing add-on is not a reason here: choosing the effect
    /// offers to bring it in.</summary>
    private string? BackgroundUnavailable =>
        MissingAddOns(BackgroundAddOns).Count > 0 ? null : _engine.BackgroundUnavailable;

    private async Task ChangeBackgroundAsync(BackgroundMode mode, string? image)
    {
        // Turning the effect off never needs an add-on. The engine's raw reason is passed here,
        // since BackgroundUnavailable hides it while an add-on is missing.
        if (mode != BackgroundMode.Off && !await EnsureAiAsync(
                _engine.BackgroundUnavailable, "Background", BackgroundAddOns))
        {
            // Re-notifies so the radio snaps back to the mode still in force.
            BackgroundUpdated();
            return;
        }

        var result = await SetBackgroundAsync(mode, image, remember: true);

        if (!result.Ok)
        {
            ShowError(result.Error);
            return;
        }

        ReportModelProblem();
    }

    /// <summary>Shows the current background's model problem, when there is one (<see
    /// cref="IGenieTakeEngine.BackgroundProblem"/>).</summary>
    private void ReportModelProblem()
    {
        // With the effect off there is no model problem worth reporting.
        if (_background == BackgroundMode.Off)
        {
            return;
        }

        if (_engine.BackgroundProblem is { } problem)
        {
            // At a partial blur the room still shows through, so the message says so instead of
            // claiming only the background is seen.
            ShowError(_background == BackgroundMode.Blur && _blurStrength < 100
                ? $"{problem} Meeting apps see the {_blurStrength}% blur, with the room showing through, until you choose None."
                : $"{problem} Meeting apps see only the background until you choose None.");
        }
    }

    /// <summary>Applies a background change behind the busy indicator, and, on success and <paramref
    /// name="remember"/>, saves it to GenieTake's own preferences.</summary>
    private async Task<Result> SetBackgroundAsync(BackgroundMode mode, string? image, bool remember)
    {
        // While this flag is set, CanChangeBackground is false, so the radio cannot start a second
        // change during the await.
        _changingBackground = true;
        BackgroundUpdated();

        try
        {
            var result = await _engine.SetBackgroundAsync(
                mode, mode == BackgroundMode.Picture ? image : null);

            if (!result.Ok)
            {
                return result;
            }

            // Mode and image change only after the engine accepts. A failed change leaves both as
            // they were.
            _background = mode;

            if (mode == BackgroundMode.Picture)
            {
                // The picture path is kept when another mode is chosen, so it is saved alongside
                // and can be offered again later.
                _backgroundImage = image;
            }

            if (remember && _preferences is not null)
            {
                SavePreferences(_preferences with { Background = mode, BackgroundImage = _backgroundImage });
            }

            return Result.Success;
        }
        catch (Exception e)
        {
            Log($"Changing the background failed unexpectedly: {e}");
            // Exceptions become a failed Result, so callers have one error path and the busy flag
            // still clears below.
            return Result.Fail("Changing the background failed: " + e.Message);
        }
        finally
        {
            _changingBackground = false;
            BackgroundUpdated();
        }
    }

    private void BackgroundUpdated() =>
        Notify(nameof(BackgroundIndex), nameof(BackgroundImageName), nameof(CanChangeBackground), nameof(BackgroundNote),
            nameof(BlurStrength), nameof(CanChangeBlurStrength));

    /// <summary>The floating video bubble's settings. Loaded from GenieTake's own preferences, with defaults
    /// where there are none.</summary>
    public BubbleSettings Bubble => _bubble;

    /// <summary>Whether the bubble is open. View state only, never saved.</summary>
    public bool BubbleOpen
    {
        get => _bubbleOpen;

        set
        {
            if (Set(ref _bubbleOpen, value, nameof(BubbleOpen)))
            {
                Notify(nameof(BubbleWatchesFace));
            }
        }
    }

    /// <summary>The bubble's crop radio.</summary>
    public int BubbleCropIndex
    {
        get => (int)_bubble.Crop;

        set
        {
            var changed = (BubbleCrop)value;

            // Follow-face with its add-on missing installs the add-on first.
            // FollowFaceAfterAiAsync sets the crop again once the add-on is there.
            if (changed == BubbleCrop.FollowFace && AiNeeded(_engine.FaceSensingUnavailable, FaceAddOns))
            {
                // Following the face needs the add-on: bring it in first, and choose the crop once it is there.
                // The radio snaps back meanwhile.
                Track(FollowFaceAfterAiAsync());
                // Posted rather than raised inside the setter, so the snap-back reaches the view
                // after its own write of this value.
                _post(() => Notify(nameof(BubbleCropIndex)));
                return;
            }

            if (!Enum.IsDefined(changed) || (changed == BubbleCrop.FollowFace && !CanBubbleFollowFace))
            {
                // Defensive (the radio is disabled where this fails); the radio must snap back.
                _post(() => Notify(nameof(BubbleCropIndex)));
                return;
            }

            // A deliberate choice replaces the saved follow-face crop.
            _followFaceSaved = false;

            ChangeBubble(_bubble with { Crop = changed }, nameof(BubbleCropIndex));
        }
    }

    public string BubbleMarkupBadge
    {
        get
        {
            var session = _markup;

            if ((object?)session is null)
            {
                return "";
            }

            // Only live guests are counted. For example 1 gives "Sharing · 1 guest" and 0 gives
            // "Sharing · 0 guests".
            var guests = session.Guests.Count(g => g.State == GuestState.Live);
            return $"Sharing · {guests} {(guests == 1 ? "guest" : "guests")}";
        }
    }

    /// <summary>Whether the bubble's follow-face crop option is offered: available like live face tracking.</summary>
    public bool CanBubbleFollowFace => FaceSensingUnavailable is null;

    /// <summary>Why follow-face isn't offered.</summary>
    public string? BubbleCropNote => FaceSensingUnavailable;

    /// <summary>Choosing follow-face with no face add-on: bring it in, then choose the crop.</summary>
    private async Task FollowFaceAfterAiAsync()
    {
        if (await EnsureAiAsync(_engine.FaceSensingUnavailable, "Face tracking", FaceAddOns))
        {
            // Going back through the setter re-checks CanBubbleFollowFace and clears
            // _followFaceSaved.
            BubbleCropIndex = (int)BubbleCrop.FollowFace;
        }
    }

    /// <summary>Whether the open bubble follows the face.</summary>
    public bool BubbleWatchesFace => _bubbleOpen && _bubble.Crop == BubbleCrop.FollowFace;

    /// <summary>The bubble window's zoom and pan.</summary>
    public void SetBubbleView(double zoom, double panX, double panY) =>
        ChangeBubble((_bubble with { Zoom = zoom, PanX = panX, PanY = panY }).Valid());

    /// <summary>The bubble's shape.</summary>
    public int BubbleShapeIndex
    {
        get => (int)_bubble.Shape;

        set
        {
            if (Enum.IsDefined((BubbleShape)value))
            {
                ChangeBubble(_bubble with { Shape = (BubbleShape)value }, nameof(BubbleShapeIndex));
            }
        }
    }

    /// <summary>Whether the bubble's video is mirrored.</summary>
    public bool BubbleMirror
    {
        get => _bubble.Mirror;

        set => ChangeBubble(_bubble with { Mirror = value }, nameof(BubbleMirror));
    }

    /// <summary>Whether dropping the bubble near a corner snaps it there.</summary>
    public bool BubbleSnapToCorner
    {
        get => _bubble.SnapToCorner;

        set => ChangeBubble(_bubble with { SnapToCorner = value }, nameof(BubbleSnapToCorner));
    }

    /// <summary>Where the bubble window was left.</summary>
    public void MoveBubble(int x, int y) => ChangeBubble(_bubble with { X = x, Y = y });

    /// <summary>The size the bubble window was left at, clamped to the allowed bounds.</summary>
    public void ResizeBubble(int size) => ChangeBubble(_bubble with { Size = BubbleGeometry.ClampSize(size) });

    /// <summary>Restores the bubble's saved settings, repairing them.</summary>
    private void InitializeBubble()
    {
        // Defaults when nothing is saved: a circle of size 200, no saved position and the centre
        // crop. Valid() repairs whatever was loaded.
        _bubble = (_preferences?.Bubble ?? new BubbleSettings(
            BubbleShape.Circle, 200, null, null,
            BubbleCrop.Center, false, 1d, 0.5,
            0.5, true)).Valid();

        // This is true only when the saved crop is follow-face and face sensing is unavailable
        // right now.
        _followFaceSaved = _bubble.Crop == BubbleCrop.FollowFace && _engine.FaceSensingUnavailable is not null;

        if (_followFaceSaved)
        {
            // The saved choice stands, but the bubble uses the centre crop until face tracking is available;
            // saving keeps the follow-face crop.
            _bubble = _bubble with { Crop = BubbleCrop.Center };
        }

        Notify(nameof(Bubble), nameof(BubbleShapeIndex), nameof(BubbleMirror), nameof(BubbleSnapToCorner),
            nameof(BubbleCropIndex), nameof(CanBubbleFollowFace), nameof(BubbleCropNote));
    }

    private void ChangeBubble(BubbleSettings changed, string? property = null)
    {
        if (changed == _bubble)
        {
            return;
        }

        // Read before the change, so BubbleWatchesFace is notified only when it actually flips.
        var watching = BubbleWatchesFace;

        _bubble = changed;

        if (_preferences is not null)
        {
            // While _followFaceSaved holds, the file keeps the follow-face crop even though the
            // bubble shows the centre crop.
            var saved = _preferences with { Bubble = _followFaceSaved ? changed with { Crop = BubbleCrop.FollowFace } : changed };
            SavePreferences(saved);
        }

        Notify(nameof(Bubble));

        if (watching != BubbleWatchesFace)
        {
            Notify(nameof(BubbleWatchesFace));
        }

        if (property is not null)
        {
            Notify(property);
        }
    }

    /// <summary>The saved clips.</summary>
    public ObservableCollection<ClipItemViewModel> Clips { get; }

    /// <summary>The clip chosen in the list; choosing one selects it in the engine.</summary>
    public ClipItemViewModel? SelectedClip
    {
        get => _selectedClip;

        set
        {
            // Null is ignored, so a list emptied during RefreshClips cannot clear the selection.
            if (value is null || value == _selectedClip)
            {
                return;
            }

            if (!CanSelectClip)
            {
                // The list must snap back to the clip that is still selected.
                _post(() => Notify(nameof(SelectedClip)));
                return;
            }

            Track(SelectClipAsync(value));
        }
    }

    /// <summary>
    /// Clips can be chosen only while Live and when no clip operation is running.
    /// </summary>
    public bool CanSelectClip => _state == SwitchState.Live && !_clipsBusy;

    public string? ClipSelectionCaption => _state != SwitchState.Live ? "Switch to Live to choose a different Clip." : null;

    public bool IsRecording => _isRecording;

    public string RecordButtonText => _isRecording ? "Stop" : "Record";

    public string RecordButtonAccessibleName => _isRecording ? "Stop recording" : "Record";

    /// <summary>
    /// Computed from the clock on each read, so it advances only when RefreshRecordingTime is
    /// called.
    /// </summary>
    public string? RecordingText =>
        _isRecording ? "Recording " + ClipItemViewModel.FormatDuration(_time.GetUtcNow() - _recordingStarted) : null;

    /// <summary>Whether a clip operation is under way.</summary>
    public bool ClipsBusy
    {
        get => _clipsBusy;

        private set
        {
            if (Set(ref _clipsBusy, value, nameof(ClipsBusy)))
            {
                Notify(nameof(CanEditClips), nameof(CanSelectClip));
            }
        }
    }

    public bool CanEditClips => !_clipsBusy;

    public void RefreshRecordingTime() => Notify(nameof(RecordingText));

    /// <summary>Reloads the clip list from the engine, keeping its selected clip selected.</summary>
    public void RefreshClips()
    {
        // The engine's selection is captured before the list is emptied, then matched by id.
        var selected = _engine.SelectedClip?.Id;

        Clips.Clear();

        foreach (var clip in _engine.Clips)
        {
            Clips.Add(new ClipItemViewModel(
                clip.Id, clip.Name,
                clip.Duration is { } duration ? ClipItemViewModel.FormatDuration(duration) : "?",
                clip.Id == selected));
        }

        // Assigned to the field rather than the setter, so reloading never asks the engine to
        // select the clip again.
        _selectedClip = Clips.FirstOrDefault(c => c.IsSelected);

        Notify(nameof(SelectedClip));
        StateUpdated();
    }

    private Task SelectClipAsync(ClipItemViewModel clip) =>
        RunClipOperationAsync("Select a Clip", () => (Result)_engine.SelectClip(clip.Id));

    /// <summary>Starts recording a clip, or stops the one being recorded.</summary>
    public async Task RecordOrStopAsync()
    {
        if (!_isRecording)
        {
            ClipsBusy = true;

            Result started;

            try
            {
                // Starting runs off the UI thread. The finally clears the busy flag before any
                // return, including after an exception.
                started = await Task.Run(() => _engine.StartRecording());
            }
            catch (Exception e)
            {
                ReportUnexpected("Start recording", e);
                return;
            }
            finally
            {
                ClipsBusy = false;
            }

            if (!started.Ok)
            {
                ShowError(started.Error);
                return;
            }

            // The start time is stamped only after the engine confirms that recording began.
            _recordingStarted = _time.GetUtcNow();
            _isRecording = true;
            RecordingUpdated();
            return;
        }

        await RunClipOperationAsync("Stop recording", () => (Result)_engine.StopRecording());

        // Read back from the engine rather than assumed false, so a stop that failed still shows
        // as recording.
        _isRecording = _engine.IsRecording;
        RecordingUpdated();
    }

    private void RecordingUpdated() =>
        Notify(nameof(IsRecording), nameof(RecordButtonText), nameof(RecordButtonAccessibleName), nameof(RecordingText),
            nameof(CanChangeLiveSource), nameof(LiveSourceCaption), nameof(CanTogglePersona),
            nameof(PersonaUnavailableReason), nameof(CanChoosePersonaPhoto));

    /// <summary>Imports the video at <paramref name="path"/> as a clip.</summary>
    public Task ImportClipAsync(string path) =>
        RunClipOperationAsync("Import a Clip", () => (Result)_engine.ImportClip(path));

    /// <summary>Renames a clip; false when the engine refuses.</summary>
    public bool RenameClip(ClipItemViewModel clip, string newName)
    {
        Result result;

        try
        {
            result = _engine.RenameClip(clip.Id, newName);
        }
        catch (Exception e)
        {
            ReportUnexpected("Rename a Clip", e);
            // The error was already shown by ReportUnexpected. The HasError check below keeps it
            // from being replaced with a bare message.
            result = Result.Fail(e.Message);
        }

        if (!result.Ok && !HasError)
        {
            ShowError(result.Error);
        }

        // Reloads even after a refusal, so a row edited in place shows the name the engine kept
        // again.
        RefreshClips();

        return result.Ok;
    }

    public Task DeleteClipAsync(ClipItemViewModel clip) =>
        RunClipOperationAsync("Delete a Clip", () => _engine.DeleteClip(clip.Id));

    /// <summary>Runs a clip operation off the UI thread behind the busy indicator, then reloads the list.</summary>
    private async Task RunClipOperationAsync(string operation, Func<Result> work)
    {
        ClipsBusy = true;

        try
        {
            // The work runs on the thread pool, so engine calls passed in must not touch the UI.
            var result = await Task.Run(work);

            if (!result.Ok)
            {
                ShowError(result.Error);
            }
        }
        catch (Exception e)
        {
            ReportUnexpected(operation, e);
        }
        finally
        {
            ClipsBusy = false;
        }

        // This runs after the busy flag clears and whether or not the work failed, so the list
        // always matches the engine.
        RefreshClips();
    }

    private void ReportUnexpected(string operation, Exception e)
    {
        Log($"{operation} failed unexpectedly: {e}");
        ShowError(operation + " failed: " + e.Message);
    }

    private void ReadEngineState()
    {
        _state = _engine.State;
        _liveStatus = _engine.LiveStatus;
    }

    public Action<string> Log { get; init; }

    public CameraSetup Camera { get; init; }

    public Access Access { get; init; }

    public Account Account { get; init; }

    public AddOns AddOns { get; init; }

    public Task? PendingWork { get; private set; } = Task.CompletedTask;

    /// <summary>Loads the clips, overlays and GenieTake's own preferences, and restores what they hold.</summary>
    public async Task InitializeAsync()
    {
        RefreshClips();
        RefreshOverlays(null);

        // If loading fails, _preferences stays null. Every save is guarded on it, so nothing is
        // written this session.
        var loaded = AppPreferences.TryLoad(_preferencesFolder);

        if (loaded.Ok)
        {
            _preferences = loaded.Value ?? new AppPreferences(null, false);
        }
        else
        {
            ShowError(loaded.Error + " GenieTake's own preferences will not be saved this session.");
        }

        // This happens once, on the first run with preferences. Startup is switched on, and the
        // registration's own notice is preferred over the default text.
        if (_preferences is { StartupConfigured: false } && _startup.Unavailable is null)
        {
            var enabled = _startup.SetEnabled(true);

            if (!enabled.Ok)
            {
                ShowError("Could not set GenieTake to start " + StartWhen + ": " + enabled.Error);
            }
            else
            {
                StartupNotice = _startup.Notice ?? $"GenieTake now starts {StartWhen}, in the {Tray}. Turn this off here if you prefer.";
            }

            // Marked configured even when enabling failed, so it is not retried at every launch
            // and a later opt-out sticks.
            SavePreferences(_preferences with { StartupConfigured = true });
        }

        // Taken from the registration itself rather than the preferences, since the system setting
        // can change outside GenieTake.
        _startWithWindows = _startup.IsEnabled;
        _showMeDuringStandIn = _preferences?.ShowMeDuringStandIn ?? false;
        _standInBorder = _preferences?.StandInBorder ?? false;

        Notify(nameof(ShowMeDuringStandIn), nameof(StandInBorder));
        Notify(nameof(StartWithWindows), nameof(StartWithWindowsCaption));

        // Each step below reads _preferences, so they must follow the load and the startup
        // handling above.
        InitializePersona();
        InitializeBackground();
        InitializeBubble();
        InitializeScreenRecording();
        InitializeAppearance();
        InitializeHotkeys();
        InitializeScreenInk();
        InitializeTexts();
        InitializeEdit();

        _photo?.RestoreToolSettings(_preferences?.Photo);

        // Live sources are queried last, after every saved choice has been restored.
        await RefreshLiveSourcesAsync();
        StateUpdated();
    }

    public IndicatorKind Indicator { get; private set; }

    public string? IndicatorText { get; private set; }

    public string? IndicatorDetail { get; private set; }

    /// <summary>What a screen reader announces for the status indicator: its text, then the specifics it carries.</summary>
    public string IndicatorAnnouncement => IndicatorText + ". " + IndicatorDetail;
}
