/*
 * Wires up PhotoView's toolbar controls as LayoutBuilder receives them. Each SetUp method stores
 * its control in a numbered field on __that, attaches the matching handler on fjh, and sets an
 * automation id, an accessible name and a tooltip. BindOneWay ties each control's enabled state or
 * visibility to a flag under Photo on __that, so the toolbar follows the picture, the selection
 * and the undo state with no extra code. The menu items only get Click handlers, and the align
 * button gets no handler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App
{
	public sealed partial class PhotoView
	{
		private sealed partial class LayoutBuilder
		{
			/// <summary>
			/// The path is resolved against __that, and the binding is one-way, so the control
			/// never writes back. The fallback applies when the path can't be resolved, for example
			/// while Photo is null. Callers therefore pass "False" or "Collapsed" to keep the
			/// control off until there is a value.
			/// </summary>
			private void BindOneWay(FrameworkElement element, DependencyProperty property, string path, string fallback)
			{
				BindingOperations.SetBinding(element, property, new Binding
				{
					Source = __that,
					Path = new PropertyPath(path),
					Mode = BindingMode.OneWay,
					FallbackValue = fallback,
				});
			}

			internal void SetUpRotateRightButton(Button button)
			{
				__that._component_5 = button;
				button.Click += fjh.OnRotateRightButtonClick;
				// Rotation, both flips and the crop picker share the HasPicture flag, so they all
				// turn on and off together.
				BindOneWay(button, Control.IsEnabledProperty, "Photo.HasPicture", "False");
				AutomationProperties.SetAutomationId(button, "PhotoRotateRightButton");
				AutomationProperties.SetName(button, "Rotate right");
				ToolTipService.SetToolTip(button, "Rotate 90° right");
			}

			internal void SetUpFlipHorizontalButton(Button button)
			{
				__that._component_6 = button;
				button.Click += fjh.OnFlipHorizontalButtonClick;
				BindOneWay(button, Control.IsEnabledProperty, "Photo.HasPicture", "False");
				AutomationProperties.SetAutomationId(button, "PhotoFlipHorizontalButton");
				AutomationProperties.SetName(button, "Flip horizontal");
				ToolTipService.SetToolTip(button, "Flip left to right");
			}

			internal void SetUpFlipVerticalButton(Button button)
			{
				__that._component_7 = button;
				button.Click += fjh.OnFlipVerticalButtonClick;
				BindOneWay(button, Control.IsEnabledProperty, "Photo.HasPicture", "False");
				AutomationProperties.SetAutomationId(button, "PhotoFlipVerticalButton");
				AutomationProperties.SetName(button, "Flip vertical");
				ToolTipService.SetToolTip(button, "Flip top to bottom");
			}

			internal void SetUpAspectPicker(ComboBox picker)
			{
				__that._component_8 = picker;
				// Unlike the other controls, the picker is also registered in the name scope and
				// stored in AspectPicker, so it can be found by name as well as read directly.
				fjh.__nameScope.RegisterName("AspectPicker", picker);
				__that.AspectPicker = picker;
				picker.SelectionChanged += fjh.OnAspectChanged;
				BindOneWay(picker, Control.IsEnabledProperty, "Photo.HasPicture", "False");
				AutomationProperties.SetAutomationId(picker, "PhotoAspectPicker");
				AutomationProperties.SetName(picker, "Crop shape");
				ToolTipService.SetToolTip(picker, "Crop shape");
			}

			internal void SetUpUndoButton(Button button)
			{
				__that._component_9 = button;
				button.Click += fjh.OnUndoButtonClick;
				// Undo and redo follow CanUndo and CanRedo rather than HasPicture, so each can
				// stay disabled while a picture is loaded.
				BindOneWay(button, Control.IsEnabledProperty, "Photo.CanUndo", "False");
				AutomationProperties.SetAutomationId(button, "PhotoUndoButton");
				AutomationProperties.SetName(button, "Undo");
				ToolTipService.SetToolTip(button, "Undo (Ctrl+Z)");
			}

			internal void SetUpRedoButton(Button button)
			{
				__that._component_10 = button;
				button.Click += fjh.OnRedoButtonClick;
				BindOneWay(button, Control.IsEnabledProperty, "Photo.CanRedo", "False");
				AutomationProperties.SetAutomationId(button, "PhotoRedoButton");
				AutomationProperties.SetName(button, "Redo");
				ToolTipService.SetToolTip(button, "Redo (Ctrl+Y)");
			}

			internal void SetUpCenterVerticallyItem(MenuFlyoutItem item)
			{
				// The align menu items keep no field and set no automation properties; the click
				// handler is their only wiring.
				item.Click += fjh.OnCenterVerticallyClick;
			}

			internal void SetUpCenterHorizontallyItem(MenuFlyoutItem item)
			{
				item.Click += fjh.OnCenterHorizontallyClick;
			}

			internal void SetUpAlignLeftItem(MenuFlyoutItem item)
			{
				item.Click += fjh.OnAlignLeftClick;
			}

			internal void SetUpAlignRightItem(MenuFlyoutItem item)
			{
				item.Click += fjh.OnAlignRightClick;
			}

			internal void SetUpAlignTopItem(MenuFlyoutItem item)
			{
				item.Click += fjh.OnAlignTopClick;
			}

			internal void SetUpAlignBottomItem(MenuFlyoutItem item)
			{
				item.Click += fjh.OnAlignBottomClick;
			}

			internal void SetUpAlignButton(DropDownButton button)
			{
				__that._component_11 = button;
				// Visibility is bound here rather than IsEnabled, so the button is hidden, not
				// greyed, unless HasGroup holds; no Click handler is attached.
				BindOneWay(button, UIElement.VisibilityProperty, "Photo.HasGroup", "Collapsed");
				AutomationProperties.SetAutomationId(button, "PhotoAlignButton");
				AutomationProperties.SetName(button, "Align the selected");
				ToolTipService.SetToolTip(button, "Line up the selected marks and images");
			}

			internal void SetUpCropToSelectionButton(Button button)
			{
				__that._component_12 = button;
				button.Click += fjh.OnCropToSelectionButtonClick;
				// This button is also collapsed rather than disabled, and it shows only while
				// HasSelection holds.
				BindOneWay(button, UIElement.VisibilityProperty, "Photo.HasSelection", "Collapsed");
				AutomationProperties.SetAutomationId(button, "PhotoCropToSelectionButton");
				AutomationProperties.SetName(button, "Crop to selection");
				ToolTipService.SetToolTip(button, "Crop the picture to the box round the selected marks and images");
			}
		}
	}
}
