using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Shapes;

namespace GenieTake.App
{
    public sealed partial class MainWindow : Window
    {
        private static Style FindStyle(string key)
        {
            return (Style)Application.Current.Resources[key];
        }

        private void BindOneWay(DependencyObject target, DependencyProperty property, string path, object fallback = null)
        {
            var binding = new Binding
            {
                Path = new PropertyPath(path),
                Source = this,
                Mode = BindingMode.OneWay
            };
            if (fallback != null)
            {
                binding.FallbackValue = fallback;
            }
            BindingOperations.SetBinding(target, property, binding);
        }

        private Style CreateRoundedTextBoxStyle()
        {
            var style = new Style(typeof(TextBox))
            {
                BasedOn = FindStyle("DefaultTextBoxStyle")
            };
            style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
            return style;
        }

        private void ConfigureErrorBar(InfoBar bar)
        {
            ErrorBar = bar;
            BindOneWay(bar, InfoBar.IsOpenProperty, "ViewModel.HasError");
            BindOneWay(bar, InfoBar.MessageProperty, "ViewModel.ErrorMessage");
            bar.Closed += OnErrorBarClosed;
            AutomationProperties.SetName(bar, "Problem");
            AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Assertive);
        }

        private void ConfigureCameraRetryButton(Button button)
        {
            button.Click += OnCameraRetryClick;
            AutomationProperties.SetAutomationId(button, "CameraInstallRetryButton");
        }

        private void ConfigureCameraBar(InfoBar bar)
        {
            CameraBar = bar;
            BindOneWay(bar, InfoBar.IsOpenProperty, "ViewModel.Camera.CanRetry", false);
            BindOneWay(bar, InfoBar.MessageProperty, "ViewModel.Camera.Notice");
            AutomationProperties.SetAutomationId(bar, "CameraInstallBar");
            AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Polite);
        }

        private void ConfigureAddOnProgress(ProgressBar progress)
        {
            BindOneWay(progress, RangeBase.ValueProperty, "ViewModel.AddOns.ProgressPercent", 0d);
            BindOneWay(progress, UIElement.VisibilityProperty, "ViewModel.AddOns.IsDownloading", Visibility.Collapsed);
            AutomationProperties.SetAutomationId(progress, "AddOnProgress");
            AutomationProperties.SetName(progress, "Download progress");
        }

        private void ConfigureAddOnDownloadButton(Button button)
        {
            button.Style = FindStyle("AccentButtonStyle");
            button.Click += OnAddOnDownloadClick;
            AutomationProperties.SetAutomationId(button, "AddOnDownloadButton");
            BindOneWay(button, UIElement.VisibilityProperty, "ViewModel.AddOns.CanDownload", Visibility.Collapsed);
        }

        private void ConfigureAddOnRetryButton(Button button)
        {
            button.Style = FindStyle("AccentButtonStyle");
            button.Click += OnAddOnRetryClick;
            AutomationProperties.SetAutomationId(button, "AddOnRetryButton");
            BindOneWay(button, UIElement.VisibilityProperty, "ViewModel.AddOns.CanRetry", Visibility.Collapsed);
        }

        private void ConfigureAddOnCancelButton(Button button)
        {
            button.Click += OnAddOnCancelClick;
            AutomationProperties.SetAutomationId(button, "AddOnCancelButton");
            AutomationProperties.SetName(button, "Cancel the download");
        }

        private void ConfigureAddOnBar(InfoBar bar)
        {
            AddOnBar = bar;
            BindOneWay(bar, InfoBar.TitleProperty, "ViewModel.AddOns.PromptText");
            BindOneWay(bar, InfoBar.IsOpenProperty, "ViewModel.AddOns.IsPrompting", false);
            BindOneWay(bar, InfoBar.MessageProperty, "ViewModel.AddOns.PromptMessage");
            AutomationProperties.SetAutomationId(bar, "AddOnPromptBar");
            AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Polite);
        }

        private void ConfigureLiveGroup(TextBlock block)
        {
            LiveGroup = block;
            block.Style = FindStyle("RailGroupStyle");
        }

        private void ConfigureCreateGroup(TextBlock block)
        {
            CreateGroup = block;
            block.Style = FindStyle("RailGroupStyle");
        }

        private void ConfigureShareGroup(TextBlock block)
        {
            ShareGroup = block;
            block.Style = FindStyle("RailGroupStyle");
        }

        private void ConfigureCreateDivider(Rectangle divider)
        {
            CreateDivider = divider;
            divider.Style = FindStyle("RailDividerStyle");
        }

        private void ConfigureShareDivider(Rectangle divider)
        {
            ShareDivider = divider;
            divider.Style = FindStyle("RailDividerStyle");
        }
    }
}
