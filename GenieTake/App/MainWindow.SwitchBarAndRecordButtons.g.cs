using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App
{
    public sealed partial class MainWindow : Window
    {
        private void BindToViewModel(DependencyObject target, DependencyProperty property, string path, object fallbackValue = null)
        {
            var binding = new Binding
            {
                Source = this,
                Path = new PropertyPath(path),
                Mode = BindingMode.OneWay
            };
            if (fallbackValue != null)
            {
                binding.FallbackValue = fallbackValue;
            }
            BindingOperations.SetBinding(target, property, binding);
        }

        private static object FindResource(string key)
        {
            return Application.Current.Resources[key];
        }

        private void InitializeSwitchButton(Button button)
        {
            button.Name = "SwitchButton";
            SwitchButton = button;
            button.Style = (Style)FindResource("PillAccentButtonStyle");
            BindToViewModel(button, ContentControl.ContentProperty, "ViewModel.SwitchButtonText");
            BindToViewModel(button, Control.IsEnabledProperty, "ViewModel.CanSwitch");
            button.Click += OnSwitchClicked;
            AutomationProperties.SetAutomationId(button, "SwitchButton");
            BindToViewModel(button, AutomationProperties.NameProperty, "ViewModel.SwitchButtonText");
            BindToViewModel(button, AutomationProperties.HelpTextProperty, "ViewModel.SwitchUnavailableReason");
            BindToViewModel(button, ToolTipService.ToolTipProperty, "ViewModel.SwitchUnavailableReason");
        }

        private void InitializeSwitchUnavailableText(TextBlock text)
        {
            BindToViewModel(text, TextBlock.TextProperty, "ViewModel.SwitchUnavailableReason");
            text.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.SwitchUnavailableReason"));
            text.Style = (Style)FindResource("CaptionTextBlockStyle");
        }

        private void InitializeHotkeyText(TextBlock text)
        {
            text.Name = "HotkeyText";
            HotkeyText = text;
            BindToViewModel(text, TextBlock.TextProperty, "ViewModel.HotkeyText");
            text.Style = (Style)FindResource("CaptionTextBlockStyle");
            text.Foreground = (Brush)FindResource("SkinMuted");
        }

        private void InitializeSwitchBar(Grid grid)
        {
            grid.Name = "SwitchBar";
            SwitchBar = grid;
            Grid.SetRow(grid, 1);
        }

        private void InitializePanelTitle(TextBlock text)
        {
            text.Name = "PanelTitle";
            PanelTitle = text;
            text.Foreground = (Brush)FindResource("SkinText");
            AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level1);
        }

        private void InitializeRecordButtonText(TextBlock text)
        {
            BindToViewModel(text, TextBlock.TextProperty, "ViewModel.RecordButtonText");
        }

        private void InitializeRecordButton(Button button)
        {
            button.Name = "RecordButton";
            RecordButton = button;
            button.Click += OnRecordClicked;
            BindToViewModel(button, Control.IsEnabledProperty, "ViewModel.CanEditClips");
            AutomationProperties.SetAutomationId(button, "RecordButton");
            BindToViewModel(button, AutomationProperties.NameProperty, "ViewModel.RecordButtonAccessibleName");
        }

        private void InitializeImportButton(Button button)
        {
            button.Name = "ImportButton";
            ImportButton = button;
            button.Click += OnImportFileClicked;
            BindToViewModel(button, Control.IsEnabledProperty, "ViewModel.CanEditClips");
            AutomationProperties.SetAutomationId(button, "ImportButton");
            AutomationProperties.SetName(button, "Import a Clip from a video file");
        }

        private void InitializeRecordingText(TextBlock text)
        {
            text.Name = "RecordingText";
            RecordingText = text;
            BindToViewModel(text, TextBlock.TextProperty, "ViewModel.RecordingText");
            text.Style = (Style)FindResource("BodyStrongTextBlockStyle");
            text.SetBinding(UIElement.VisibilityProperty, BindVisibility("ViewModel.RecordingText"));
            AutomationProperties.SetAutomationId(text, "RecordingText");
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        }
    }
}
