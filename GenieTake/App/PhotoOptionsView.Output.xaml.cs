/*
 * Keeps a photo's output settings (scale mode and value, format, quality) and brush size in step
 * with the controls. Attach fills the controls while _loading is set, so the change handlers
 * ignore those writes. After that, each edit calls Apply, which rebuilds the whole Output record
 * from every control and refreshes the mode-dependent limits and visibility. Button handlers hand
 * off to the attached photo and do nothing before Attach.
 */
using System;
using System.Collections.Generic;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace GenieTake.App;

public sealed partial class PhotoOptionsView : UserControl
{
    private readonly HashSet<Button> _recentSwatches = [];
    private readonly List<ToggleButton> _eyedroppers = [];
    private (Panel Panel, Func<PhotoViewModel, PhotoColor?> Get, Action<PhotoViewModel, PhotoColor> Set)[] _swatches = [];
    private readonly Dictionary<Button, PhotoColor?> _swatchColors = [];
    /// <summary>
    /// Starts true so events raised during InitializeComponent and Attach don't write back; Attach
    /// clears it at the end.
    /// </summary>
    private bool _loading = true;

    public PhotoOptionsView()
    {
        InitializeComponent();
        SetUpLooks();
    }

    public PhotoViewModel? Photo { get; private set; }

    /// <summary>Loads the photo that Output controls reflect and modify.</summary>
    public void Attach(PhotoViewModel photo)
    {
        Photo = photo;
        SetUpParts();
        Bindings.Update();
        var output = photo.Output;
        ScaleBy.SelectedIndex = output.ByWidth ? 1 : 0;
        // Sets the limit for the chosen mode before the value, so a width such as 1920 isn't set
        // against percent mode's maximum of 100.
        ShowOptions();
        ScaleValue.Value = output.ByWidth ? output.MaxWidth : output.Percent;
        FormatPicker.SelectedIndex = (int)output.Format;
        QualitySlider.Value = output.Quality;
        BrushSizeSlider.Value = photo.BrushSize;
        AttachMarks(photo);
        AttachAdjustments(photo);
        _loading = false;
        // Runs again now that FormatPicker holds the photo's format, so quality visibility matches
        // it.
        ShowOptions();
    }

    private void OnOptionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || Photo is not { } photo) return;
        // Changing mode loads the stored value for the new mode with _loading set, so a 50% isn't
        // applied as a 50-pixel width; Apply then writes once.
        if (ReferenceEquals(sender, ScaleBy))
        {
            _loading = true;
            ShowOptions();
            ScaleValue.Value = ScaleBy.SelectedIndex == 1 ? photo.Output.MaxWidth : photo.Output.Percent;
            _loading = false;
        }
        Apply();
    }

    private void OnScaleValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_loading && !double.IsNaN(args.NewValue)) Apply();
    }

    private void OnQualityChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loading) Apply();
    }

    private void Apply()
    {
        if (Photo is not { } photo) return;
        bool byWidth = ScaleBy.SelectedIndex == 1;
        // A cleared box gives NaN, read as 0 and then raised to 1 below; 150.6 in percent mode
        // rounds to 151 and clamps to 100. Only the active mode's field changes.
        int value = double.IsNaN(ScaleValue.Value) ? 0 : (int)System.Math.Round(ScaleValue.Value);
        photo.Output = photo.Output with
        {
            ByWidth = byWidth,
            Percent = byWidth ? photo.Output.Percent : System.Math.Clamp(value, 1, 100),
            MaxWidth = byWidth ? System.Math.Max(1, value) : photo.Output.MaxWidth,
            Format = (PhotoFormat)System.Math.Max(0, FormatPicker.SelectedIndex),
            Quality = (int)QualitySlider.Value,
        };
        ShowOptions();
    }

    private void ShowOptions()
    {
        ScaleValue.Maximum = ScaleBy.SelectedIndex == 1 ? 100000 : 100;
        ScaleValue.Header = ScaleBy.SelectedIndex == 1 ? "Max width (pixels)" : "Scale (%)";
        QualitySlider.Visibility = FormatPicker.SelectedIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (Photo is not { } photo) return;
        await photo.SaveAsync();
    }

    private async void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (Photo is not { } photo) return;
        await photo.CopyShortcutAsync();
    }

    private async void OnRemoveBackgroundClick(object sender, RoutedEventArgs e)
    {
        if (Photo is not { } photo) return;
        await photo.RemoveBackgroundAsync();
    }

    private void OnBrushToggleClick(object sender, RoutedEventArgs e)
    {
        if (Photo is not { } photo) return;
        // IsChecked is nullable; only true turns the brush on.
        photo.IsBrushOn = BrushToggle.IsChecked == true;
    }

    private void OnBrushSizeChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_loading && Photo is { } photo) photo.BrushSize = e.NewValue;
    }

    private async void OnApplyAreaClick(object sender, RoutedEventArgs e)
    {
        if (Photo is not { } photo) return;
        await photo.ApplyAreaAsync();
    }

    private void OnClearAreaClick(object sender, RoutedEventArgs e)
    {
        Photo?.ClearAreaMask();
    }
}
