/*
 * Builds and wires, in code, the save, copy, drag-out, status, header and remove-background
 * controls of the photo options panel, plus pill and rounded combo box styles. Each Apply method
 * keeps the element in a field, attaches its handler, binds its enabled state or drag ability one
 * way to a property of this control's Photo, and sets automation IDs and help text. Bindings come
 * from BindToPhoto, so they follow whatever Photo the control holds.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;

namespace GenieTake.App;

public sealed partial class PhotoOptionsView : UserControl
{
	internal Style? _pillButtonStyle;
	internal Style? _roundedComboBoxStyle;
	internal Button? _saveButton;
	internal Button? _copyButton;
	internal Button? _dragOutGrip;
	internal Border? _dragOutBorder;
	internal TextBlock? _statusText;
	internal TextBlock? _sectionHeader;
	internal Button? _removeBackgroundButton;

	/// <summary>
	/// The corner radius of 17 is half the minimum height of 34, so a button at minimum height has
	/// fully rounded ends.
	/// </summary>
	private Style CreatePillButtonStyle()
	{
		var style = new Style { TargetType = typeof(Button) };
		style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(17)));
		style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34d));
		style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 6, 16, 6)));
		_pillButtonStyle = style;
		// Inherits the rest of the look and template from the app's default button style, so only
		// the three setters above differ.
		style.BasedOn = (Style)Application.Current.Resources["DefaultButtonStyle"];
		return style;
	}

	private Style CreateRoundedComboBoxStyle()
	{
		var style = new Style { TargetType = typeof(ComboBox) };
		style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
		_roundedComboBoxStyle = style;
		style.BasedOn = (Style)Application.Current.Resources["DefaultComboBoxStyle"];
		return style;
	}

	/// <summary>
	/// Binds to this control with the path prefixed, so "Status" becomes "Photo.Status" and is read
	/// one way from source to target.
	/// </summary>
	private Binding BindToPhoto(string path, object? fallbackValue)
	{
		var binding = new Binding
		{
			Source = this,
			Path = new PropertyPath("Photo." + path),
			Mode = BindingMode.OneWay,
		};
		// A null fallback leaves FallbackValue unset, so an unresolved path gives the target
		// property's own default.
		if (fallbackValue != null)
		{
			binding.FallbackValue = fallbackValue;
		}
		return binding;
	}

	private void ApplySaveButton(Button button)
	{
		_saveButton = button;
		button.Click += OnSaveClick;
		button.Style = (Style)Application.Current.Resources["PillAccentButtonStyle"];
		// The false fallback keeps the button disabled while Photo is null or HasPicture cannot be
		// resolved.
		button.SetBinding(Control.IsEnabledProperty, BindToPhoto("HasPicture", false));
		AutomationProperties.SetAutomationId(button, "PhotoSaveButton");
		AutomationProperties.SetHelpText(button, "Writes the picture as name-edited next to the original. The original is never changed.");
	}

	private void ApplyCopyButton(Button button)
	{
		_copyButton = button;
		Grid.SetColumn(button, 1);
		button.Click += OnCopyClick;
		button.SetBinding(Control.IsEnabledProperty, BindToPhoto("HasPicture", false));
		AutomationProperties.SetAutomationId(button, "PhotoCopyButton");
		ToolTipService.SetToolTip(button, "Copy the picture (Ctrl+C; marks selected are also copied, for pasting inside Photo)");
	}

	private void ApplyDragOutGrip(Button button)
	{
		_dragOutGrip = button;
		button.SetBinding(Control.IsEnabledProperty, BindToPhoto("HasPicture", false));
		// Raw hides the grip from the automation tree; the drag-out border carries the name and
		// help text instead.
		AutomationProperties.SetAccessibilityView(button, AccessibilityView.Raw);
	}

	private void ApplyDragOutBorder(Border border)
	{
		_dragOutBorder = border;
		Grid.SetColumn(border, 2);
		// CanDrag follows HasPicture, so OnPhotoDragStarting runs only when there is a picture to
		// drag.
		border.SetBinding(UIElement.CanDragProperty, BindToPhoto("HasPicture", false));
		border.DragStarting += OnPhotoDragStarting;
		ToolTipService.SetToolTip(border, "Drag the picture into another app");
		AutomationProperties.SetAutomationId(border, "PhotoDragOut");
		AutomationProperties.SetName(border, "Drag out");
		AutomationProperties.SetHelpText(border, "Drag the picture into another app, such as File Explorer, Word or a chat. Copy (Ctrl+C) does the same from the keyboard.");
	}

	private void ApplyStatusText(TextBlock textBlock)
	{
		_statusText = textBlock;
		textBlock.SetBinding(TextBlock.TextProperty, BindToPhoto("Status", null));
		textBlock.Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"];
		// A second binding on the same path drives visibility; the Collapsed fallback hides the
		// text when Status cannot be resolved.
		var visibility = BindToPhoto("Status", Visibility.Collapsed);
		visibility.Converter = new TextVisibilityConverter();
		textBlock.SetBinding(UIElement.VisibilityProperty, visibility);
		AutomationProperties.SetAutomationId(textBlock, "PhotoStatus");
		// Polite lets screen readers announce status changes without interrupting what they are
		// reading.
		AutomationProperties.SetLiveSetting(textBlock, AutomationLiveSetting.Polite);
	}

	private void ApplySectionHeader(TextBlock textBlock)
	{
		_sectionHeader = textBlock;
		textBlock.Style = (Style)Application.Current.Resources["SectionHeaderStyle"];
	}

	private void ApplyRemoveBackgroundButton(Button button)
	{
		_removeBackgroundButton = button;
		button.Click += OnRemoveBackgroundClick;
		// Enabled by CanUseAi rather than HasPicture, unlike the other buttons here.
		button.SetBinding(Control.IsEnabledProperty, BindToPhoto("CanUseAi", false));
		AutomationProperties.SetAutomationId(button, "PhotoRemoveBackgroundButton");
		AutomationProperties.SetHelpText(button, "Makes the background of the selected pasted image, or else the picture, transparent. The model downloads on first use.");
	}

	private static void ApplyScrollViewer(ScrollViewer viewer)
	{
		ScrollViewer.SetVerticalScrollBarVisibility(viewer, ScrollBarVisibility.Auto);
	}

	private sealed class TextVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Anything that is not a non-empty string, including null or a non-string value, collapses
		/// the text.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, string language)
			=> string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Returns UnsetValue, so nothing is written back to the source.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, string language)
			=> DependencyProperty.UnsetValue;
	}
}
