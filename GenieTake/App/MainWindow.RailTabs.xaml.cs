/*
 * Sets up the navigation rail's elements as each is created. Each method stores the element in the
 * window's field, then places tabs in grid rows, gives them automation names, and applies styles
 * taken from application resources. The panels list gets its selection handler here, and the edit
 * preview's visibility follows the view model through a binding.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Yields null both when the key is absent and when the resource is not a T, since `as` gives
    /// null on a type mismatch; callers then assign that null.
    /// </summary>
    private static T LookupResource<T>(string key) where T : class
        => Application.Current.Resources.TryGetValue(key, out var value) ? value as T : null;

    private void InitializeSettingsDivider(Rectangle divider)
    {
        SettingsDivider = divider;
        divider.Style = LookupResource<Style>("RailDividerStyle");
    }

    private void InitializeRailGroups(Canvas groups)
    {
        RailGroups = groups;
        // Raw view keeps the group canvas out of the control and content views that assistive
        // tools usually walk.
        AutomationProperties.SetAccessibilityView(groups, AccessibilityView.Raw);
    }

    private static void InitializeRailTile(Border tile)
    {
        tile.Style = LookupResource<Style>("RailTileStyle");
    }

    private static void InitializeRailLabel(TextBlock label)
    {
        label.Style = LookupResource<Style>("RailLabelStyle");
    }

    private static void InitializeRailTab(ListViewItem tab, int row, string automationName)
    {
        // The row index counts within the parent grid, so row 0 is the top tab.
        Grid.SetRow(tab, row);
        AutomationProperties.SetName(tab, automationName);
    }

    private void InitializeClipsTab(ListViewItem tab)
    {
        ClipsTab = tab;
        InitializeRailTab(tab, 0, "Clips");
    }

    private void InitializeOverlaysTab(ListViewItem tab)
    {
        OverlaysTab = tab;
        InitializeRailTab(tab, 1, "Overlays");
    }

    private void InitializeCameraTab(ListViewItem tab)
    {
        CameraTab = tab;
        InitializeRailTab(tab, 2, "Camera");
    }

    private void InitializeRecordingTab(ListViewItem tab)
    {
        RecordingTab = tab;
        InitializeRailTab(tab, 3, "Recording");
    }

    private void InitializeEditTab(ListViewItem tab)
    {
        EditTab = tab;
        // The edit tab is announced as "Video", not by its field name.
        InitializeRailTab(tab, 4, "Video");
    }

    private void InitializePhotoTab(ListViewItem tab)
    {
        PhotoTab = tab;
        InitializeRailTab(tab, 5, "Photo");
    }

    private void InitializePresentTab(ListViewItem tab)
    {
        PresentTab = tab;
        InitializeRailTab(tab, 6, "Present");
    }

    private void InitializeSettingsTab(ListViewItem tab)
    {
        SettingsTab = tab;
        // Settings takes row 8, so no tab shown here uses row 7.
        InitializeRailTab(tab, 8, "Settings");
    }

    private void InitializePanels(ListView panels)
    {
        Panels = panels;
        // Each call adds another handler, so this should run once per list.
        panels.SelectionChanged += Panels_SelectionChanged;
        AutomationProperties.SetName(panels, "Panels");
        panels.ItemContainerStyle = LookupResource<Style>("RailItemStyle");
    }

    private static void InitializeSurface(Border surface)
    {
        Grid.SetRow(surface, 1);
        surface.Style = LookupResource<Style>("SurfaceStyle");
    }

    private void InitializeEditPreview(MediaPlayerElement preview)
    {
        EditPreview = preview;
        // The path runs through ViewModel, so if the view model is missing, the fallback keeps the
        // preview collapsed.
        preview.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath("ViewModel.EditShowsPreview"),
            Mode = BindingMode.OneWay,
            FallbackValue = Visibility.Collapsed
        });
        AutomationProperties.SetAutomationId(preview, "EditPreview");
        AutomationProperties.SetName(preview, "Preview of the timeline");
    }

    private static void InitializeAccentMarker(Rectangle marker)
    {
        // A missing brush key leaves the marker with no fill.
        marker.Fill = LookupResource<Brush>("AccentFillColorDefaultBrush");
    }
}
