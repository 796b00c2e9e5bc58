/*
 * Builds the main window, links view-model events to UI refreshes, and fills the preview pet
 * picker from the applied catalog. The constructor creates the view-model with the window's
 * dispatcher queue, sets up the title bar, disposal on close, window size and control handlers,
 * then starts recorder setup without waiting for it. Catalog collection changes, crop-box
 * collection changes and auto-bubble property changes all lead to PopulatePreviewPetListAsync.
 * Before doing any work, that method, OnAppliedSnapshotChanged and RefreshBundledCatalogAsync each
 * check that the view-model's routed snapshot is the same object as the app's. Each activation
 * refreshes bindings and reloads the catalog unless samples are loading or processing is under
 * way.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using GenieTake.App.Cloud;
using GenieTake.App.Editing;
using GenieTake.App.ViewModels;
using GenieTake.Core.Pets;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using GenieTake.Core;
using GenieTake.App.Recording;
using System.Collections.Generic;
using GenieTake.Core.Media;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace GenieTake.App;

/// <summary>The application window: wires the UI to the view-model and the shared core.</summary>
public sealed partial class MainWindow : Window
{
    private Button AccessActionButton;
    private Button AddFootageButton;
    private Button AddImageButton;
    private InfoBar AddOnBar;
    private DropDownButton AddPetButton;
    private MenuFlyout AddPetMenu;
    private Button AddTextButton;
    private RadioButtons AppearanceModePicker;
    private RadioButtons AppearanceStylePicker;
    private Grid Backdrop;
    private Button BackgroundImageButton;
    private RadioButtons BackgroundOptions;
    private Ellipse BlobA;
    private Ellipse BlobB;
    private Ellipse BlobC;
    private Slider BlurStrengthSlider;
    private ComboBox BubbleCropPicker;
    private ComboBox BubbleShapePicker;
    private ToggleSwitch BubbleSwitch;
    private InfoBar CameraBar;
    private Grid CameraPanel;
    private ListViewItem CameraTab;
    private Button ChooserCancelButton;
    private StackPanel ChooserContent;
    private Button ChooserDownloadButton;
    private ItemsControl ChooserList;
    private TextBlock ChooserMessage;
    private ScrollViewer ChooserPanel;
    private Button ChooserSkipButton;
    private Button ClickWaveButton;
    private ListView ClipList;
    private Grid ClipsPanel;
    private ListViewItem ClipsTab;
    private Rectangle CreateDivider;
    private TextBlock CreateGroup;
    private Button DrawButton;
    private Canvas DrawLayer;
    private ToggleButton DrawOverlayButton;
    private Polyline DrawStrokeLine;
    private Button EditBlurButton;
    private Canvas EditBlurCanvas;
    private Rectangle EditBlurFrame;
    private NumberBox EditBlurHeight;
    private StackPanel EditBlurPanel;
    private NumberBox EditBlurWidth;
    private NumberBox EditBlurX;
    private NumberBox EditBlurY;
    private Grid EditCentre;
    private Button EditDeleteButton;
    private Button EditExportButton;
    private StackPanel EditExportPanel;
    private Button EditFitButton;
    private Button EditJoinButton;
    private Button EditLinkButton;
    private Canvas EditOverlayCanvas;
    private Border EditOverlayFrame;
    private NumberBox EditOverlayHeight;
    private NumberBox EditOverlayOpacity;
    private StackPanel EditOverlayPanel;
    private NumberBox EditOverlayWidth;
    private NumberBox EditOverlayX;
    private NumberBox EditOverlayY;
    private Grid EditPanel;
    private Button EditPlayButton;
    private MediaPlayerElement EditPreview;
    private StackPanel EditSegmentPanel;
    private Button EditSplitButton;
    private ListViewItem EditTab;

    public MainWindow()
    {
        InitializeComponent();

        ViewModel = new PetToppersViewModel(DispatcherQueue);
        // Activated fires on every focus change, not just the first, so bindings and their
        // resources are re-evaluated each time the window is activated.
        Activated += UpdateBindingsAndResources;
        Title = "Genie Take";

        // The assignment inside the condition both sets ExtendsContentIntoTitleBar to the support
        // result and branches on it, so the custom drag region and fader are only set up where
        // customization is supported.
        if (ExtendsContentIntoTitleBar = AppWindowTitleBar.IsCustomizationSupported())
        {
            SetTitleBar(TitleBarDragRegion);
            // The fader is not hit-testable, so clicks in its 88-pixel band reach the controls
            // beneath it.
            TitleBarFaderHost.Content = new TitleBarFader(Content as FrameworkElement)
            {
                Height = 88,
                IsHitTestVisible = false,
            };
        }

        // On close the view-model is disposed, and Preview only if it is not null.
        Closed += (_, _) =>
        {
            ViewModel.Dispose();
            Preview?.Dispose();
        };

        LogPreviewIfEnabled();

        FitPicker.SelectedIndex = 0;
        // The catalog reload runs on every activation; RefreshBundledCatalogAsync returns early
        // when the snapshot differs or work is in progress.
        Activated += async (_, _) => await RefreshBundledCatalogAsync();
        // The rebuild is fire-and-forget, so several quick catalog changes can start overlapping
        // rebuilds.
        ViewModel.Catalog.CollectionChanged += (_, _) => _ = PopulatePreviewPetListAsync();
        PreviewLooksModePicker.SelectionChanged += (_, _) =>
            ApplyLooksModeUi(GetLooksMode());
        // Applied once here so the UI matches the initial looks mode before any selection change
        // happens.
        ApplyLooksModeUi(GetLooksMode());
        // Crop-box collection changes and auto-bubble property changes share one handler, which
        // re-checks the snapshot before rebuilding the pet list.
        ViewModel.TalkBubbleCropBoxesRef.CollectionChanged += OnAppliedSnapshotChanged;
        ((INotifyPropertyChanged)ViewModel.TalkBubbleAuto).PropertyChanged += OnAppliedSnapshotChanged;
        // If the resize throws, the exception is swallowed so startup continues; a null AppWindow
        // skips the resize.
        try
        {
            var appWindow = AppWindow.GetFromWindow(WindowNative.GetWindowHandle(this));
            appWindow?.Resize(new Windows.Graphics.SizeInt32(1500, 1050));
        }
        catch
        {
        }
        RecordCamera.SelectionChanged += OnRecordCameraSelectionChanged;
        RecordMicrophone.SelectionChanged += OnRecordMicrophoneSelectionChanged;
        // Position and size changes only re-apply the placement preview; camera and microphone
        // changes have their own handlers.
        RecordPosition.SelectionChanged += (_, _) => ApplyRecordPlacementPreviewIfActive();
        RecordSize.SelectionChanged += (_, _) => ApplyRecordPlacementPreviewIfActive();
        // Recorder setup is started without being awaited, so the constructor finishes before it
        // completes.
        _ = InitializeRecorderAsync();
        UpdatePreviewForSelection();
    }

    private void UpdateBindingsAndResources(object sender, WindowActivatedEventArgs e)
    {
        Bindings.Update();
        Bindings.UpdateResources();
    }

    private void OnAppliedSnapshotChanged(object? sender, EventArgs e)
    {
        // The snapshot check and list rebuild are queued onto the window's dispatcher queue, so
        // they run on the UI thread whichever thread raised the event.
        DispatcherQueue.TryEnqueue(() =>
        {
            // This is a reference comparison: an equal but separate snapshot object still causes
            // the rebuild to be skipped.
            if (!ReferenceEquals(ViewModel.AppliedCatalogSnapshotRouted, AppliedCatalogSnapshot.GetFromApp(App.Current)))
            {
                return;
            }

            _ = PopulatePreviewPetListAsync();
        });
    }

    private async Task PopulatePreviewPetListAsync()
    {
        // The picker is cleared first, so when the snapshot check fails it is left empty rather
        // than showing stale labels.
        PreviewPetPick.ItemsSource = null;
        if (!ReferenceEquals(ViewModel.AppliedCatalogSnapshotRouted, AppliedCatalogSnapshot.GetFromApp(App.Current)))
        {
            return;
        }

        var filter = ViewModel.AppliedCatalogFilterRouted;
        // With auto bubble enabled, candidates come from the auto-bubble selection; otherwise they
        // come from the talk-bubble pet names.
        var petsSource = ViewModel.TalkBubbleAuto.IsEnabled
            ? filter.GetAutoBubbleSelectionPetNamesViaApplied()
            : filter.GetTalkBubblePetNamesViaApplied();
        // Catalog names are trimmed and compared ignoring case, so " Rex" in the catalog matches
        // "rex" from the filter.
        var onStack = ViewModel.Catalog.Select(p => p.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Order is kept after removing duplicates; ids whose genies file is missing, or that are
        // not in the catalog, are dropped.
        var storedOrdered = AppliedCatalogSnapshot.DeduplicateKeepingOrder(petsSource)
            .Where(id => filter.DoesGeniesFileExistInJsonFolder(id))
            .Where(n => onStack.Contains(n))
            .ToList();

        var storedLabels = new List<string>();
        foreach (var id in storedOrdered)
        {
            var pet = ViewModel.Catalog.FirstOrDefault(p => p.Name.Trim().Equals(id, StringComparison.OrdinalIgnoreCase));
            if (pet is null)
            {
                continue;
            }

            var name = pet.Name.Trim();
            var displayName = string.Empty;
            // If the display name fails to load, displayName stays empty and the label is the bare name.
            // Otherwise "Rex" with display name "Rexy" becomes "Rex (Rexy)".
            try
            {
                displayName = (await ViewModel.Library.LoadPetDisplayAsync(pet.Source)).Name.Trim();
            }
            catch
            {
            }

            storedLabels.Add(string.IsNullOrWhiteSpace(displayName)
                ? name
                : $"{name} ({displayName})");
        }

        // With no usable pets the picker shows only the not-applied placeholder, selected so it is
        // visible.
        if (storedLabels.Count == 0)
        {
            PreviewPetPick.ItemsSource = new List<string> { PreviewNotAppliedText };
            PreviewPetPick.SelectedIndex = 0;
            return;
        }

        PreviewPetPick.ItemsSource = storedLabels;
        // The assigned pet matches a label equal to it or starting with it plus " (": "Rex"
        // selects "Rex (Rexy)" but not "Rexford". With no match, the first label is selected.
        var active = ViewModel.AppliedCatalogFilterRouted.PickAssignedTalkBubblePetForPreview();
        var pick = string.IsNullOrWhiteSpace(active)
            ? null
            : storedLabels.FirstOrDefault(l => l.Equals(active, StringComparison.OrdinalIgnoreCase) ||
                l.StartsWith(active + " (", StringComparison.OrdinalIgnoreCase));
        PreviewPetPick.SelectedItem = pick ?? storedLabels[0];
    }

    /// <summary>Keyboard shortcuts for common actions.</summary>
    private async void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Control counts as held only when the Down flag is set in its key state for the current
        // thread.
        var ctrl = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Only Ctrl+O and Ctrl+S are handled; every other key is left for other handlers.
        if (ctrl && e.Key == VirtualKey.O) { await OpenFileAsync(); e.Handled = true; }
        else if (ctrl && e.Key == VirtualKey.S) { await SaveAsync(); e.Handled = true; }
    }

    private async Task RefreshBundledCatalogAsync()
    {
        if (!ReferenceEquals(ViewModel.AppliedCatalogSnapshotRouted, AppliedCatalogSnapshot.GetFromApp(App.Current)))
        {
            return;
        }

        // A reload is skipped while samples are loading or any processing is counted, so an
        // activation cannot reload the catalog in the middle of that work.
        if (ViewModel.LoadingSamples || ViewModel.ProcessingCount > 0)
        {
            return;
        }

        await ViewModel.LoadCatalogAsync();
        // Crop boxes from settings are applied after the catalog load finishes, so they apply to
        // the reloaded catalog.
        ViewModel.ApplyTalkBubbleCropBoxesFromSettings();
    }
}
