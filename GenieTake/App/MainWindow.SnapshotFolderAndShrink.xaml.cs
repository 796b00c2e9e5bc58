using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    // Lets the user point snapshots at another folder, starting the picker in
    // the pictures library.
    private async void OnChangeSnapshotFolderClick(object sender, RoutedEventArgs e)
    {
        var picked = await FilePicker.PickFolderAsync(this, Windows.Storage.Pickers.PickerLocationId.PicturesLibrary);
        // A null pick leaves the current folder unchanged.
        if (picked is not null && ViewModel is not null)
            ViewModel.SnapshotFolder = picked;
    }

    // ---------- Periodic snapshots ----------

    /// <summary>
    /// Hands the folder to `open` so the file manager shows it. A failure to
    /// start the process is logged rather than thrown.
    /// </summary>
    private static Task OpenFolderAsync(string folder)
    {
        try
        {
            var startInfo = new ProcessStartInfo("open");
            // ArgumentList passes the folder as one argument, so paths with spaces need no
            // quoting.
            startInfo.ArgumentList.Add(folder);
            // The process is not waited on; its handle is released at once, and a null result is
            // tolerated.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            App.Log($"Could not open {folder}: {ex.Message}");
        }
        return Task.CompletedTask;
    }

    // Opens the current snapshot folder in the file manager, creating the
    // folder first if it does not exist yet.
    private async void OnOpenSnapshotFolderClick(object sender, RoutedEventArgs e)
    {
        var folder = ViewModel?.SnapshotFolder;
        if (folder is null) return;
        try
        {
            // Does nothing if the folder already exists; path or permission failures are reported
            // below instead of thrown.
            Directory.CreateDirectory(folder);
            await OpenFolderAsync(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ViewModel!.ShowError($"Could not open {folder}: {ex.Message}");
        }
    }

    // Asks for a video file and hands it to the view model for shrinking.
    private async void OnShrinkVideoClick(object sender, RoutedEventArgs e)
    {
        // Captured before the picker await so the chosen path goes to the view model that was
        // current when the click happened.
        var vm = ViewModel;
        if (vm is null) return;
        var path = await PickFileAsync(new[] { ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv" });
        if (path is not null)
            vm.ShrinkVideo(path);
    }

    private void OnShrinkCancelClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.CancelShrink();
    }

    private void OnShrunkShowInFolderClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.OpenShrunkFolder();
    }
}
