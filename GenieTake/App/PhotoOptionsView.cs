/*
 * Connects the marks options panel to a PhotoViewModel, in both directions. AttachMarks builds the
 * colour swatch rows and the font list, then subscribes to the photo's change, placement and edit
 * events. ShowMarks copies the photo's current values back into swatch rings and fields, with
 * _loading raised so the change handlers below don't write those values back. The remaining
 * handlers push each user edit into the photo, and most skip values the photo already holds. The
 * shared state is _swatches (panel, getter, setter), _swatchColors (button to colour, null meaning
 * no fill) and the _loading flag; ShowMarks relies on AttachMarks having filled _swatches.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using GenieTake.App.ViewModels;
using GenieTake.Core.Photo;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App
{
	public sealed partial class PhotoOptionsView : UserControl
	{
		void AttachMarks(PhotoViewModel photo)
		{
			// each tuple pairs a row with the getter ShowMarks reads to ring a swatch and the
			// setter a swatch click calls
			_swatches =
				[
					(NumberFillSwatches, p => p.NumberFill, (p, c) => p.NumberFill = c),
					(NumberOutlineSwatches, p => p.NumberOutline, (p, c) => p.NumberOutline = c),
					(CalloutFillSwatches, p => p.CalloutFill, (p, c) => p.CalloutFill = c),
					(CalloutInkSwatches, p => p.CalloutInk, (p, c) => p.CalloutInk = c),
					(TextInkSwatches, p => p.TextInk, (p, c) => p.TextInk = c),
					(TextFillSwatches, p => p.TextFill, (p, c) => p.TextFill = c),
					(ShapeInkSwatches, p => p.ShapeInk, (p, c) => p.ShapeInk = c),
					(ShapeFillSwatches, p => p.ShapeFill, (p, c) => p.ShapeFill = c),
				];

			// the picker shows each font in its own family
			TextFontPicker.Items.Clear();
			// items follow TextFonts order, so a picker index is also a TextFonts index for
			// ShowMarks and OnTextFontChanged
			foreach (var font in PhotoViewModel.TextFonts)
				TextFontPicker.Items.Add(new ComboBoxItem { Content = font, FontFamily = new FontFamily(font) });

			// every panel gets the same colours, then its colour buttons
			foreach (var (panel, get, set) in _swatches)
			{
				// clearing first keeps a rebuilt row from holding old swatches
				panel.Children.Clear();
				// the panel Tag prefixes the accessible name, so a Tag of "Shape ink" and a colour
				// "Red" give "Shape ink: Red", while the tooltip shows just "Red"
				foreach (var (name, color) in PhotoViewModel.MarkColors)
					panel.Children.Add(Swatch($"{panel.Tag}: {name}", name, color, set));
				// called after the colour swatches, so its buttons come after them in the row
				AddColorButtons(panel, get, set);
			}
			// the last button of the ink rows is the eyedropper
			var colorRows = new UIElement[] { ShapeInkSwatches.Children[^1], TextInkSwatches.Children[^1] };
			foreach (var button in colorRows)
			{
				ToolTipService.SetToolTip(button, "Eyedropper (I): click the picture to take its colour. Esc cancels");
				AutomationProperties.SetAcceleratorKey(button, "I");
			}
			// none clears the shape fill
			var noFill = new Button { Width = 26, Height = 26, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), CornerRadius = new CornerRadius(13), Content = new FontIcon { Glyph = "\uE711", FontSize = 12 } };
			// a null entry lets ShowMarks ring this button when ShapeFill is null, because null ==
			// null counts as chosen
			_swatchColors[noFill] = null;
			AutomationProperties.SetName(noFill, $"{ShapeFillSwatches.Tag}: None");
			ToolTipService.SetToolTip(noFill, "None");
			// writes null directly, since the Swatch setters only take a PhotoColor
			noFill.Click += (_, _) => { if (Photo is { } p) p.ShapeFill = null; };
			// it goes first in the shape fill row
			ShapeFillSwatches.Children.Insert(0, noFill);
			// a placed callout or label is a text box waiting for its words:
			// wait out the pointer, then aim it and select whatever is in it
			void AskForText() => DispatcherQueue.TryEnqueue(() =>
			{
				// deferred through the dispatcher so focus is taken after the pointer input
				// finishes; SelectAll lets typing replace any placeholder words
				CalloutTextBox.Focus(FocusState.Programmatic);
				CalloutTextBox.SelectAll();
			});
			// OnMarksChanged refreshes the whole panel on any property change, whatever its name
			photo.PropertyChanged += OnMarksChanged;
			photo.PropertyChanged += OnColorsChanged;
			photo.CalloutPlaced += AskForText;
			photo.TextPlaced += AskForText;
			// editing an existing mark puts the caret after its words
			photo.TextEditStarted += () => DispatcherQueue.TryEnqueue(() =>
			{
				CalloutTextBox.Focus(FocusState.Programmatic);
				// a zero-length selection at Text.Length puts the caret after the last character
				CalloutTextBox.Select(CalloutTextBox.Text.Length, 0);
			});
			// brings the rings and fields in line with the photo straight away, without waiting
			// for its first change
			ShowMarks(photo);
		}

		// a swatch button the mark panels share; the name labels it, the colour
		// is what it picks, and the setter decides what picking means
		Button Swatch(string name, string tip, PhotoColor color, Action<PhotoViewModel, PhotoColor> set)
		{
			// only R, G and B are read, so every swatch is drawn fully opaque
			var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, color.R, color.G, color.B));
			var swatch = new Button
			{
				Width = 26,
				Height = 26,
				MinWidth = 0,
				MinHeight = 0,
				Padding = new Thickness(0),
				CornerRadius = new CornerRadius(13),
				Background = brush,
			};
			// hovered or pressed, it stays its own colour; only the ring stands out
			swatch.Resources["ButtonBackgroundPointerOver"] =
				swatch.Resources["ButtonBackgroundPressed"] = brush;
			// the hover and pressed border uses the same accent brush that ShowMarks uses for the
			// chosen ring
			swatch.Resources["ButtonBorderBrushPointerOver"] =
				swatch.Resources["ButtonBorderBrushPressed"] = Application.Current.Resources["SkinAccent"];
			// registering the colour here is what lets ShowMarks compare this button against the
			// panel's current colour
			_swatchColors[swatch] = color;
			AutomationProperties.SetName(swatch, name);
			ToolTipService.SetToolTip(swatch, tip);
			// Photo is read at click time, so the swatch acts on whichever photo is current and
			// does nothing when there is none
			swatch.Click += (_, _) => { if (Photo is { } photo) set(photo, color); };
			return swatch;
		}

		void OnMarksChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (Photo is { } photo)
			{
				ShowMarks(photo);
			}
		}

		// rings the swatch matching each panel's colour, then loads the text and style fields
		void ShowMarks(PhotoViewModel photo)
		{
			var accent = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SkinAccent"];
			var idle = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SkinBorder"];
			// buttons missing from _swatchColors, such as those AddColorButtons adds, keep their
			// borders unchanged
			foreach (var (panel, get, _) in _swatches)
			{
				var color = get(photo);
				foreach (var swatch in panel.Children.OfType<Button>())
					if (_swatchColors.TryGetValue(swatch, out var swatchColor))
					{
						// every swatch whose colour equals the panel's colour gets the ring, so
						// two equal swatches in a row would both be marked
						var chosen = swatchColor == color;
						swatch.BorderBrush = chosen ? accent : idle;
						swatch.BorderThickness = new Thickness(chosen ? 3 : 1);
					}
			}
			// loading the fields must not write back to the photo
			var wasLoading = _loading;
			_loading = true;
			// the box is only reassigned when its words differ, so a refresh doesn't reset text
			// the user is typing
			if (CalloutTextBox.Text != (photo.MarkText ?? ""))
				CalloutTextBox.Text = photo.MarkText ?? "";
			// enum values double as item indexes, so each picker's items must stay in enum order
			CalloutShapePicker.SelectedIndex = (int)photo.CalloutShape;
			BlurStylePicker.SelectedIndex = (int)photo.BlurStyle;
			ArrowStylePicker.SelectedIndex = (int)photo.ArrowStyle;
			// a font missing from TextFonts gives -1, which clears the selection;
			// OnTextFontChanged ignores -1
			TextFontPicker.SelectedIndex = PhotoViewModel.TextFonts.ToList().IndexOf(photo.TextFont);
			TextSizeBox.Value = photo.TextSize;
			TextBackgroundSwitch.IsOn = photo.TextBackground;
			TextBoldToggle.IsChecked = photo.TextBold;
			TextItalicToggle.IsChecked = photo.TextItalic;
			TextUnderlineToggle.IsChecked = photo.TextUnderline;
			TextAlignPicker.SelectedIndex = (int)photo.TextAlign;
			TextEffectPicker.SelectedIndex = (int)photo.TextEffect;
			ShapeThicknessBox.Value = photo.ShapeThickness;
			_loading = wasLoading;
		}

		void OnToolToggleClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			if (Photo is not { } photo || sender is not ToggleButton button)
				return;
			
			// an indeterminate state counts as off
			bool on = button.IsChecked ?? false;

			if (button == BlurToggle)
				photo.IsBlurOn = on;
			else if (button == NumberToggle)
				photo.IsNumberOn = on;
			else if (button == CalloutToggle)
				photo.IsCalloutOn = on;
			else if (button == TextToggle)
				photo.IsTextOn = on;
			else if (button == PenToggle)
				photo.IsPenOn = on;
			else if (button == HighlighterToggle)
				photo.IsHighlighterOn = on;
			else if (button == ArrowToggle)
				photo.IsArrowOn = on;
			else if (button == RectangleToggle)
				photo.IsRectangleOn = on;
			else if (button == EllipseToggle)
				photo.IsEllipseOn = on;
			else if (button == EraserToggle)
				photo.IsEraserOn = on;
		}

		void OnCalloutTextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
		{
			// ignores the text ShowMarks loads, so loading a mark doesn't preview it back onto the
			// photo
			if (_loading) return;
			// typing only previews the words; they are committed when the box is left
			Photo?.PreviewCalloutText(CalloutTextBox.Text);
		}

		void OnCalloutTextLostFocus(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			// leaving the box commits whatever words the preview holds
			Photo?.CommitCalloutText();
		}

		// Esc gives the words back; Enter and a click away keep them on the mark
		void OnCalloutTextKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
		{
			// reads the live key state, because the key event itself doesn't say which modifiers
			// are held
			static bool Down(Windows.System.VirtualKey key) =>
				InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

			if (Photo is not { } photo) return;
			if (e.Key == Windows.System.VirtualKey.Escape)
			{
				// marked handled so Esc stops at the box and goes no further
				e.Handled = true;
				photo.CancelCalloutText();
			}
			else if (e.Key == Windows.System.VirtualKey.Enter
				&& !Down(Windows.System.VirtualKey.Shift))
			{
				// Shift+Enter leaves the new line to the box
				e.Handled = true;
				// plain Enter commits in place of adding a line break
				photo.CommitCalloutText();
			}
			else if ((e.Key == Windows.System.VirtualKey.B
				|| e.Key == Windows.System.VirtualKey.I
				|| e.Key == Windows.System.VirtualKey.U)
				&& CommandKey.IsDown(Down)
				&& !Down(Windows.System.VirtualKey.Menu)
				&& photo.HasSelectedText && !photo.HasSelectedCallout)
			{
				// the command key with B, I or U styles the selected text label
				e.Handled = true;
				// each shortcut flips the current style, so pressing Ctrl+B twice leaves bold as
				// it was
				if (e.Key == Windows.System.VirtualKey.B)
					photo.TextBold = !photo.TextBold;
				else if (e.Key == Windows.System.VirtualKey.I)
					photo.TextItalic = !photo.TextItalic;
				else
					photo.TextUnderline = !photo.TextUnderline;
			}
		}

		void OnTextStyleClick(object sender, RoutedEventArgs e)
		{
			// IsChecked is read after the click, so it already holds the new state
			if (_loading || Photo is not { } photo || sender is not ToggleButton button)
				return;

			bool on = button.IsChecked ?? false;
			if (button == TextBoldToggle)
				photo.TextBold = on;
			else if (button == TextItalicToggle)
				photo.TextItalic = on;
			else if (button == TextUnderlineToggle)
				photo.TextUnderline = on;
		}

		void OnTextAlignChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
		{
			// -1 means no selection, and an index equal to the current value is skipped so the
			// photo isn't set again to what it holds
			if (!_loading && Photo is { } photo
				&& TextAlignPicker.SelectedIndex >= 0
				&& TextAlignPicker.SelectedIndex != (int)photo.TextAlign)
				photo.TextAlign = (TextAlign)TextAlignPicker.SelectedIndex;
		}

		void OnTextEffectChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
		{
			if (!_loading && Photo is { } photo
				&& TextEffectPicker.SelectedIndex >= 0
				&& TextEffectPicker.SelectedIndex != (int)photo.TextEffect)
				photo.TextEffect = (TextEffect)TextEffectPicker.SelectedIndex;
		}

		void OnTextFontChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
		{
			// unlike the other pickers this one has no equality check and writes the font on every
			// selection
			if (!_loading && Photo is { } photo && TextFontPicker.SelectedIndex >= 0)
				photo.TextFont = PhotoViewModel.TextFonts[TextFontPicker.SelectedIndex];
		}

		void OnTextSizeChanged(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args)
		{
			// an emptied NumberBox reports NaN, which is ignored so the photo keeps its last size
			if (!_loading && Photo is { } photo && !double.IsNaN(args.NewValue) && args.NewValue != photo.TextSize)
				photo.TextSize = args.NewValue;
		}

		void OnShapeThicknessChanged(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args)
		{
			// the same NaN and equality guards as the text size apply to the shape thickness
			if (!_loading && Photo is { } photo && !double.IsNaN(args.NewValue) && args.NewValue != photo.ShapeThickness)
				photo.ShapeThickness = args.NewValue;
		}

		void OnTextBackgroundToggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			// writes only when the switch and the photo disagree
			if (!_loading && Photo is { } photo && TextBackgroundSwitch.IsOn != photo.TextBackground)
				photo.TextBackground = TextBackgroundSwitch.IsOn;
		}

		void OnBlurStyleChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
		{
			if (_loading || Photo is not { } photo || BlurStylePicker.SelectedIndex < 0)
				return;
			
			// no equality check here, so re-selecting the same style sets it again
			photo.BlurStyle = (PhotoBlurStyle)BlurStylePicker.SelectedIndex;
		}

		void OnCalloutShapeChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
		{
			if (_loading || Photo is not { } photo || CalloutShapePicker.SelectedIndex < 0)
				return;
			
			// the index is cast straight to CalloutShape, relying on the item order
			photo.CalloutShape = (CalloutShape)CalloutShapePicker.SelectedIndex;
		}

		void OnArrowStyleChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
		{
			// same guards as the align and effect pickers: not loading, a selection present, and a
			// different value
			if (!_loading && Photo is { } photo
				&& ArrowStylePicker.SelectedIndex >= 0
				&& ArrowStylePicker.SelectedIndex != (int)photo.ArrowStyle)
				photo.ArrowStyle = (ArrowStyle)ArrowStylePicker.SelectedIndex;
		}
	}
}
