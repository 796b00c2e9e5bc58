/*
 * Builds parts of the main window in code: buttons, hotkey captions and panels whose visibility,
 * content or text are bound one-way to properties reached through ViewModel on the window itself,
 * with shared styles taken from application resources. Builders for named controls also store the
 * new control in a public property with a private setter, so each property stays null until its
 * builder has run and must not be read before then. Most buttons and labels get automation ids so
 * automation tools can find them, and buttons get their Click handlers here.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
namespace GenieTake.App;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    public StackPanel ShrinkPanel { get; private set; } = null!;
    public Button DrawButton { get; private set; } = null!;
    public Button WhiteboardButton { get; private set; } = null!;
    public Button ClickWaveButton { get; private set; } = null!;
    public StackPanel EditSegmentPanel { get; private set; } = null!;
    public Grid EditPanel { get; private set; } = null!;
    public PhotoOptionsView PhotoPanel { get; private set; } = null!;

    /// <summary>
    /// Since Source is the window, a path such as "ViewModel.Shrinking" resolves the window's
    /// ViewModel property and then Shrinking on it. OneWay means changes flow only from that source
    /// to the control.
    /// </summary>
    private Binding BindToWindow(string path, object? fallbackValue = null)
    {
        var binding = new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay
        };
        // A fallback is set only when one is passed, so callers without one keep the binding's
        // default.
        if (fallbackValue is not null)
        {
            binding.FallbackValue = fallbackValue;
        }
        return binding;
    }

    /// <summary>
    /// Reads the application-level resource dictionary on every call. The cast fails if the key
    /// holds something other than a Style.
    /// </summary>
    private static Style LookupStyle(string key)
        => (Style)Application.Current.Resources[key];

    private Button BuildShrinkCancelButton()
    {
        var button = new Button();
        button.Click += OnShrinkCancelClicked;
        button.SetBinding(UIElement.VisibilityProperty, BindToWindow("ViewModel.Shrinking"));
        AutomationProperties.SetAutomationId(button, "ShrinkCancel");
        AutomationProperties.SetName(button, "Cancel shrink");
        return button;
    }

    private Button BuildShrunkShowInFolderButton()
    {
        var button = new Button();
        button.Click += OnShrunkShowInFolderClicked;
        // The Collapsed fallback keeps the button hidden whenever the path cannot be resolved.
        button.SetBinding(UIElement.VisibilityProperty, BindToWindow("ViewModel.ShrunkFile", Visibility.Collapsed));
        AutomationProperties.SetAutomationId(button, "ShrunkShowInFolder");
        return button;
    }

    private StackPanel BuildShrinkPanel()
    {
        // Storing the panel makes it reachable from the rest of the window. Calling this again
        // replaces the stored reference with a new, separate panel.
        ShrinkPanel = new StackPanel { Name = "ShrinkPanel" };
        ShrinkPanel.SetBinding(UIElement.VisibilityProperty, BindToWindow("ViewModel.ShrinkStatus", Visibility.Collapsed));
        return ShrinkPanel;
    }

    private StackPanel BuildEditSegmentPanel()
    {
        EditSegmentPanel = new StackPanel { Name = "EditSegmentPanel", Visibility = Visibility.Collapsed };
        // The row setting only takes effect once the panel is placed inside a Grid.
        Grid.SetRow(EditSegmentPanel, 6);
        return EditSegmentPanel;
    }

    private Grid BuildEditPanel()
    {
        // The panel starts both collapsed and zero-height, so showing it needs both values
        // changed. The first column sizes to its content and the second takes the remaining width.
        EditPanel = new Grid
        {
            Name = "EditPanel",
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
            Padding = new Thickness(8),
            Height = 0d,
            Visibility = Visibility.Collapsed
        };
        return EditPanel;
    }

    private PhotoOptionsView BuildPhotoPanel()
    {
        PhotoPanel = new PhotoOptionsView { Name = "PhotoPanel", Visibility = Visibility.Collapsed };
        return PhotoPanel;
    }

    private TextBlock BuildTextHeader()
    {
        // Each call returns a new, empty TextBlock with the shared header style.
        return new TextBlock { Style = LookupStyle("SectionHeaderStyle") };
    }

    private TextBlock BuildMutedCaption()
    {
        return new TextBlock { Style = LookupStyle("MutedCaptionStyle") };
    }

    private Button BuildDrawButton()
    {
        DrawButton = new Button { Name = "DrawButton" };
        // The button's text follows DrawButtonText. Calling this again hooks OnDrawClicked to a
        // second button.
        DrawButton.SetBinding(ContentControl.ContentProperty, BindToWindow("ViewModel.DrawButtonText"));
        DrawButton.Click += OnDrawClicked;
        AutomationProperties.SetAutomationId(DrawButton, "DrawButton");
        return DrawButton;
    }

    private TextBlock BuildDrawHotkeyLabel()
    {
        return BuildHotkeyLabel("ViewModel.DrawHotkeyText", "DrawHotkeyText");
    }

    private TextBlock BuildDrawFadingHotkeyLabel()
    {
        return BuildHotkeyLabel("ViewModel.FadingDrawHotkeyText", "FadingDrawHotkeyText");
    }

    private Button BuildWhiteboardButton()
    {
        WhiteboardButton = new Button { Name = "WhiteboardButton" };
        WhiteboardButton.SetBinding(ContentControl.ContentProperty, BindToWindow("ViewModel.WhiteboardButtonText"));
        WhiteboardButton.Click += OnWhiteboardClicked;
        AutomationProperties.SetAutomationId(WhiteboardButton, "WhiteboardButton");
        return WhiteboardButton;
    }

    private TextBlock BuildWhiteboardHotkeyLabel()
    {
        return BuildHotkeyLabel("ViewModel.WhiteboardHotkeyText", "WhiteboardHotkeyText");
    }

    private Button BuildClickWaveButton()
    {
        ClickWaveButton = new Button { Name = "ClickWaveButton" };
        ClickWaveButton.Click += OnClickWaveClicked;
        AutomationProperties.SetAutomationId(ClickWaveButton, "ClickWaveButton");
        // Assistive tools can read this help text to describe the button.
        AutomationProperties.SetHelpText(ClickWaveButton, "A ring that spreads from the pointer, so viewers see where you are about to click.");
        return ClickWaveButton;
    }

    private TextBlock BuildClickWaveHotkeyLabel()
    {
        return BuildHotkeyLabel("ViewModel.ClickWaveHotkeyText", "ClickWaveHotkeyText");
    }

    private TextBlock BuildWriteTextHotkeyLabel()
    {
        return BuildHotkeyLabel("ViewModel.WriteTextHotkeyText", "WriteTextHotkeyText");
    }

    /// <summary>
    /// Shared by the hotkey label builders. For example, the draw label passes
    /// "ViewModel.DrawHotkeyText" and the id "DrawHotkeyText", so its text follows that property.
    /// </summary>
    private TextBlock BuildHotkeyLabel(string path, string automationId)
    {
        var label = new TextBlock();
        label.SetBinding(TextBlock.TextProperty, BindToWindow(path));
        label.Style = LookupStyle("MutedCaptionStyle");
        AutomationProperties.SetAutomationId(label, automationId);
        return label;
    }
}
