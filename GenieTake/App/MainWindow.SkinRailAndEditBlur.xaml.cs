using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Uno.Foundation;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Encodings.Web;
using Uno.UI.Dispatching;
using Windows.UI;

namespace GenieTake.App;

public sealed partial class MainWindow
{
    #region Edit window

    /// <summary>
    /// Show the edit-stage picture, on the UI thread, at most one pending -- a drag of the
    /// adjustment sliders can run the rig far faster than the window repaints, and every
    /// frame we skipped would only have been overwritten.
    /// </summary>
    private void OnEditPicture()
    {
        // Only the caller that flips the flag from 0 to 1 enqueues. Later requests see 1 and drop,
        // because the queued show will copy the newest picture anyway.
        if (Interlocked.Exchange(ref _editPicturePending, 1) == 0
            && !DispatcherQueue.TryEnqueue(ShowEditPicture))
        {
            // No UI thread left -- quitting, or the queue cannot take the item. Either way
            // nothing will consume the pending flag, so the next pass can request again.
            Volatile.Write(ref _editPicturePending, 0);
        }
    }

    /// <summary>Show the edit-stage picture. Main thread only.</summary>
    private void ShowEditPicture()
    {
        // Clear the flag before copying, so a picture produced during this copy queues another
        // show instead of being dropped.
        Volatile.Write(ref _editPicturePending, 0);
        if (_editImage == null || _editEngine == null) return;

        // The picture is already tone-mapped and sRGB-encoded, so it goes to the
        // writeable bitmap as written: straight premultiplied BGRA.
        if (!_editEngine.CopyPicture(ref _editPicture, out var width, out var height)
            || width <= 0 || height <= 0)
        {
            // Drop the bitmap so the next good picture builds a fresh one.
            _editImage.Source = null;
            _editBitmap = null;
            return;
        }
        // A bitmap's pixel buffer is fixed to its size, so a new one is made only when the size
        // changes.
        if (_editBitmap == null
            || _editBitmap.PixelWidth != width || _editBitmap.PixelHeight != height)
        {
            _editBitmap = new WriteableBitmap(width, height);
            _editImage.Source = _editBitmap;
        }

        _editPicture.CopyTo(_editBitmap.PixelBuffer);
        // Invalidate makes the image redraw from the rewritten buffer.
        _editBitmap.Invalidate();
    }
    #endregion

    #region Appearance

    /// <summary>Refit the window each time its size changes.</summary>
    public void FitToScreenOnceSized()
    {
        // Each call adds another handler, so call this once.
        SizeChanged += OnWindowSizeChanged;
    }

