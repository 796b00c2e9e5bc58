/*
 * Handles pointer events on the photo canvas and builds filmstrip cards in code. Entering and
 * leaving the canvas update stylus tracking and then the hold state, releasing commits through
 * Photo, and scroll or size changes re-run the overview layout. Each strip card is a fixed 96 by
 * 72 grid holding a thumbnail, an unsaved-edit dot and a delete menu, all refreshed when its data
 * context changes.
 */
using System;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using GenieTake.App.ViewModels;
using SkiaSharp;
using SKPointI = SkiaSharp.SKPointI;
using Uno.UI;
using Path = System.IO.Path;

namespace GenieTake.App;

/// <summary>The photo editor's canvas and filmstrip: zoom, rotation, strokes and deleting
/// photos from the strip, driven through <see cref="Photo"/>.</summary>
public sealed partial class PhotoView : UserControl
{
    /// <summary>
    /// Evaluated once, when the class is first used.
    /// </summary>
    private static readonly long DoubleClickMs = DoubleClickTime();

    #region Dimensions

    private void OnCanvasPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Touch and pen count as stylus input, while a mouse passes false.
        _stylus.Enter(e.Pointer.PointerId, e.Pointer.PointerDeviceType is PointerDeviceType.Touch or PointerDeviceType.Pen);
        UpdateStylusHold();
    }

    private void OnCanvasPointerExited(object sender, PointerRoutedEventArgs e)
    {
        // The same pointer id given to Enter is released here.
        _stylus.Leave(e.Pointer.PointerId);
        UpdateStylusHold();
    }

    /// <summary>A stroke is one undo step, committed on release.</summary>
    private void OnCanvasPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // With no Photo loaded, a release does nothing.
        Photo?.Commit();
    }

    /// <summary>
    /// Overview scrolling, overview resizing and canvas resizing all re-run the same layout so the
    /// overview stays in step with the view.
    /// </summary>
    private void OnOverviewViewChanged(object sender, ScrollViewerViewChangedEventArgs e) => LayoutOverview();
    private void OnOverviewSizeChanged(object sender, SizeChangedEventArgs e) => LayoutOverview();
    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => LayoutOverview();
    private void OnCanvasPointerMoved(object sender, PointerRoutedEventArgs e) => RefreshPanCursor();

    #endregion

    #region Strip

    private void ApplyStripTemplates()
    {
        // Both templates come from this control's own resources under the keys StripPanel and
        // StripItem.
        Strip.ItemsPanel = (ItemsPanelTemplate)Resources["StripPanel"];
        Strip.ItemTemplate = (DataTemplate)Resources["StripItem"];
    }

    private UIElement BuildStripItem()
    {
        var delete = new MenuFlyoutItem { Text = "Delete…" };
        delete.Click += OnDeleteClick;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };

        var unsaved = new Ellipse
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            StrokeThickness = 2,
            Fill = (Brush)Application.Current.Resources["SkinAccent"],
            Stroke = (Brush)Application.Current.Resources["SkinSurface"],
        };

        var card = new Grid
        {
            Width = 96,
            Height = 72,
            CornerRadius = new CornerRadius(10),
            Background = (Brush)Application.Current.Resources["SkinSurface2"],
            ContextFlyout = new MenuFlyout { Items = { delete } },
        };
        card.Children.Add(thumbnail);
        // Added after the thumbnail so the dot draws on top of it.
        card.Children.Add(unsaved);

        card.DataContextChanged += (_, args) =>
        {
            // A null or unrelated context leaves the card showing whatever it was last bound to.
            if (args.NewValue is not PhotoStripItem item)
            {
                return;
            }

            // The delete handler finds its photo through Tag, so Tag is reset on every rebind.
            delete.Tag = item;
            thumbnail.Source = Thumbnail(item);
            unsaved.Visibility = MainWindow.VisibleIfTrue(item.HasUnsavedEdits);
            ToolTipService.SetToolTip(card, item.Name);
            AutomationProperties.SetName(card, item.AccessibleName);
        };

        return card;
    }

    #endregion
}
