/*
 * Builds the photo page's toolbar in code and routes tool-letter keys to the view model. The
 * constructor adds one keyboard accelerator for each entry in ToolLetters, and each forwards its
 * letter to PressToolKey only when ToolKeyIsOurs allows it. While loaded, the page listens to its
 * XamlRoot's Changed event.
 */
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace GenieTake.App;

/// <summary>
/// The photo editor's page: a toolbar to open a picture, take a snapshot, grab text and rotate the picture.
/// </summary>
public sealed partial class PhotoView : UserControl
{
    public PhotoView()
    {
        InitializeComponent();
        foreach (var letter in ToolLetters)
        {
            var accelerator = new KeyboardAccelerator { Key = (VirtualKey)letter };
            accelerator.Invoked += (_, args) =>
            {
                var vm = Photo;
                // Handled stays false when PressToolKey returns false, so the key can still reach
                // other handlers.
                if (vm != null &&
                    PhotoViewModel.ToolKeyIsOurs(Visibility == Visibility.Visible, vm.HasPicture, ModifierDown, LettersAreTheirs, Dragging, _keyRepeat))
                    args.Handled = vm.PressToolKey(letter);
            };
            KeyboardAccelerators.Add(accelerator);
        }

        XamlRoot? root = null;
        Loaded += (_, _) =>
        {
            // Keeping the root that was subscribed lets Unloaded detach from that same instance.
            if (root is null) (root = XamlRoot).Changed += OnXamlRootChanged;
        };
        Unloaded += (_, _) =>
        {
            if (root is not null) root.Changed -= OnXamlRootChanged;
            root = null;
        };
    }

    private void InitializeComponent()
    {
        Resources[typeof(Button)] = new Style
        {
            TargetType = typeof(Button),
            BasedOn = (Style)Application.Current.Resources["DefaultButtonStyle"],
            Setters =
            {
                new Setter(Control.CornerRadiusProperty, new CornerRadius(17)),
                new Setter(FrameworkElement.MinHeightProperty, 34d),
                new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)),
            },
        };
        Resources[typeof(ComboBox)] = new Style
        {
            TargetType = typeof(ComboBox),
            BasedOn = (Style)Application.Current.Resources["DefaultComboBoxStyle"],
            Setters =
            {
                new Setter(Control.CornerRadiusProperty, new CornerRadius(10)),
            },
        };

        var openButton = new Button();
        openButton.Click += OnOpenClick;
        AutomationProperties.SetAutomationId(openButton, "PhotoOpenButton");
        ToolTipService.SetToolTip(openButton, "Open a picture (Ctrl+O)");

        var snapshotButton = new Button();
        snapshotButton.Click += OnSnapshotClick;
        AutomationProperties.SetAutomationId(snapshotButton, "PhotoSnapshotButton");
        snapshotButton.SetBinding(ToolTipService.ToolTipProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath("Main.SnapshotButtonToolTip"),
            Mode = BindingMode.OneWay,
            FallbackValue = "Take a Snapshot",
        });
        AutomationProperties.SetHelpText(snapshotButton, "Hides GenieTake, then drag around a part of the screen. The picture opens here.");

        var grabTextButton = new Button();
        grabTextButton.Click += OnGrabTextClick;
        AutomationProperties.SetAutomationId(grabTextButton, "PhotoGrabTextButton");
        grabTextButton.SetBinding(ToolTipService.ToolTipProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath("Main.GrabTextButtonToolTip"),
            Mode = BindingMode.OneWay,
            FallbackValue = "Copy the text in a part of the screen",
        });
        AutomationProperties.SetHelpText(grabTextButton, "Hides GenieTake, then drag around text anywhere on the screen to copy it. Esc or a right-click cancels.");

        var rotateLeftButton = new Button();
        rotateLeftButton.Click += OnRotateLeftClick;
        rotateLeftButton.SetBinding(Control.IsEnabledProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath("Photo.HasPicture"),
            Mode = BindingMode.OneWay,
            FallbackValue = false,
        });
        AutomationProperties.SetAutomationId(rotateLeftButton, "PhotoRotateLeftButton");
        AutomationProperties.SetName(rotateLeftButton, "Rotate left");
        ToolTipService.SetToolTip(rotateLeftButton, "Rotate 90° left");

        var toolBar = new WrapPanel();
        toolBar.Children.Add(openButton);
        toolBar.Children.Add(snapshotButton);
        toolBar.Children.Add(grabTextButton);
        toolBar.Children.Add(rotateLeftButton);

        var grid = new Grid();
        grid.Children.Add(toolBar);
        Content = grid;
    }
}