    /// <summary>Call a Swift entry that a stale library may not carry.</summary>
    private static bool Native(Action call)
    {
        // Only a missing library or entry point is caught; any other failure propagates.
        try { call(); return true; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            App.Log($"The Swift library is missing, so the window cannot hide or come forward: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Follow theme and colour changes, and start from the default appearance.
    /// </summary>
    private void InitializeAppearance()
    {
        // Colour schemes and contrast settings change at run time.
        Root.ActualThemeChanged += (_, _) => ApplySkin();
        // This event can arrive off the UI thread, so the skin is reapplied through the
        // dispatcher.
        _uiSettings.ColorValuesChanged += (_, _) => DispatcherQueue.TryEnqueue(ApplySkin);
        Panels.LayoutUpdated += (_, _) => PlaceRailGroups();
        ApplyAppearance(new(AppearanceStyle.Solid, AppearanceMode.System));
    }

    /// <summary>
    /// Set the requested theme and apply the skin. System lets the application theme
    /// flow, which already follows the OS.
    /// </summary>
    private void ApplyAppearance(AppearanceSettings appearance)
    {
        _appearance = appearance;
        Root.RequestedTheme = appearance.Mode switch
        {
            AppearanceMode.Light => ElementTheme.Light,
            AppearanceMode.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        ApplySkin();
    }

    /// <summary>The Windows system colour for Forced Colors Active.</summary>
    private Color SystemColor(UIElementType type) => type switch
    {
        UIElementType.Highlight => Microsoft.UI.Colors.Cyan,
        UIElementType.HighlightText => Microsoft.UI.Colors.Black,
        UIElementType.Window => Microsoft.UI.Colors.Black,
        _ => Microsoft.UI.Colors.White,
    };

    /// <summary>
    /// Restyle the main window from the requested style and the effective theme.
    /// </summary>
    private void ApplySkin()
    {
        // Ignore late work after quit has torn the window down.
        if (_quitting) return;

        var resources = global::Microsoft.UI.Xaml.Application.Current.Resources;
        var contrast = _accessibility.HighContrast;
        var dark = Root.ActualTheme == ElementTheme.Dark;
        var palette = SkinPalette.For(_appearance.Style, dark);
        // Blur only for non-Minimal styles, and never in high contrast.
        var blur = _appearance.Style != AppearanceStyle.Solid && !contrast;

        if (contrast)
        {
            SetSkinColor("SkinBackground", SystemResourceColor("SystemColorWindowColor"));
            SetSkinColor("SkinSurface2", SystemResourceColor("SystemColorWindowColor"));
            SetSkinColor("SkinBorder", SystemResourceColor("SystemColorWindowTextColor"));
            SetSkinColor("SkinText", SystemResourceColor("SystemColorWindowTextColor"));
            SetSkinColor("SkinMuted", SystemResourceColor("SystemColorWindowTextColor"));

            // Windows HighlightColor/HighlightTextColor are the system pairing.
            SetSkinColor("SkinSelected", SystemResourceColor("SystemColorHighlightColor"));
            SetSkinColor("SkinAccent", SystemResourceColor("SystemColorHighlightColor"));
            SetSkinColor("SkinAccentHover", SystemResourceColor("SystemColorHighlightColor"));
            SetSkinColor("SkinOnAccent", SystemResourceColor("SystemColorHighlightTextColor"));
            var scrim = SystemResourceColor("SystemColorWindowColor");
            // Keep the palette's scrim alpha over the system window colour. A scrim of 0x99000000
            // gives alpha 153.
            scrim.A = (byte)(palette.Scrim >> 24);
            SetSkinColor("SkinScrim", scrim);
        }
        else
        {
            SetSkinColor("SkinBackground", ToColor(palette.Background));
            SetSkinColor("SkinSurface2", ToColor(palette.Surface2));
            SetSkinColor("SkinBorder", ToColor(palette.Border));
            SetSkinColor("SkinText", ToColor(palette.Text));
            SetSkinColor("SkinMuted", ToColor(palette.Muted));
            SetSkinColor("SkinSelected", ToColor(palette.Selected));
            SetSkinColor("SkinAccent", ToColor(palette.Accent));
            // Here & binds tighter than |: keep the accent's RGB and force alpha to 0xE6 (230,
            // about 90%). 0xFF3366CC becomes 0xE63366CC.
            SetSkinColor("SkinAccentHover", ToColor(0xE6000000u | palette.Accent & 0xFFFFFFu));
            SetSkinColor("SkinOnAccent", ToColor(palette.OnAccent));
            SetSkinColor("SkinScrim", ToColor(palette.Scrim));
        }

        // Without blur the acrylic shows its fallback: the surface composed over the page,
        // fully opaque.
        var surface = (AcrylicBrush)resources["SkinSurface"];
        var page = contrast ? SystemResourceColor("SystemColorWindowColor") : ToColor(SkinPalette.Over(palette.Surface, palette.Background));
        surface.FallbackColor = page;
        // Opaque tint with the surface's alpha moved to TintOpacity. Surface 0xB3FFFFFF gives tint
        // 0xFFFFFFFF at 179/255, about 0.70.
        surface.TintColor = contrast ? page : ToColor(palette.Surface | 0xFF000000u);
        surface.TintOpacity = contrast ? 1 : (palette.Surface >> 24) / 255.0;
        surface.AlwaysUseFallback = !blur;

        Backdrop.Visibility = blur ? Visibility.Visible : Visibility.Collapsed;
        if (blur)
        {
            // Blobs are refilled only while shown, and the palette needs at least three entries.
            BlobA.Fill = Blob(palette.Blobs[0]);
            BlobB.Fill = Blob(palette.Blobs[1]);
            BlobC.Fill = Blob(palette.Blobs[2]);
        }

        // The rail depends on style, theme and contrast too, so every skin change restyles it.
        ApplyRail();
    }

    /// <summary>
    /// Centre each group caption just above its first tab, and place the dividers between
    /// the groups and above the settings tab.
    /// </summary>
    private void PlaceRailGroups()
    {
        // The first group has no divider, so its divider and previous tab are null and skipped
        // below.
        foreach (var (caption, item, divider, previous) in new (TextBlock Caption, ListViewItem Item, Rectangle Divider, ListViewItem Previous)[]
        {
            (LiveGroup, ClipsTab, null!, null!),
            (CreateGroup, RecordingTab, CreateDivider, CameraTab),
            (ShareGroup, PresentTab, ShareDivider, PhotoTab),
        })
        {
            var position = item.TransformToVisual(RailGroups).TransformPoint(default);
            // The caption's bottom sits 3 units above its tab. Coordinates are rounded to whole
            // units.
            var top = Math.Round(position.Y - caption.ActualHeight - 3);
            // Centre on the tab: a 64-wide tab and 40-wide caption put the caption 12 in.
            Canvas.SetLeft(caption, Math.Round(position.X + (item.ActualWidth - caption.ActualWidth) / 2));
            Canvas.SetTop(caption, top);

            if (divider is not null && previous is not null)
            {
                var above = previous.TransformToVisual(RailGroups).TransformPoint(default).Y + previous.ActualHeight;
                // Midway between the previous tab's bottom and this caption's top: 200 and 220
                // give 210.
                PlaceDivider(divider, item, position.X, Math.Round((above + top) / 2));
            }
        }
        var settingsPosition = SettingsTab.TransformToVisual(RailGroups).TransformPoint(default);
        PlaceDivider(SettingsDivider, SettingsTab, settingsPosition.X, Math.Round(settingsPosition.Y - 4));
    }

    /// <summary>Centre a gutter border on an item, at the given top edge.</summary>
    private static void PlaceDivider(Rectangle divider, ListViewItem item, double left, double top)
    {
        // This reads the divider's set Width, not ActualWidth, so every divider needs an explicit
        // Width or Left becomes NaN.
        Canvas.SetLeft(divider, Math.Round(left + (item.ActualWidth - divider.Width) / 2));
        Canvas.SetTop(divider, top);
    }

    /// <summary>
    /// Colour the rail's tabs for the current style and theme; high contrast clears them
    /// back to their styled defaults.
    /// </summary>
    private void ApplyRail()
    {
        var contrast = _accessibility.HighContrast;
        var dark = Root.ActualTheme == ElementTheme.Dark;
        var resources = global::Microsoft.UI.Xaml.Application.Current.Resources;
        for (var index = 0; index < Panels.Items.Count; index++)
        {
            if (Panels.Items[index] is not ListViewItem item || item.Content is not StackPanel cell
                || cell.Children is not { Count: 2 } children
                || children[0] is not Border tile
                || children[1] is not TextBlock label || tile.Child is not FontIcon icon)
                continue;
            var selected = Panels.SelectedItem as ListViewItem == item;

            // RailTiles is indexed by item position, skipped items included, so it needs an entry
            // for every index in Panels.Items.
            var (lightHue, midHue, darkHue) = SkinPalette.RailTiles[index];

            if (contrast)
            {
                // Clear local values rather than set them, so the styled high-contrast resources
                // take effect again.
                tile.ClearValue(Border.BackgroundProperty);
                tile.ClearValue(Border.BorderThicknessProperty);
                label.ClearValue(TextBlock.ForegroundProperty);
                icon.ClearValue(IconElement.ForegroundProperty);
            }
            else
            {
            // Set first. Minimal then turns the selected label to the accent.
            label.Foreground = (Brush)resources[selected ? "SkinText" : "SkinMuted"];
            switch (_appearance.Style)
            {
                case AppearanceStyle.Solid:
                    // The selected glyph takes the accent; an idle one is muted.
                    tile.ClearValue(Border.BackgroundProperty);
                    tile.BorderThickness = new(0);
                    icon.Foreground = (Brush)resources[selected ? "SkinAccent" : "SkinMuted"];
                    if (selected) label.Foreground = (Brush)resources["SkinAccent"];
                    break;
                case AppearanceStyle.Glass:
                    {
                        // Every tile carries its own section gradient under a thin
                        // translucent rim.
                        var gradient = new LinearGradientBrush
                        {
                            StartPoint = new(0, 0),
                            EndPoint = new(0, 1),
                        };
                        gradient.GradientStops.Add(new() { Color = ToColor(lightHue), Offset = 0 });
                        gradient.GradientStops.Add(new() { Color = ToColor(midHue), Offset = 1 });
                        tile.Background = gradient;
                        // A 45% white rim (115 of 255).
                        tile.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(115, 255, 255, 255));
                        tile.BorderThickness = new(0.5);
                        icon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
                        break;
                    }
                default:
                    {
                        // A tile tinted with the section colour; the glyph takes the
                        // section colour, its tinted variant on light.
                        var mark = dark ? lightHue : darkHue;
                        // Alpha 0x29 (41, about 16%) on dark or 0x1F (31, about 12%) on light,
                        // over the mark's RGB.
                        tile.Background = new SolidColorBrush(ToColor((dark ? 0x29000000u : 0x1F000000u) | mark & 0xFFFFFFu));
                        // A faint white rim on dark (46 of 255); a nearly opaque one on light
                        // (230).
                        tile.BorderBrush = new SolidColorBrush(dark ? Windows.UI.Color.FromArgb(46, 255, 255, 255) : Windows.UI.Color.FromArgb(230, 255, 255, 255));
                        tile.BorderThickness = new(1);
                        icon.Foreground = new SolidColorBrush(ToColor(mark));
                        break;
                    }
            }
            }
        }
    }

    /// <summary>
    /// Show the panel the rail selects, and only its work-stage chrome beside it.
    /// </summary>
    private void ShowPanel(ListViewItem tab)
    {
        ClipsPanel.Visibility = ShownIf(tab == ClipsTab);
        OverlaysPanel.Visibility = ShownIf(tab == OverlaysTab);
        CameraPanel.Visibility = ShownIf(tab == CameraTab);
        RecordingPanel.Visibility = ShownIf(tab == RecordingTab);
        EditPanel.Visibility = ShownIf(tab == EditTab);
        EditCentre.Visibility = ShownIf(tab == EditTab);
        PhotoCentre.Visibility = ShownIf(tab == PhotoTab);
        PhotoPanel.Visibility = ShownIf(tab == PhotoTab);
        // Edit and Photo show their own centres instead of the live preview.
        PreviewHost.Visibility = ShownIf(tab != EditTab && tab != PhotoTab);
        if (tab == PhotoTab)
            ShowPhoto();
        else
            ViewModel?.Photo.CancelEyedropper();
        SwitchBar.Visibility = ShownIf(tab == ClipsTab);
        PresentPanel.Visibility = ShownIf(tab == PresentTab);
        SettingsPanel.Visibility = ShownIf(tab == SettingsTab);
        // The title follows the tab's accessible name.
        PanelTitle.Text = AutomationProperties.GetName(tab);
        // Selection changed, so the selected and idle tile colours are redone.
        ApplyRail();
    }

    private static Visibility ShownIf(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The skin's 0xAARRGGBB value as a window color.</summary>
    private static Windows.UI.Color ToColor(uint argb) => Windows.UI.Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// One backdrop blob: a radial gradient from its colour at the centre, through half
    /// that colour's alpha, to fully transparent at the edge.
    /// </summary>
    private static RadialGradientBrush Blob(uint argb)
    {
        var colour = ToColor(argb);
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new() { Color = colour, Offset = 0 });
        // Half the centre alpha at 0.45.
        brush.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb((byte)(colour.A / 2), colour.R, colour.G, colour.B), Offset = 0.45 });
        // Fade to zero alpha with the same RGB, so only alpha changes towards the edge.
        brush.GradientStops.Add(new() { Color = Windows.UI.Color.FromArgb(0, colour.R, colour.G, colour.B), Offset = 1 });
        return brush;
    }

    #endregion

    private void AttachEditBlur(MainViewModel vm)
    {
        // Detach from the previous model. Reattaching the same model still leaves one handler.
        if (_blurVm != null) _blurVm.PropertyChanged -= OnEditBlurVmChanged;
        _blurVm = vm;
        vm.PropertyChanged += OnEditBlurVmChanged;
        // Sync the overlay to the model's current rectangle at once.
        ShowEditBlurRect(vm.EditBlurRect);
    }

    private void OnEditBlurVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The pattern's or-list binds before &&, so this reads: one of these three properties
        // changed and no drag is open. Mid-drag the overlay follows the pointer, not the model.
        if (e.PropertyName is nameof(MainViewModel.EditBlurRect)
            or nameof(MainViewModel.EditBlurAreaOn)
            or nameof(MainViewModel.EditBlurFrame)
            && _blurFrom is null)
            ShowEditBlurRect(ViewModel?.EditBlurRect);
    }

