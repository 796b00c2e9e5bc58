/*
 * Routes the main window's XAML events to its view model and to the window's host. Most handlers
 * check that ViewModel is set and forward one call. Async handlers await view-model tasks inside
 * async void methods. Row buttons find their target object in their Tag. Menus are built in code
 * when they open, and quit, retry and access requests go out through events. The static helpers
 * turn bound values into visibility, opacity and display text.
 */
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage.Pickers;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Inverts the usual mapping: true gives Collapsed and false gives Visible, so an element hides
    /// while its flag is set.
    /// </summary>
    public static Visibility CollapsedIfTrue(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

    private void OnOverlaySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only forwards when a view model exists and the selection is an overlay. A cleared
        // selection (null SelectedItem) leaves vm.SelectedOverlay at its previous value.
        if (ViewModel is { } vm && OverlayList.SelectedItem is OverlayItemViewModel item)
        {
            vm.SelectedOverlay = item;
        }
    }

    private void OnLiveSourceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same rule as overlays: a null or non-string selection keeps the previously selected live
        // source.
        if (ViewModel is { } vm && LiveSourcePicker.SelectedItem is string source)
        {
            vm.SelectedLiveSource = source;
        }
    }

    private void OnErrorBarClosed(InfoBar sender, InfoBarClosedEventArgs args) => ViewModel?.DismissError();

    private void OnSwitchClick(object sender, RoutedEventArgs e) => ViewModel?.Switch();
    private async void OnRecordScreenClick(object sender, RoutedEventArgs e) { if (ViewModel is { } vm) await vm.StartOrStopScreenRecordingAsync(); }
    private void OnOpenRecordingsFolderClick(object sender, RoutedEventArgs e) => ViewModel?.OpenScreenRecordingsFolder();
    private async void OnChooseRecordingsFolderClick(object sender, RoutedEventArgs e)
    {
        // The picker opens on the Desktop. Cancelling gives null, so the current recordings folder
        // is kept.
        var folder = await FilePicker.PickFolderAsync(this, PickerLocationId.Desktop);
        if (folder is not null)
        {
            ViewModel?.ChooseScreenRecordingsFolder(folder);
        }
    }

    /// <summary>
    /// Passes null rather than a picked folder, unlike the choose handler above.
    /// </summary>
    private void OnDefaultRecordingsFolderClick(object sender, RoutedEventArgs e) => ViewModel?.ChooseScreenRecordingsFolder(null);
    private void OnRestartToUpdateClick(object sender, RoutedEventArgs e) => ViewModel?.RestartToUpdate();
    private async void OnAddOnDownloadClick(object sender, RoutedEventArgs e) { if (ViewModel?.AddOns is { } addOns) await addOns.DownloadAsync(); }
    private void OnAddOnCancelClick(object sender, RoutedEventArgs e) => ViewModel?.AddOns?.Cancel();
    private void OnRemoveAddOnClick(object sender, RoutedEventArgs e)
    {
        // Direct cast, so a sender that is not a FrameworkElement throws InvalidCastException. A
        // Tag that is not an AddOnRow is ignored.
        if (((FrameworkElement)sender).Tag is AddOnRow row)
        {
            ViewModel?.AddOns?.Remove(row);
        }
    }

    /// <summary>
    /// Builds display text, e.g. "Voices" becomes "Remove Voices".
    /// </summary>
    public static string RemoveAddOnName(string name) => "Remove " + name;

    private void OnDrawClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleDraw();
    private async void OnStartMarkupClick(object sender, RoutedEventArgs e) { if (ViewModel is { } vm) await vm.StartMarkupAsync(); }
    private void OnStopMarkupClick(object sender, RoutedEventArgs e) => ViewModel?.StopMarkup();

    private void OnAllowGuestClick(object sender, RoutedEventArgs e)
    {
        // Each guest-row handler takes its MarkupGuestRow from the sender's Tag. Any other sender
        // or Tag does nothing.
        if (sender is FrameworkElement element && element.Tag is MarkupGuestRow row) { row.Allow(); }
    }

    private void OnDenyGuestClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is MarkupGuestRow row) { row.Deny(); }
    }

    private void OnRemoveGuestClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is MarkupGuestRow row) { row.Remove(); }
    }

    private void OnCanDrawGuestClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox box && box.Tag is MarkupGuestRow row)
        {
            // IsChecked is a nullable bool, so comparing with true turns the indeterminate (null)
            // state into false.
            row.CanDraw = box.IsChecked == true;
        }
    }

    private void OnClearGuestClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is MarkupGuestRow row) { row.ClearMarkup(); }
    }

    private void OnClearAllMarkupClick(object sender, RoutedEventArgs e) => ViewModel?.ClearAllMarkup();
    private void OnNewMarkupCodeClick(object sender, RoutedEventArgs e) => ViewModel?.NewMarkupCode();

    /// <summary>
    /// E.g. ("Allow", "Guest 2") gives "Allow Guest 2".
    /// </summary>
    public static string GuestAction(string action, string name) => $"{action} {name}";
    /// <summary>
    /// Opacity 0.35 while in use, otherwise fully opaque.
    /// </summary>
    public static double Greyed(bool inUse) => inUse ? 0.35 : 1;

    private void OnWhiteboardClick(object sender, RoutedEventArgs e) => ViewModel?.ToggleWhiteboard();
    private void OnClickWaveClick(object sender, RoutedEventArgs e) => ViewModel?.ShowClickWave();
    private void OnRestartTextsClick(object sender, RoutedEventArgs e) => ViewModel?.RestartTexts();

    /// <summary>
    /// E.g. ("Intro", "Ctrl+1", true) gives "Intro, hotkey Ctrl+1, next". When isNext is false the
    /// suffix is dropped.
    /// </summary>
    public static string SavedTextName(string title, string hotkey, bool isNext) =>
        title + ", hotkey " + hotkey + (isNext ? ", next" : "");

    private async void OnRecordClick(object sender, RoutedEventArgs e) { if (ViewModel is { } vm) await vm.RecordOrStopAsync(); }

    private async void OnImportClick(object sender, RoutedEventArgs e)
    {
        // Short-circuits, so the picker only opens when a view model exists. A cancelled pick
        // gives null and skips the import.
        if (ViewModel is { } vm && await PickFileAsync(".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv") is { } path)
        {
            await vm.ImportClipAsync(path);
        }
    }

    private async void OnAddImageClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm && await PickFileAsync(".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff") is { } path)
        {
            await vm.AddImageOverlayAsync(path);
        }
    }

    private void OnAddTextClick(object sender, RoutedEventArgs e) => ViewModel?.AddTextOverlay();

    /// <summary>
    /// The Add Pet submenu, rebuilt each time it opens because the pet list can change.
    /// "No starter pets were installed" is only shown when the list is empty.
    /// </summary>
    private void OnAddPetMenuOpening(object sender, object e)
    {
        // Cleared first so that opening the menu again does not append a second copy of every pet.
        AddPetMenu.Items.Clear();
        // A missing view model or pet list counts as empty, which leads to the placeholder item
        // below.
        foreach (var pet in ViewModel?.StarterPets ?? [])
        {
            var item = new MenuFlyoutItem { Text = pet.Title, Tag = pet.Name };
            // Each foreach iteration has its own pet variable, so every item's lambda adds the pet
            // it was built for.
            item.Click += async (_, _) =>
            {
                if (ViewModel is not { } vm)
                {
                    return;
                }

                // The button stays disabled while a pet is being added, so the add cannot be
                // started again meanwhile. The finally block turns it back on even if
                // AddStarterPetAsync throws.
                AddPetButton.IsEnabled = false;
                try { await vm.AddStarterPetAsync(pet.Name); }
                finally { AddPetButton.IsEnabled = true; }
            };
            AddPetMenu.Items.Add(item);
        }

        // Zero items can only mean no pet was added above.
        if (AddPetMenu.Items.Count == 0)
        {
            AddPetMenu.Items.Add(new MenuFlyoutItem { Text = "No starter pets were installed with GenieTake", IsEnabled = false });
        }
    }

    private void OnPetActionClick(object sender, RoutedEventArgs e)
    {
        // The Tag is the action name stored on each item of the right-click menu. Senders with a
        // non-string Tag are ignored.
        if (sender is FrameworkElement { Tag: string name })
        {
            ViewModel?.CommandSelectedPet(name);
        }
    }

    /// <summary>
    /// The live preview's right-click: a menu of the selected pet's actions, shown only
    /// while a pet is selected.
    /// </summary>
    private void OnSelectionRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Returns without setting Handled, so the right-tap keeps routing when there is no pet to
        // act on.
        if (ViewModel is not { } vm || !vm.IsPetSelected)
        {
            return;
        }

        var menu = new MenuFlyout();
        foreach (var action in vm.SelectedPetActions)
        {
            var item = new MenuFlyoutItem { Text = action.Title, Tag = action.Name };
            // An empty hotkey leaves the item's accelerator text at its default.
            if (action.Hotkey.Length > 0)
            {
                item.KeyboardAcceleratorTextOverride = action.Hotkey;
            }

            // Shares the pet-action handler, which reads the action name back from Tag.
            item.Click += OnPetActionClick;
            menu.Items.Add(item);
        }

        // GetPosition is taken relative to the same element, so the flyout opens at the pointer.
        menu.ShowAt((FrameworkElement)sender, e.GetPosition((FrameworkElement)sender));
        e.Handled = true;
    }

    private void OnDeleteOverlayClick(object sender, RoutedEventArgs e) => ViewModel?.DeleteSelectedOverlay();

    private async void OnRefreshSourcesClick(object sender, RoutedEventArgs e) { if (ViewModel is { } vm) await vm.RefreshLiveSourcesAsync(); }

    private async void OnChoosePersonaPhotoClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm && await PickFileAsync(".jpg", ".jpeg", ".png") is { } path)
        {
            await vm.ChoosePersonaPhotoAsync(path);
        }
    }

    private async void OnChooseBackgroundImageClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm && await PickFileAsync(".jpg", ".jpeg", ".png", ".bmp") is { } path)
        {
            await vm.ChooseBackgroundImageAsync(path);
        }
    }

    private void OnResetPoseClick(object sender, RoutedEventArgs e) => ViewModel?.ResetPose();
    /// <summary>
    /// Each of these four raises an event for the window's host. With no subscriber, ?.Invoke does
    /// nothing.
    /// </summary>
    private void OnQuitClick(object sender, RoutedEventArgs e) => QuitRequested?.Invoke();
    private void OnRetryClick(object sender, RoutedEventArgs e) => RetryRequested?.Invoke();
    private void OnCameraRetryClick(object sender, RoutedEventArgs e) => CameraRetryRequested?.Invoke();
    private void OnAccessActionClick(object sender, RoutedEventArgs e) => AccessActionRequested?.Invoke();
    private async void OnSignInClick(object sender, RoutedEventArgs e) { if (ViewModel?.Account is { } account) await account.SignInAsync(); }
    private void OnCancelSignInClick(object sender, RoutedEventArgs e) => ViewModel?.Account?.CancelSignIn();
    private async void OnSignOutClick(object sender, RoutedEventArgs e) { if (ViewModel?.Account is { } account) await account.SignOutAsync(); }
    private async void OnRenameClipClick(object sender, RoutedEventArgs e)
    {
        // Clip buttons carry their ClipItemViewModel in Tag. Anything else is ignored.
        if (sender is FrameworkElement element && element.Tag is ClipItemViewModel clip)
        {
            await RenameClipAsync(clip);
        }
    }

    private async void OnDeleteClipClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is ClipItemViewModel clip)
        {
            await ConfirmDeleteClipAsync(clip);
        }
    }

    /// <summary>F2 renames, Delete removes — both act on the focused clip.</summary>
    private async void OnClipListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Reads the focused element rather than the sender, because the key event comes from the
        // list. Only a focused ListViewItem that holds a clip counts.
        if ((e.Key is Windows.System.VirtualKey.Delete or Windows.System.VirtualKey.F2)
            && FocusManager.GetFocusedElement(Content.XamlRoot) is ListViewItem { Content: ClipItemViewModel clip })
        {
            // Set before any await: an async void handler returns to the event system at its first
            // await, so setting Handled later would come too late to stop routing.
            e.Handled = true;
            if (e.Key == Windows.System.VirtualKey.F2)
            {
                await RenameClipAsync(clip);
            }
            else
            {
                await ConfirmDeleteClipAsync(clip);
            }
        }
    }

    /// <summary>
    /// Space toggles the focused overlay's visibility.
    /// </summary>
    private void OnOverlayListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Space
            && FocusManager.GetFocusedElement(Content.XamlRoot) is ListViewItem { Content: OverlayItemViewModel item })
        {
            // Flips the focused overlay's own Visible flag. Handled keeps Space from also reaching
            // the list's default handling.
            item.Visible = !item.Visible;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Every file pick, whatever its type, opens in the Videos library.
    /// </summary>
    private Task<string?> PickFileAsync(params string[] extensions) =>
        FilePicker.PickFileAsync(this, PickerLocationId.VideosLibrary, extensions);

    /// <summary>The backing scale, for mapping a bitmap's pixel size to window DIPs.</summary>
    private double WindowScale() => 1;

    /// <summary>
    /// When Native reports failure, the quit request is queued on the dispatcher rather than
    /// invoked directly, so it runs after the current close handling returns.
    /// </summary>
    private void HideOnClose()
    {
        // The close box hides the window instead of quitting.
        if (Native(() => Mac.Native.HideMainWindow(1)))
        {
            // Returning here keeps a successful native hide from also queuing a quit.
            return;
        }

        // No native sidecar: the close button keeps the quit behavior.
        DispatcherQueue.TryEnqueue(() => QuitRequested?.Invoke());
    }

    /// <summary>Withdraws the window for a capture.</summary>
    private void HideForGrab() => Native(() => Mac.Native.HideMainWindow(0));

    /// <summary>Shows the main window again.</summary>
    private void BringToFront() => Native(Mac.Native.ShowMainWindow);
}
