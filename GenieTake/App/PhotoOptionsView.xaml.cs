/*
 * Wires the photo options panel's controls to the PhotoViewModel in Photo: four adjustment sliders
 * and a grayscale switch, colour sections with a "+" picker button and an eyedropper toggle, and
 * one shared colour flyout. Slider moves only preview adjustments, which are committed on pointer
 * release, lost capture or key up. Changes raised by the view model are copied back into the
 * controls under the _loading guard so they don't echo back. The colour flyout is built on first
 * use. Each opening creates a PhotoColorChoice in _choice that the picker and hex box feed, and
 * closing the flyout either cancels or closes it depending on whether Escape was pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace GenieTake.App;

public sealed partial class PhotoOptionsView : UserControl
{
    /// <summary>Internal data format for dragging the image out of the app.</summary>
    internal const string DragOutFormat = "GenieTake.PhotoDragOut";

    // The shared colour editor: one live picker and one hex field, reused for every colour.
    private Flyout _colorFlyout;
    private ColorPicker _colorPicker;
    private TextBox _hexBox;
    /// <summary>
    /// The choice for the current opening of the flyout. It is set in OpenColorPicker and cleared
    /// when the flyout closes, and while it is null, picker changes are ignored.
    /// </summary>
    private PhotoColorChoice _choice;
    /// <summary>
    /// Becomes true once Escape is pressed after an opening. It makes closing cancel the choice and
    /// stops lost focus from applying the hex text.
    /// </summary>
    private bool _escaped;
    /// <summary>
    /// Set while ShowInPicker writes the picker, so the ColorChanged this raises isn't taken as a
    /// user's choice.
    /// </summary>
    private bool _showingInPicker;

    void AttachAdjustments(PhotoViewModel photo)
    {
        // The pointer handlers are added with handledEventsToo set to true, so they run even when
        // the slider marks those events handled itself.
        foreach (var slider in new Slider[] { BrightnessSlider, ContrastSlider, SaturationSlider, SharpenSlider })
        {
            // Commit when a drag finishes. A press (without moving, or on the value text box) captures
            // the pointer either way, so the lost-capture handler catches presses that aren't drags.
            slider.AddHandler(UIElement.PointerReleasedEvent,
                new PointerEventHandler((_, _) => Photo?.CommitAdjustments()), true);
            slider.AddHandler(UIElement.PointerCaptureLostEvent,
                new PointerEventHandler((_, _) => Photo?.CommitAdjustments()), true);
            // Keyboard changes.
            slider.KeyUp += (_, _) => Photo?.CommitAdjustments();
        }
        // Later model-side changes to Adjustments are pushed back into the controls, and
        // ShowAdjustments fills them now.
        photo.PropertyChanged += OnAdjustmentsChanged;
        ShowAdjustments(photo);
    }

    void OnAdjustmentsChanged(object sender, PropertyChangedEventArgs e)
    {
        // Reads the current Photo rather than the sender, and ignores every other property.
        var photo = Photo;
        if (photo is not null && e.PropertyName == nameof(PhotoViewModel.Adjustments))
            ShowAdjustments(photo);
    }

    void ShowAdjustments(PhotoViewModel photo)
    {
        // The previous _loading is restored, not cleared, so a call made while already loading
        // stays guarded. Writing the sliders and the switch raises their change events, which then
        // return early without writing back.
        var loading = _loading;
        _loading = true;
        var a = photo.Adjustments;
        BrightnessSlider.Value = a.Brightness;
        ContrastSlider.Value = a.Contrast;
        SaturationSlider.Value = a.Saturation;
        SharpenSlider.Value = a.Sharpen;
        GrayscaleSwitch.IsOn = a.Grayscale;
        _loading = loading;
    }

    void OnAdjustmentChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_loading || Photo is not { } photo) return;
        var adjustments = photo.Adjustments;
        // All four sliders are read each time, not only the one that moved. Math.Round rounds
        // halves to even, so 12.6 gives 13 but 12.5 gives 12.
        adjustments = adjustments with { Brightness = (int)Math.Round(BrightnessSlider.Value) };
        adjustments = adjustments with { Contrast = (int)Math.Round(ContrastSlider.Value) };
        adjustments = adjustments with { Saturation = (int)Math.Round(SaturationSlider.Value) };
        adjustments = adjustments with { Sharpen = (int)Math.Round(SharpenSlider.Value) };
        // This is only a preview. The handlers added in AttachAdjustments commit it when the drag
        // or key press ends.
        photo.PreviewAdjustments(adjustments);
    }

    void OnGrayscaleToggled(object sender, RoutedEventArgs e)
    {
        if (_loading || Photo is not { } photo) return;
        var adjustments = photo.Adjustments;
        adjustments = adjustments with { Grayscale = GrayscaleSwitch.IsOn };
        // A toggle has no drag, so it sets the adjustments at once instead of previewing them.
        photo.SetAdjustments(adjustments);
    }

    void OnResetAdjustmentsClick(object sender, RoutedEventArgs e) => Photo?.ResetAdjustments();

    /// <summary>A "Colors" section: a "+" that opens the picker and an eyedropper.</summary>
    void AddColorButtons(Panel panel, Func<PhotoViewModel, PhotoColor?> get, Action<PhotoViewModel, PhotoColor> set)
    {
        // The panel's Tag goes into the accessible names to tell the sections apart.
        var add = RoundButton<Button>("\uE790", $"{panel.Tag}: More colours", "More colours");
        add.Click += (_, _) => OpenColorPicker(add, get, set);
        var eyedropper = RoundButton<ToggleButton>("\uEF3C", $"{panel.Tag}: Eyedropper",
            "Eyedropper: click the picture to take its colour. Esc cancels");
        eyedropper.Click += (_, _) =>
        {
            if (Photo is not { } photo) return;
            if (eyedropper.IsChecked != true) { photo.CancelEyedropper(); return; }
            // A picked colour goes to this section's setter, for the photo that was current when
            // the eyedropper started.
            photo.StartEyedropper(color => set(photo, color));
            // Only the button that turned the eyedropper on stays on.
            foreach (var other in _eyedroppers)
                other.IsChecked = other == eyedropper && photo.IsEyedropperOn;
        };
        // The "+" and the eyedropper are appended after the section's existing children, so they
        // are the last two. OnColorsChanged relies on this to insert recent colours before them
        // and to find the eyedropper as the last child.
        _eyedroppers.Add(eyedropper);
        panel.Children.Add(add);
        panel.Children.Add(eyedropper);
    }

    static T RoundButton<T>(string glyph, string name, string tip) where T : ButtonBase, new()
    {
        // A corner radius of half the 26 size makes the button round.
        var button = new T
        { Width = 26, Height = 26, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), CornerRadius = new CornerRadius(13),
            Content = new FontIcon { Glyph = glyph, FontSize = 13 } };
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    void OnColorsChanged(object sender, PropertyChangedEventArgs e)
    {
        if (Photo is not { } photo) return;
        if (e.PropertyName == nameof(PhotoViewModel.IsEyedropperOn))
        {
            // The eyedropper went off, so turn off every eyedropper button.
            if (!photo.IsEyedropperOn)
                foreach (var eyedropper in _eyedroppers)
                    eyedropper.IsChecked = false;
            // Turned on without a button: check the eyedropper of the current tool's colours.
            else if (!_eyedroppers.Any(t => t.IsChecked == true))
            {
                // The eyedropper is the section's last child, because AddColorButtons appends it
                // last.
                var children = (photo.Tool == PhotoTool.Text ? TextInkSwatches : ShapeInkSwatches).Children;
                ((ToggleButton)children[children.Count - 1]).IsChecked = true;
            }
        }
        if (e.PropertyName != nameof(PhotoViewModel.RecentColors)) return;
        foreach (var (panel, _, set) in _swatches)
        {
            // ToList copies the matches first, so removing them doesn't disturb the enumeration.
            // Each removed swatch is also dropped from _swatchColors and _recentSwatches.
            foreach (var old in panel.Children.OfType<Button>().Where(_recentSwatches.Contains).ToList())
            {
                panel.Children.Remove(old);
                _swatchColors.Remove(old);
                _recentSwatches.Remove(old);
            }
            // The recent colours go in front of the "+" and the eyedropper, which come last.
            int insert = panel.Children.Count - 2;
            // For example, three swatches plus "+" and the eyedropper make five children, so
            // insert is 3. Two recent colours then land at positions 3 and 4, in RecentColors
            // order.
            foreach (var color in photo.RecentColors)
            {
                var swatch = Swatch($"Recent: {panel.Tag} {color.Hex}", "Recent: " + color.Hex, color, set);
                _recentSwatches.Add(swatch);
                panel.Children.Insert(insert++, swatch);
            }
        }
        // ShowMarks runs once, after every section has been rebuilt.
        ShowMarks(photo);
    }

    /// <summary>Opens the shared colour picker, anchored to the button that was clicked, showing the current colour.</summary>
    void OpenColorPicker(Button from, Func<PhotoViewModel, PhotoColor?> get, Action<PhotoViewModel, PhotoColor> set)
    {
        if (Photo is not { } photo) return;
        // The flyout, picker and hex box are built only on the first opening and reused
        // afterwards, so their handlers are attached once.
        if (_colorFlyout is null)
        {
            _colorPicker = new ColorPicker { IsAlphaEnabled = false, IsHexInputVisible = false, IsColorChannelTextInputVisible = false, IsMoreButtonVisible = false };
            AutomationProperties.SetName(_colorPicker, "Colour");
            _colorPicker.ColorChanged += OnPickerColorChanged;
            _hexBox = new TextBox { Header = "Hex", PlaceholderText = "#RRGGBB" };
            AutomationProperties.SetName(_hexBox, "Hex colour");
            ToolTipService.SetToolTip(_hexBox, "Type a colour such as #1E90FF or #F0A, then press Enter");
            _hexBox.KeyDown += OnHexKeyDown;
            // Leaving the hex box applies its text unless Escape was pressed.
            _hexBox.LostFocus += (_, _) => { if (!_escaped) ApplyHex(); };
            // Enter confirms, Escape cancels.
            var panel = new StackPanel { Spacing = 8, Children = { _colorPicker, _hexBox } };
            // Added with handledEventsToo, so it sees Escape even if a child handled it. The |=
            // keeps _escaped true until the next opening resets it.
            panel.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) => _escaped |= e.Key == Windows.System.VirtualKey.Escape), true);
            _colorFlyout = new Flyout { Content = panel };
            // Escape reverts to the colour the button had when it was opened; a click or tap away keeps it.
            _colorFlyout.Closed += (_, _) =>
            {
                if (_choice is not { } choice) return;
                // ApplyHex runs before Close and before _choice is cleared. This matters because a
                // changed picker colour reaches the choice through OnPickerColorChanged only while
                // _choice is set.
                if (_escaped) choice.Cancel();
                else { ApplyHex(); choice.Close(); }
                _choice = null;
            };
        }
        var opened = get(photo);
        // A null colour from the choice clears ShapeFill instead of calling the setter.
        _choice = new PhotoColorChoice(photo, opened, c => { if (c is { } color) set(photo, color); else photo.ShapeFill = null; });
        _escaped = false;
        // With no current colour, the picker starts on white.
        ShowInPicker(opened ?? PhotoColor.White);
        _colorFlyout.ShowAt(from);
    }

    void ShowInPicker(PhotoColor color)
    {
        _showingInPicker = true;
        // Alpha is fixed at 255, since the picker has alpha turned off.
        _colorPicker.Color = Windows.UI.Color.FromArgb(255, color.R, color.G, color.B);
        _hexBox.Text = color.Hex;
        _showingInPicker = false;
    }

    void OnPickerColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        if (_showingInPicker || _choice is not { } choice) return;
        var color = new PhotoColor(args.NewColor.R, args.NewColor.G, args.NewColor.B);
        // The hex box follows the picker, so its text shows the colour the choice receives.
        _hexBox.Text = color.Hex;
        choice.Choose(color);
    }

    void OnHexKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Marking Enter handled keeps the key from going on to other handlers.
        e.Handled = true;
        ApplyHex();
    }

    void ApplyHex()
    {
        // Returns when the flyout hasn't been built yet.
        if (_colorPicker is not { } picker || _hexBox is not { } hex) return;
        var current = new PhotoColor(picker.Color.R, picker.Color.G, picker.Color.B);
        // A valid colour that differs from the picker's is set on the picker, and the picker's
        // ColorChanged then updates the text and the choice. Anything else, whether text
        // TryParseHex rejects or the same colour, puts the current colour's hex back in the box.
        if (PhotoColor.TryParseHex(hex.Text, out var color) && color != current)
            picker.Color = Windows.UI.Color.FromArgb(255, color.R, color.G, color.B);
        else
            hex.Text = current.Hex;
    }
}