    private void OnEditBlurAreaClick(object sender, RoutedEventArgs e) => ViewModel?.StartEditBlurArea();
    private void OnEditBlurCancelAreaClick(object sender, RoutedEventArgs e) => ViewModel?.CancelEditBlurArea();

    private void OnEditBlurCancelClick(object sender, RoutedEventArgs e)
        => ViewModel?.CancelEditBlur();

    private async void OnEditBlurApplyClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } vm) await vm.ApplyEditBlurAsync();
    }

    /// <summary>Map a window-space point to frame pixels through the overlay's own mapping.</summary>
    private Windows.Foundation.Point ToEditFrame(Windows.Foundation.Point at, PixelSize frame)
    {
        // Undo the preview's scale and offset. With scale 0.5 and left 20, x 120 maps to 200. The
        // clamp includes the far edge so a drag to the border covers the full width.
        var (scale, left, top) = EditPreviewPicture(frame);
        return new(
            Math.Clamp((at.X - left) / scale, 0, frame.Width),
            Math.Clamp((at.Y - top) / scale, 0, frame.Height));
    }

    private PixelRect EditBlurDrag(Windows.Foundation.Point now)
    {
        var start = _blurFrom!.Value;
        var end = ToEditFrame(now, ViewModel!.EditBlurFrame);
        // Floor the low corner and ceil the high one, so the rectangle covers every pixel touched
        // whichever way the drag ran. With start 10.4 and end 3.6, x0 is 3, x1 is 11 and width is
        // 8. A click at whole coordinates gives width 0.
        var x0 = (int)Math.Floor(Math.Min(start.X, end.X));
        var y0 = (int)Math.Floor(Math.Min(start.Y, end.Y));
        var x1 = (int)Math.Ceiling(Math.Max(start.X, end.X));
        var y1 = (int)Math.Ceiling(Math.Max(start.Y, end.Y));
        return new(x0, y0, x1 - x0, y1 - y0);
    }

    private void OnEditBlurPressed(object sender, PointerRoutedEventArgs e)
    {
        // Drags start only in area mode and not while a blur is being applied.
        if (ViewModel is not { } vm || !vm.EditBlurAreaOn || vm.EditBlurring) return;
        _blurFrom = ToEditFrame(e.GetCurrentPoint(EditBlurCanvas).Position, vm.EditBlurFrame);
        // Capture so moves and the release outside the canvas still arrive.
        EditBlurCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnEditBlurMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_blurFrom is null || ViewModel is null) return;
        ShowEditBlurRect(EditBlurDrag(e.GetCurrentPoint(EditBlurCanvas).Position));
        e.Handled = true;
    }

    private void OnEditBlurReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_blurFrom is null || ViewModel is not { } vm) return;
        var rect = EditBlurDrag(e.GetCurrentPoint(EditBlurCanvas).Position);
        // Clear the drag before releasing capture and before writing the model. Releasing capture
        // can raise capture lost, and the change handler ignores EditBlurRect while a drag is
        // open, so the new rectangle would not redraw.
        _blurFrom = null;
        EditBlurCanvas.ReleasePointerCapture(e.Pointer);
        vm.EditBlurRect = rect;
        e.Handled = true;
    }

    private void OnEditBlurCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Abandon the drag and show the model's rectangle again.
        _blurFrom = null;
        ShowEditBlurRect(ViewModel?.EditBlurRect);
    }

    /// <summary>Draw the frame rectangle over the preview on the current picture mapping.</summary>
    private void ShowEditBlurRect(PixelRect? rect)
    {
        // Hidden when area mode is off, there is no rectangle, or the canvas has no width yet. The
        // boxes below are updated either way.
        if (ViewModel is not { EditBlurAreaOn: true } vm || rect is not { } r || EditBlurCanvas.ActualWidth <= 0)
        {
            EditBlurFrame.Visibility = Visibility.Collapsed;
        }
        else
        {
            var (scale, left, top) = EditPreviewPicture(vm.EditBlurFrame);
            Canvas.SetLeft(EditBlurFrame, left + r.X * scale);
            Canvas.SetTop(EditBlurFrame, top + r.Y * scale);
            // At least one unit, so a zero-size rectangle stays visible.
            EditBlurFrame.Width = Math.Max(1, r.Width * scale);
            EditBlurFrame.Height = Math.Max(1, r.Height * scale);
            EditBlurFrame.Visibility = Visibility.Visible;
        }
        // Raised only while the boxes are written here; finally lowers it even if a write throws.
        _blurBoxesUpdating = true;
        try
        {
            // NaN stands for no rectangle.
            EditBlurX.Value = rect?.X ?? double.NaN;
            EditBlurY.Value = rect?.Y ?? double.NaN;
            EditBlurWidth.Value = rect?.Width ?? double.NaN;
            EditBlurHeight.Value = rect?.Height ?? double.NaN;
        }
        finally
        {
            _blurBoxesUpdating = false;
        }
    }
}
