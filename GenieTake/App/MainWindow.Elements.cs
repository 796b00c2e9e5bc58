using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace GenieTake.App;

/// <summary>
/// Runs the per-element set-up helpers over the elements of Shared/MainWindow.xaml, builds the parts
/// the helpers make in code, and holds the handlers the helpers wire under their own names.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The settings footer's Quit button, made by <see cref="BuildQuitButton"/>.</summary>
    private Button QuitButton = null!;

    /// <summary>The colours a Markup guest can take, as the view model lists them.</summary>
    private ObservableCollection<GuestColourChoice>? GuestColourChoices => ViewModel?.GuestColours;

    /// <summary>A pointer arrow with its tip at (0, 0), in pixels, for the guest's view of the pointers.</summary>
    private static readonly (double X, double Y)[] Arrow =
        [(0, 0), (0, 17), (4.5, 13), (8, 20), (10.5, 19), (7, 12), (12.5, 12)];

    /// <summary>An item template whose rows the given method builds in code.</summary>
    private static DataTemplate CodeTemplate(Func<UIElement> build)
        => Uno.UI.Helpers.MarkupHelper.CreateDataTemplate(null, (_, _) => build());

    /// <summary>
    /// The rail and the lists' templates, which the window needs before any view model: from the
    /// constructor, right after InitializeComponent.
    /// </summary>
    private void SetUpElements()
    {
        // The rail.
        InitializePanels(Panels);
        InitializeRailGroups(RailGroups);
        InitializeClipsTab(ClipsTab);
        InitializeOverlaysTab(OverlaysTab);
        InitializeCameraTab(CameraTab);
        InitializeRecordingTab(RecordingTab);
        InitializeEditTab(EditTab);
        InitializePhotoTab(PhotoTab);
        InitializePresentTab(PresentTab);
        InitializeSettingsTab(SettingsTab);
        foreach (var item in Panels.Items)
        {
            if (item is ListViewItem { Content: StackPanel { Children: [Border tile, TextBlock label] } })
            {
                InitializeRailTile(tile);
                InitializeRailLabel(label);
            }
        }
        ConfigureLiveGroup(LiveGroup);
        ConfigureCreateGroup(CreateGroup);
        ConfigureShareGroup(ShareGroup);
        ConfigureCreateDivider(CreateDivider);
        ConfigureShareDivider(ShareDivider);
        InitializeSettingsDivider(SettingsDivider);

        // The lists' item templates.
        ClipList.ItemTemplate = CreateClipItemTemplate();
        ProjectList.ItemTemplate = CreateProjectItemTemplate();
        SavedTextList.ItemTemplate = CreateSavedTextRowTemplate();
        GuestColourChoice.ItemTemplate = CreateGuestColourChoiceTemplate();

        // The first-start add-on chooser.
        ChooserList.ItemTemplate = CreateAddOnChoiceTemplate();
    }

    /// <summary>
    /// The rest of the elements' set-up, whose bindings read the window's ViewModel (which raises no
    /// change of its own) or take it as their source: from <see cref="Attach"/>, once it is there.
    /// </summary>
    private void SetUpViewModelElements()
    {
        // The title, the state badge and the bars.
        InitializeAccentMarker(TitleAccentMarker);
        InitializePanelTitle(PanelTitle);
        InitializeLiveStateIcon(LiveStateIcon);
        InitializeLiveStateLabel(LiveStateLabel);
        InitializeLiveStateDetail(LiveStateDetail);
        ConfigureErrorBar(ErrorBar);
        ConfigureCameraBar(CameraBar);
        ConfigureCameraRetryButton(CameraRetryButton);
        ConfigureAddOnBar(AddOnBar);
        ConfigureAddOnProgress(AddOnProgress);
        ConfigureAddOnDownloadButton(AddOnDownloadButton);
        ConfigureAddOnRetryButton(AddOnRetryButton);
        ConfigureAddOnCancelButton(AddOnCancelButton);
        InitializeSurface(CentreSurface);

        // The live preview.
        InitializePreviewHost(PreviewHost);
        InitializePreviewFocus(PreviewFocus);
        InitializePreviewArea(PreviewArea);
        SetUpPreviewSurface(PreviewSurface);
        SetUpGhostSurface(GhostSurface);
        SetUpLiveOverSurface(LiveOverSurface);
        SetUpPreviewPlaceholder(PreviewPlaceholder);
        InitializeOverlayCanvas(OverlayCanvas);
        SetUpHandleTopLeft(HandleTopLeft);
        InitializeHandleTopRight(HandleTopRight);
        InitializeHandleBottomLeft(HandleBottomLeft);
        InitializeHandleBottomRight(HandleBottomRight);
        InitializeDrawLayer(DrawLayer);
        InitializeDrawStrokeLine(DrawStrokeLine);

        // The Switch bar.
        InitializeSwitchBar(SwitchBar);
        InitializeSwitchButton(SwitchButton);
        InitializeSwitchUnavailableText(SwitchUnavailableText);
        InitializeHotkeyText(HotkeyText);
        InitializeRecordButton(RecordButton);
        InitializeRecordButtonText(RecordButtonText);
        InitializeImportButton(ImportButton);
        InitializeRecordingText(RecordingText);

        // The Video tab's centre.
        SetUpEditCentre(EditCentre);
        InitializeEditPreview(EditPreview);
        SetUpEditEmptyText(EditEmptyText);
        SetUpEditOverlayCanvas(EditOverlayCanvas);
        SetUpEditOverlayFrame(EditOverlayFrame);
        SetUpEditBlurCanvas(EditBlurCanvas);
        SetUpEditBlurFrame(EditBlurFrame);
        SetUpEditTransport(EditTransport);
        SetUpEditPlayButton(EditPlayButton);
        SetUpEditPlayIcon(EditPlayIcon);
        SetUpEditPlayText(EditPlayText);
        SetUpEditTimeText(EditTimeText);
        SetUpEditTools(EditTools);
        SetUpEditSplitButton(EditSplitButton);
        SetUpEditJoinButton(EditJoinButton);
        SetUpEditDeleteButton(EditDeleteButton);
        SetUpEditLinkButton(EditLinkButton);
        SetUpEditUnlinkButton(EditUnlinkButton);
        SetUpEditFitButton(EditFitButton);
        SetUpEditTimeline(EditTimeline);
        SetUpPhotoCentre(PhotoCentre);


        // Overlays.
        ConfigureOverlaysPanel(OverlaysPanel);
        ConfigureOverlayDetails(OverlayDetails);
        ConfigureXBox(OverlayXBox);
        ConfigureYBox(OverlayYBox);
        ConfigureWidthBox(OverlayWidthBox);
        ConfigureHeightBox(OverlayHeightBox);
        ConfigureOpacitySlider(OverlayOpacitySlider);
        ConfigureDeleteOverlayButton(DeleteOverlayButton);
        ConfigureOverlayHint(OverlayHint);

        // Camera.
        ConfigureLiveSourceCaption(LiveSourceCaption);
        ConfigureLiveSourceSharingCaption(LiveSourceSharingCaption);
        ConfigureLiveSourceHint(LiveSourceHint);
        ConfigureLiveSourceButton(LiveSourceButton);
        SetUpMirrorCameraSwitch(MirrorCameraSwitch);
        SetUpCameraDisabledNote(CameraDisabledNote);
        SetUpBackgroundsHeader(BackgroundsHeader);
        SetUpBackgroundOptions(BackgroundOptions);
        SetUpBlurStrengthSlider(BlurStrengthSlider);
        SetUpBackgroundImageButton(BackgroundImageButton);
        SetUpBackgroundImageName(BackgroundImageName);
        SetUpBackgroundNote(BackgroundNote);
        SetUpPersonaHeader(PersonaHeader);
        SetUpPersonaNote(PersonaNote);
        SetUpPersonaPhotoButton(PersonaPhotoButton);
        SetUpPersonaPhotoName(PersonaPhotoName);
        var personaSwitch = CreatePersonaSwitch();
        personaSwitch.Header = "Use Persona";
        var resetPose = CreateResetPoseButton();
        resetPose.Content = "Reset the neutral pose";
        var persona = CreatePersonaControlsPanel();
        persona.Spacing = 6;
        persona.Children.Add(personaSwitch);
        persona.Children.Add(CreatePersonaStatus());
        persona.Children.Add(resetPose);
        var personaCard = CreateCard();
        personaCard.Child = persona;
        personaCard.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.PersonaOffered"));
        PersonaHost.Children.Add(CreatePersonaUnavailableReason());
        PersonaHost.Children.Add(personaCard);

        // Recording (the screen).
        var screenHeader = CreateSectionHeader();
        screenHeader.Text = "Screen";
        RecordScreenHost.Children.Add(screenHeader);
        RecordScreenHost.Children.Add(CreateRecordScreenButton());
        var microphoneDenied = CreateMicrophoneDeniedBar();
        microphoneDenied.Title = "GenieTake may not use the microphone";
        microphoneDenied.Severity = InfoBarSeverity.Warning;
        microphoneDenied.IsClosable = false;
        ((Button)microphoneDenied.ActionButton).Content = "Record without it";
        ((HyperlinkButton)microphoneDenied.Content).Content = "Microphone privacy settings";
        RecordScreenHost.Children.Add(microphoneDenied);
        SetUpScreenRecordingStatus(ScreenRecordingStatus);
        SetUpScreenRecordingNotice(ScreenRecordingNotice);
        SetUpScreenRecordingHotkey(ScreenRecordingHotkey);
        SetUpScreenRecordingsFolderText(ScreenRecordingsFolderText);
        SetUpOpenRecordingsFolder(OpenRecordingsFolder);
        SetUpChooseRecordingsFolderButton(ChooseRecordingsFolderButton);
        SetUpDefaultRecordingsFolderButton(DefaultRecordingsFolderButton);
        SetUpScreenRecordingsFolderNotice(ScreenRecordingsFolderNotice);
        SetUpRecordMicrophoneSwitch(RecordMicrophoneSwitch);
        SetUpMicrophoneLevel(MicrophoneLevel);
        SetUpMicrophoneNote(MicrophoneNote);

        // Present: screen ink and saved texts.
        SetUpFadeHotkeyText(FadeHotkeyText);
        SetUpWheelHotkeyText(WheelHotkeyText);
        SetUpCaptureTextHotkeyText(CaptureTextHotkeyText);
        SetUpPenCard(PenCard);
        SetUpPenWidthSlider(PenWidthSlider);
        SetUpFadeToggle(FadeToggle);
        SetUpFadeHotkeyCombo(FadeHotkeyCombo);
        SetUpFadeSecondsSlider(FadeSecondsSlider);
        SetUpTextSizeSlider(TextSizeSlider);
        SetUpWhiteboardPercentSlider(WhiteboardPercentSlider);
        SetUpNextTextCard(NextTextCard);
        SetUpNextTextHeader(NextTextHeader);
        SetUpNextTextCaption(NextTextCaption);
        SetUpNextTextStatus(NextTextStatus);

        // Present: Markup as the host.
        SetUpSectionCard(MarkupCard);
        SetUpSectionHeader(MarkupHeader);
        SetUpMarkupIntro(MarkupIntro);
        SetUpStartMarkupButton(StartMarkupButton);
        SetUpMarkupStatus(MarkupStatus);
        SetUpMarkupCodePanel(MarkupCodePanel);
        SetUpMarkupCode(MarkupCode);
        SetUpMarkupLink(MarkupLink);
        SetUpNewMarkupCodeButton(NewMarkupCodeButton);
        SetUpClearAllMarkupButton(ClearAllMarkupButton);
        SetUpStopMarkupButton(StopMarkupButton);

        // Present: Markup as a guest.
        SetUpJoinMarkupCard(JoinMarkupCard);
        SetUpJoinMarkupHeader(JoinMarkupHeader);
        SetUpJoinMarkupIntro(JoinMarkupIntro);
        SetUpJoinBox(JoinBox);
        SetUpMarkupJoinCode(MarkupJoinCode);
        SetUpMarkupGuestName(MarkupGuestName);
        var rounded = CreateRoundedTextBoxStyle();
        MarkupJoinCode.Style = rounded;
        MarkupGuestName.Style = rounded;
        MarkupLink.Style = rounded;
        SetUpJoinMarkupButton(JoinMarkupButton);
        SetUpGuestStatus(GuestStatus);
        SetUpCancelJoinMarkupButton(CancelJoinMarkupButton);
        SetUpGuestInPanel(GuestInPanel);
        SetUpGuestToolPicker(GuestToolPicker);
        SetUpGuestPenWidth(GuestPenWidth);
        SetUpGuestFadeToggle(GuestFadeToggle);
        SetUpGuestCaption(GuestCaption);
        SetUpClearMyMarkupButton(ClearMyMarkupButton);
        SetUpGuestViewSlot(GuestViewSlot);
        SetUpGuestView(GuestView);
        SetUpGuestStatusText(GuestStatusText);
        SetUpGuestFullScreenButton(GuestFullScreenButton);
        SetUpLeaveMarkupButton(LeaveMarkupButton);
        SetUpGuestStageHost(GuestStageHost);
        SetUpGuestStage(GuestStage);
        SetUpGuestImage(GuestImage);
        // The helper binds the flag itself; an ended session's picture is greyed, as Greyed says.
        GuestImage.SetBinding(UIElement.OpacityProperty, ViewModelThrough("ViewModel.IsGuestEnded", ended => Greyed(ended is true)));
        SetUpGuestInk(GuestInk);
        SetUpGuestTyping(GuestTyping);

        // Settings.
        SetUpStartupCard(StartupCard);
        SetUpStartupHeader(StartupHeader);
        SetUpStartWithWindowsToggle(StartWithWindowsToggle);
        SetUpStartupNotice(StartupNotice);
        // The helper binds Visibility to the text itself, which no binding turns into a Visibility;
        // VisibleIf does.
        StartupNotice.SetBinding(UIElement.VisibilityProperty, ViewModelThrough("ViewModel.StartupNotice", text => VisibleIf(text as string)));
        SetUpStartWithWindowsCaption(StartWithWindowsCaption);
        StartWithWindowsCaption.SetBinding(UIElement.VisibilityProperty, ViewModelThrough("ViewModel.StartWithWindowsCaption", text => VisibleIf(text as string)));
        SetUpKeepRunningCard(KeepRunningCard);
        SetUpKeepRunningCheckBox(KeepRunningCheckBox);
        SetUpKeepRunningNote(KeepRunningNote);
        SetUpFollowingSectionHeader(SnapshotsHeader);
        SetUpMutedCaption(SnapshotFolderCaption);
        var account = CreateAccountPanel();
        account.Spacing = 6;
        if (account.Children is [_, _, _, _, Button signOut, TextBlock signInCaption, Button signIn,
                                 StackPanel { Children: [TextBlock signingIn, Button cancelSignIn] }, _])
        {
            signOut.Content = "Sign out";
            signInCaption.Text = "Sign in with your GenieTake account to use GenieTake.";
            signIn.Content = "Sign in";
            signingIn.Text = "Finish signing in in your browser.";
            cancelSignIn.Content = "Cancel";
        }
        AccountHost.Children.Add(account);

        // The preview's selection box, captions and level.
        SetUpSelectionBox(SelectionBox);
        SetUpGhostCaption(GhostCaption);
        SetUpGhostCaptionBorder(GhostCaptionBorder);
        SetUpRecordingAudioLevel(RecordingAudioLevel);
        SetUpRecordingAudioLevelBorder(RecordingAudioLevelBorder);

        // The lists and pickers bound once.
        ConfigureLiveSourcePicker(LiveSourcePicker);
        SetUpMicrophonePicker(MicrophonePicker);
        SetUpPenColorPicker(PenColorPicker);
        SetUpWaveColorPicker(WaveColorPicker);
        SetUpMarkupGuestList(MarkupGuestList);
        SetUpGuestColourChoice(GuestColourChoice);

        // Overlays: drawing, the list, the selected one and the pet's controls.
        var drawColour = new ComboBox { Header = "Colour", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = MainViewModel.InkColorNames };
        drawColour.SetBinding(Selector.SelectedIndexProperty, ViewModelBinding("ViewModel.DrawColorIndex", BindingMode.TwoWay));
        AutomationProperties.SetName(drawColour, "Drawing colour");
        var drawWidth = CreateDrawPenWidthSlider();
        drawWidth.Header = "Pen width";
        var undo = CreateUndoDrawStrokeButton();
        undo.Content = "Undo";
        var clear = CreateClearDrawingButton();
        clear.Content = "Clear";
        var done = CreateDoneDrawingButton();
        done.Content = "Done";
        var drawHint = CreateMutedCaption();
        drawHint.Text = "Drag on the preview to draw on the camera; drag with the right button to rub out.";
        var drawing = CreateDrawingCard();
        drawing.Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                drawHint,
                drawColour,
                drawWidth,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { undo, clear, done } },
            },
        };
        DrawingHost.Children.Add(drawing);

        var overlays = CreateOverlayList();
        overlays.ItemTemplate = CreateOverlayItemTemplate();
        OverlayListHost.Child = overlays;

        var selected = CreateSelectedOverlayText();
        selected.SetBinding(TextBlock.TextProperty, ViewModelBinding("ViewModel.SelectedOverlayPosition", BindingMode.OneWay));
        SelectedOverlayHost.Children.Add(selected);

        var petActions = CreatePetActions();
        petActions.ItemTemplate = (DataTemplate)Root.Resources["PetActionTemplate"];
        var follow = CreatePetFollowsFaceSwitch();
        follow.Header = "Follow my face";
        var react = CreatePetReactsToFaceSwitch();
        react.Header = "React to my face";
        PetHost.Children.Add(petActions);
        PetHost.Children.Add(follow);
        PetHost.Children.Add(react);

        // Settings: add-ons, about, restart to update and quit.
        BuildSettingsFooter(SettingsStack);
        var footer = SettingsStack.Children.Count - 4;
        if (SettingsStack.Children[footer] is Border { Child: StackPanel { Children: [TextBlock addOnsHeader, TextBlock addOnsCaption, ItemsControl addOnList, TextBlock] } })
        {
            addOnsHeader.Text = "Add-ons";
            addOnsCaption.Text = "AI models some features use. Each is downloaded once and kept until you remove it.";
            addOnList.ItemTemplate = CreateAddOnRowTemplate();
        }
        if (SettingsStack.Children[footer + 1] is Border { Child: StackPanel { Children: [TextBlock aboutHeader, TextBlock version, TextBlock] } })
        {
            aboutHeader.Text = "About";
            version.Inlines.Insert(0, new Run { Text = "GenieTake " });
        }
        ((Button)SettingsStack.Children[footer + 2]).Content = "Restart to update";
        QuitButton.Content = "Quit GenieTake";
    }

    /// <summary>A binding to a path on this window, its value passed through <paramref name="convert"/>.</summary>
    private Binding ViewModelThrough(string path, Func<object?, object> convert)
        => new() { Source = this, Path = new PropertyPath(path), Mode = BindingMode.OneWay, Converter = new ThroughConverter(convert) };

    private sealed class ThroughConverter(Func<object?, object> convert) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language) => convert(value);

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => DependencyProperty.UnsetValue;
    }

    // ---------- Skin ----------

    /// <summary>Recolours one of the skin's brushes; every element painted with it follows.</summary>
    private static void SetSkinColor(string key, Color color)
        => ((SolidColorBrush)Application.Current.Resources[key]).Color = color;

    /// <summary>A system colour resource, or the forced-colours value when the theme has none.</summary>
    private Color SystemResourceColor(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) && value is Color color
            ? color
            : SystemColor(key switch
            {
                "SystemColorHighlightColor" => UIElementType.Highlight,
                "SystemColorHighlightTextColor" => UIElementType.HighlightText,
                "SystemColorWindowColor" => UIElementType.Window,
                _ => UIElementType.WindowText,
            });

    /// <summary>
    /// Keeps the window within the main display's work area: one larger than it is shrunk to it
    /// (the display's work area is in points; AppWindow sizes are in pixels).
    /// </summary>
    private void OnWindowSizeChanged(object sender, WindowSizeChangedEventArgs e)
    {
        if (GenieTake.Mac.MacWindowPanel.MainDisplay(GenieTake.Mac.MacWindowPanel.Displays()) is not { Work: { Width: > 0, Height: > 0 } work }) return;
        var scale = WindowScale();
        int width = (int)(work.Width * scale), height = (int)(work.Height * scale);
        var size = AppWindow.Size;
        if (size.Width <= width && size.Height <= height) return;
        AppWindow.Resize(new SizeInt32(Math.Min(size.Width, width), Math.Min(size.Height, height)));
    }

    // ---------- Markup guest ----------

    /// <summary>Shows the Host's latest picture, then tells the Host it is on screen.</summary>
    private async Task ShowGuestPictureAsync()
    {
        var jpeg = ViewModel?.GuestPicture;
        if (ReferenceEquals(jpeg, _shownJpeg)) return;
        _shownJpeg = jpeg;
        if (jpeg is null)
        {
            GuestImage.Source = null;
            return;
        }
        var image = new BitmapImage();
        await LoadThumbnailAsync(jpeg, image);
        // A newer picture that arrived meanwhile is the one shown.
        if (!ReferenceEquals(jpeg, _shownJpeg)) return;
        GuestImage.Source = image;
        ViewModel?.GuestPictureShown();
    }

    // ---------- The handlers the helpers wire, under their names ----------

    private void Panels_SelectionChanged(object sender, SelectionChangedEventArgs e) => OnPanelChanged(sender, e);
    private void OnSwitchClicked(object sender, RoutedEventArgs e) => OnSwitchClick(sender, e);
    private void OnRecordClicked(object sender, RoutedEventArgs e) => OnRecordClick(sender, e);
    private void OnImportFileClicked(object sender, RoutedEventArgs e) => OnImportClick(sender, e);
    private void OnAddOnRetryClick(object sender, RoutedEventArgs e) => OnAddOnDownloadClick(sender, e);

    private void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => OnPreviewHostSizeChanged(sender, e);
    private void PreviewFocus_KeyDown(object sender, KeyRoutedEventArgs e) => OnPreviewKeyDown(sender, e);
    private void PreviewSurface_RightTapped(object sender, RightTappedRoutedEventArgs e) => OnSelectionRightTapped(sender, e);
    private void Preview_PointerPressed(object sender, PointerRoutedEventArgs e) => OnDragPressed(sender, e);
    private void Preview_PointerMoved(object sender, PointerRoutedEventArgs e) => OnDragMoved(sender, e);
    private void Preview_PointerReleased(object sender, PointerRoutedEventArgs e) => OnDragReleased(sender, e);
    private void Preview_CaptureLost(object sender, PointerRoutedEventArgs e) => OnDragCaptureLost(sender, e);
    private void Handle_PointerPressed(object sender, PointerRoutedEventArgs e) => OnDragPressed(sender, e);
    private void Handle_PointerMoved(object sender, PointerRoutedEventArgs e) => OnDragMoved(sender, e);
    private void Handle_PointerReleased(object sender, PointerRoutedEventArgs e) => OnDragReleased(sender, e);
    private void Handle_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => OnDragCaptureLost(sender, e);
    private void Handle_CaptureLost(object sender, PointerRoutedEventArgs e) => OnDragCaptureLost(sender, e);
    private void Handle_RightTapped(object sender, RightTappedRoutedEventArgs e) => OnSelectionRightTapped(sender, e);
    private void DrawLayer_PointerPressed(object sender, PointerRoutedEventArgs e) => OnDrawPressed(sender, e);
    private void DrawLayer_PointerMoved(object sender, PointerRoutedEventArgs e) => OnDrawMoved(sender, e);
    private void DrawLayer_PointerReleased(object sender, PointerRoutedEventArgs e) => OnDrawReleased(sender, e);
    private void DrawLayer_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => OnDrawCaptureLost(sender, e);

    private void OverlayList_SelectionChanged(object sender, SelectionChangedEventArgs e) => OnOverlaySelectionChanged(sender, e);
    private void OverlayList_PreviewKeyDown(object sender, KeyRoutedEventArgs e) => OnOverlayListKeyDown(sender, e);
    private void DeleteOverlayButton_Click(object sender, RoutedEventArgs e) => OnDeleteOverlayClick(sender, e);
    private void UndoDrawStrokeButton_Click(object sender, RoutedEventArgs e) => OnUndoDrawStrokeClick(sender, e);
    private void ClearDrawingButton_Click(object sender, RoutedEventArgs e) => OnClearDrawingClick(sender, e);
    private void DoneDrawingButton_Click(object sender, RoutedEventArgs e) => OnDoneDrawingClick(sender, e);

    private void LiveSourcePicker_SelectionChanged(object sender, SelectionChangedEventArgs e) => OnLiveSourceSelectionChanged(sender, e);
    private void LiveSourceButton_Click(object sender, RoutedEventArgs e) => OnRefreshSourcesClick(sender, e);
    private void SelectBackground_Click(object sender, RoutedEventArgs e) => OnChooseBackgroundImageClick(sender, e);
    private void SelectPersonaPhoto_Click(object sender, RoutedEventArgs e) => OnChoosePersonaPhotoClick(sender, e);

    private void OnRecordScreenClicked(object sender, RoutedEventArgs e) => OnRecordScreenClick(sender, e);
    private void OnRecordWithoutMicrophoneClicked(object sender, RoutedEventArgs e) => OnRecordWithoutMicrophoneClick(sender, e);
    private void OnMicrophonePrivacyLinkClicked(object sender, RoutedEventArgs e) => OnMicrophonePrivacyClick(sender, e);
    private void OpenRecordingsFolder_Click(object sender, RoutedEventArgs e) => OnOpenRecordingsFolderClick(sender, e);

    private void RenameProjectClick(object sender, RoutedEventArgs e) => OnRenameProjectClick(sender, e);
    private void DeleteProjectClick(object sender, RoutedEventArgs e) => OnDeleteProjectClick(sender, e);
    private void EditPlayButton_Click(object sender, RoutedEventArgs e) => OnEditPlayClick(sender, e);
    private void EditSplitButton_Click(object sender, RoutedEventArgs e) => OnEditSplitClick(sender, e);
    private void EditJoinButton_Click(object sender, RoutedEventArgs e) => OnEditJoinClick(sender, e);
    private void EditDeleteButton_Click(object sender, RoutedEventArgs e) => OnEditDeleteClick(sender, e);
    private void CommandLink_Clicked(object sender, RoutedEventArgs e) => OnEditLinkClick(sender, e);
    private void CommandUnlink_Clicked(object sender, RoutedEventArgs e) => OnEditUnlinkClick(sender, e);
    private void CommandFit_Clicked(object sender, RoutedEventArgs e) => OnEditFitClick(sender, e);
    private void EditOverlayCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => OnEditOverlayCanvasSizeChanged(sender, e);
    private void EditOverlayFrame_PointerPressed(object sender, PointerRoutedEventArgs e) => OnEditOverlayPressed(sender, e);
    private void EditOverlayFrame_PointerMoved(object sender, PointerRoutedEventArgs e) => OnEditOverlayMoved(sender, e);
    private void EditOverlayFrame_PointerReleased(object sender, PointerRoutedEventArgs e) => OnEditOverlayReleased(sender, e);
    private void EditOverlayFrame_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => OnEditOverlayCaptureLost(sender, e);
    private void EditBlurCanvas_PointerPressed(object sender, PointerRoutedEventArgs e) => OnEditBlurPressed(sender, e);
    private void EditBlurCanvas_PointerMoved(object sender, PointerRoutedEventArgs e) => OnEditBlurMoved(sender, e);
    private void EditBlurCanvas_PointerReleased(object sender, PointerRoutedEventArgs e) => OnEditBlurReleased(sender, e);
    private void EditBlurCanvas_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => OnEditBlurCaptureLost(sender, e);

    private void OnCancelJoinMarkupClick(object sender, RoutedEventArgs e) => OnLeaveMarkupClick(sender, e);
    private void LeaveMarkupButton_Click(object sender, RoutedEventArgs e) => OnLeaveMarkupClick(sender, e);
    private void GuestStageHost_SizeChanged(object sender, SizeChangedEventArgs e) => OnGuestStageHostSizeChanged(sender, e);
    private void GuestInk_PointerPressed(object sender, PointerRoutedEventArgs e) => OnGuestInkPressed(sender, e);
    private void GuestInk_PointerMoved(object sender, PointerRoutedEventArgs e) => OnGuestInkMoved(sender, e);
    private void GuestInk_PointerReleased(object sender, PointerRoutedEventArgs e) => OnGuestInkReleased(sender, e);
    private void GuestInk_PointerCanceled(object sender, PointerRoutedEventArgs e) => OnGuestInkReleased(sender, e);
    private void GuestInk_PointerCaptureLost(object sender, PointerRoutedEventArgs e) => OnGuestInkReleased(sender, e);
    private void GuestInk_PointerExited(object sender, PointerRoutedEventArgs e) => OnGuestInkExited(sender, e);
    private void GuestTyping_KeyDown(object sender, KeyRoutedEventArgs e) => OnGuestTypingKeyDown(sender, e);
    private void GuestTyping_LostFocus(object sender, RoutedEventArgs e) => OnGuestTypingLostFocus(sender, e);

    private void RestartToUpdateButton_Click(object sender, RoutedEventArgs e) => OnRestartToUpdateClick(sender, e);
    private void QuitButton_Click(object sender, RoutedEventArgs e) => OnQuitClick(sender, e);
}
