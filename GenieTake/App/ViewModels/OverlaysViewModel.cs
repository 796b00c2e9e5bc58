using GenieTake.Core;
using GenieTake.Core.Pets;

namespace GenieTake.App.ViewModels;

/// <summary>One thing on the screen, as the Overlays list sees it.</summary>
public sealed class OverlayItemViewModel : Observable
{
    private readonly Func<string, bool, bool> _setVisible;
    private bool _visible;

    public OverlayItemViewModel(string id, string title, bool visible, Func<string, bool, bool> setVisible)
    {
        _setVisible = setVisible;
        _visible = visible;
        Id = id;
        Title = title;
    }

    public string Id { get; }
    public string Title { get; }

    public bool Visible
    {
        get => _visible;
        set
        {
            // The callback runs only on a real change, and a refusal keeps the old value. Notify
            // runs regardless, so a bound toggle snaps back.
            if (value != _visible && _setVisible(Id, value))
                _visible = value;

            Notify(nameof(Visible));
        }
    }

    /// <summary>
    /// Checked in this order: text; an image directly in drawingsFolder (case-insensitive, and the
    /// folder must be a full path with no trailing separator to match); a pet, titled by its folder
    /// name, e.g. .../Cat/idle.png by "Cat"; otherwise the image's file name.
    /// </summary>
    public static string TitleOf(Overlay overlay, string? drawingsFolder = null) =>
        overlay.Kind == OverlayKind.Text ? "Text: " + overlay.Text
        : overlay.ImagePath is not null &&
          drawingsFolder is not null &&
          string.Equals(Path.GetDirectoryName(Path.GetFullPath(overlay.ImagePath)), drawingsFolder, StringComparison.OrdinalIgnoreCase)
            ? "Drawing"
        : PetManifest.IsPet(overlay.ImagePath ?? "")
            ? "Pet: " + PetLibrary.Title(Path.GetFileName(Path.GetDirectoryName(overlay.ImagePath)!) ?? "")
        : "Image: " + Path.GetFileName(overlay.ImagePath);
}

/// <summary>One Pet folder the app keeps seeing — Name is its folder name; Title is the pet.json
/// name when one's there, else the folder it is.</summary>
public sealed record PetChoice(string Name, string Title);

/// <summary>One of a Pet's extra actions, with the action's own hotkey in the Pets page's column
/// next to its name.</summary>
public sealed record PetActionItem(string Name, string Title, string Hotkey);
