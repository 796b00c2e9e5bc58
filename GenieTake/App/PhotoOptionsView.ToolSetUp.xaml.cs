/*
 * Builds up the photo tool controls in code. Each setup method takes a control, hooks its click or
 * value handler and stores it in a field when code elsewhere needs it by name. It binds the
 * control's checked, enabled or visibility state one way to properties reached through this view's
 * Photo, then sets automation ids, tooltips, accelerator keys and help text. BindOneWay and
 * FindStyle are the shared helpers. Because the bindings are one way, user actions reach the view
 * only through the attached handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App
{
    public sealed partial class PhotoOptionsView : UserControl
    {
        /// <summary>
        /// The binding source is the view itself, so a path such as "Photo.IsBrushOn" resolves
        /// through this control's Photo property. FallbackValue is used when the path cannot be
        /// resolved, for example while Photo is null.
        /// </summary>
        private void BindOneWay(FrameworkElement target, DependencyProperty property, string path, object fallback)
        {
            target.SetBinding(property, new Binding
            {
                Source = this,
                Path = new PropertyPath(path),
                Mode = BindingMode.OneWay,
                FallbackValue = fallback
            });
        }

        private static Style FindStyle(string key)
        {
            // Looks only in the application-level resources. The `as` cast gives null when the
            // entry is not a Style, which leaves the control's default style in place.
            return Application.Current.Resources[key] as Style;
        }

        private void SetUpBrushToggle(ToggleButton toggle)
        {
            // Setting Name and assigning the field lets other code reach this control as if it
            // were declared with x:Name in markup.
            toggle.Name = "BrushToggle";
            BrushToggle = toggle;
            toggle.Click += OnBrushToggleClick;
            // The false fallbacks leave the toggle unchecked and disabled until Photo resolves and
            // reports a picture.
            BindOneWay(toggle, ToggleButton.IsCheckedProperty, "Photo.IsBrushOn", false);
            BindOneWay(toggle, Control.IsEnabledProperty, "Photo.HasPicture", false);
            AutomationProperties.SetAutomationId(toggle, "PhotoRemoveAreaToggle");
            AutomationProperties.SetHelpText(toggle, "Paint over a watermark or logo on the selected pasted image, or else the picture, then Apply.");
        }

        private void SetUpBrushSizeSlider(Slider slider)
        {
            slider.Name = "BrushSizeSlider";
            BrushSizeSlider = slider;
            // Size changes are handled in code because the slider has no value binding here.
            slider.ValueChanged += OnBrushSizeChanged;
            AutomationProperties.SetAutomationId(slider, "PhotoBrushSize");
            AutomationProperties.SetName(slider, "Brush size");
        }

        private void SetUpApplyAreaButton(Button button)
        {
            button.Click += OnApplyAreaClick;
            button.Style = FindStyle("PillAccentButtonStyle");
            // Apply and clear both follow HasAreaMask, so they are enabled only while something is
            // painted.
            BindOneWay(button, Control.IsEnabledProperty, "Photo.HasAreaMask", false);
            AutomationProperties.SetAutomationId(button, "PhotoApplyAreaButton");
            AutomationProperties.SetHelpText(button, "Fills the painted area from what is around it.");
        }

        private void SetUpClearAreaButton(Button button)
        {
            // Sits in column 1, beside the apply button, which keeps the default column 0.
            Grid.SetColumn(button, 1);
            button.Click += OnClearAreaClick;
            BindOneWay(button, Control.IsEnabledProperty, "Photo.HasAreaMask", false);
            AutomationProperties.SetAutomationId(button, "PhotoClearAreaButton");
            ToolTipService.SetToolTip(button, "Clear what is painted (Esc)");
        }

        private void SetUpBrushPanel(StackPanel panel)
        {
            // The brush options show or hide with the brush toggle and stay collapsed when the
            // binding cannot resolve.
            BindOneWay(panel, UIElement.VisibilityProperty, "Photo.IsBrushOn", Visibility.Collapsed);
        }

        private void SetUpAnnotationCard(Border border)
        {
            border.Style = FindStyle("CardStyle");
        }

        private void SetUpAnnotationHeader(TextBlock header)
        {
            header.Style = FindStyle("SectionHeaderStyle");
        }

        private void SetUpBlurToggle(ToggleButton toggle)
        {
            toggle.Name = "BlurToggle";
            BlurToggle = toggle;
            // Blur, number and callout share OnToolToggleClick, while the brush toggle has its own
            // handler.
            toggle.Click += OnToolToggleClick;
            BindOneWay(toggle, ToggleButton.IsCheckedProperty, "Photo.IsBlurOn", false);
            BindOneWay(toggle, Control.IsEnabledProperty, "Photo.HasPicture", false);
            AutomationProperties.SetAutomationId(toggle, "PhotoBlurToggle");
            ToolTipService.SetToolTip(toggle, "Blur (B)");
            AutomationProperties.SetAcceleratorKey(toggle, "B");
            AutomationProperties.SetHelpText(toggle, "Drag over a part of the picture to blur it, to hide text or a face.");
        }

        private void SetUpNumberToggle(ToggleButton toggle)
        {
            toggle.Name = "NumberToggle";
            NumberToggle = toggle;
            // The three annotation toggles fill columns 0, 1 and 2, with blur left in the default
            // column.
            Grid.SetColumn(toggle, 1);
            toggle.Click += OnToolToggleClick;
            BindOneWay(toggle, ToggleButton.IsCheckedProperty, "Photo.IsNumberOn", false);
            BindOneWay(toggle, Control.IsEnabledProperty, "Photo.HasPicture", false);
            AutomationProperties.SetAutomationId(toggle, "PhotoNumberToggle");
            ToolTipService.SetToolTip(toggle, "Number (N)");
            AutomationProperties.SetAcceleratorKey(toggle, "N");
            AutomationProperties.SetHelpText(toggle, "Each click on the picture places the next number: 1, 2, 3.");
        }

        private void SetUpCalloutToggle(ToggleButton toggle)
        {
            toggle.Name = "CalloutToggle";
            CalloutToggle = toggle;
            Grid.SetColumn(toggle, 2);
            toggle.Click += OnToolToggleClick;
            BindOneWay(toggle, ToggleButton.IsCheckedProperty, "Photo.IsCalloutOn", false);
            BindOneWay(toggle, Control.IsEnabledProperty, "Photo.HasPicture", false);
            AutomationProperties.SetAutomationId(toggle, "PhotoCalloutToggle");
            ToolTipService.SetToolTip(toggle, "Callout (C)");
            AutomationProperties.SetAcceleratorKey(toggle, "C");
            AutomationProperties.SetHelpText(toggle, "Drag from the point to show to where the bubble goes, then type its text.");
        }
    }
}
