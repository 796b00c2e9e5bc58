/*
 * Sets up the main window by building its XAML-defined controls and then subscribing handler
 * methods to their events. This routes user actions on the project list, footage list, edit, blur,
 * export, shrink and markup controls to the window's code. Every subscription shown happens once,
 * in the constructor.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using GenieTake.App.ViewModels;

namespace GenieTake.App
{
    /// <summary>
    /// Main window for the GenieTake application.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Must run before any subscription, because it creates the named controls; touching
            // them earlier would hit null fields and throw.
            InitializeComponent();

            // Wire event handlers
            ProjectListView.SelectionChanged += OnProjectSelectionChanged;
            ProjectListView.KeyDown += OnProjectListKeyDown;

            AddFootageButton.Click += OnAddFootageClick;

            // The footage list accepts drops here and is also a drag source below, so it
            // subscribes to both sets of drag events.
            FootageListView.DragOver += OnFootageDragOver;
            FootageListView.Drop += OnFootageDrop;
            FootageListView.DoubleTapped += OnFootageDoubleTapped;

            FootageListView.DragItemsStarting += OnFootageDragStarting;
            FootageListView.DragItemsCompleted += OnFootageDragCompleted;

            EditVolumeSlider.Loaded += OnEditVolumeLoaded;
            EditVolumeSlider.ValueChanged += OnEditVolumeChanged;
            // Losing pointer capture marks the end of a thumb drag, which is a separate signal
            // from the per-step ValueChanged events.
            EditVolumeSlider.PointerCaptureLost += OnEditVolumeReleased;

            // All five overlay boxes share one handler, so a change in any of them runs the same
            // code.
            OverlayXNumberBox.ValueChanged += OnEditOverlayBoxChanged;
            OverlayYNumberBox.ValueChanged += OnEditOverlayBoxChanged;
            OverlayWidthNumberBox.ValueChanged += OnEditOverlayBoxChanged;
            OverlayHeightNumberBox.ValueChanged += OnEditOverlayBoxChanged;
            OverlayValueNumberBox.ValueChanged += OnEditOverlayBoxChanged;

            EditBlurAreaButton.Click += OnEditBlurAreaClick;
            // The four blur boxes likewise share one handler.
            BlurAreaNumberBox.ValueChanged += OnEditBlurBoxChanged;
            BlurTextNumberBox.ValueChanged += OnEditBlurBoxChanged;
            BlurCropNumberBox.ValueChanged += OnEditBlurBoxChanged;
            BlurWidthNumberBox.ValueChanged += OnEditBlurBoxChanged;
            BlurApplyButton.Click += OnEditBlurApplyClick;
            BlurCancelAreaButton.Click += OnEditBlurCancelAreaClick;

            EditCancelButton.Click += OnEditBlurCancelClick;
            ExportCancelButton.Click += OnEditExportCancelClick;
            ExportOpenFolderButton.Click += OnEditExportOpenFolderClick;
            ShrinkCancelButton.Click += OnShrinkCancelClick;
            ShrunkShowInFolderButton.Click += OnShrunkShowInFolderClick;

            DrawButton.Click += OnDrawClick;
            WhiteboardButton.Click += OnWhiteboardClick;
            ClickWaveButton.Click += OnClickWaveClick;
            StartMarkupButton.Click += OnStartMarkupClick;
            NewMarkupCodeButton.Click += OnNewMarkupCodeClick;
            ClearAllButton.Click += OnClearAllMarkupClick;
        }
    }
}
