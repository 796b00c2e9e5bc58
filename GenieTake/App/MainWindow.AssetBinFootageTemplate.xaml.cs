using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
	/// <summary>Raised by the "Locate…" button placed on a card with an unresolved source.
	/// The host receives the element's <c>Tag</c> media asset (its data context is the
	/// <see cref="ViewModels.EditFootageItem"/>).</summary>
	public event Action<object>? LocateAssetRequested;

	/// <summary>Raised by the trailing close button on a bin entry / open-footage card
	/// (the entry travels in the pressed element's <c>Tag</c>).</summary>
	public event Action<object>? RemoveAssetRequested;

	/// <summary>Rebuild the pane's wrapping bin-thumbnail layout after a width change — the editor layout re-applies its
	/// current selection and surface after deferring (so the new width has landed) with a real per-thumb width to wrap by.</summary>
	public void RelayoutPane()
	{
		// Does nothing while Pane is null.
		if (Pane is { } pane)
			pane.RelayoutNow();
	}

	/// <summary>
	/// Assumes the sender is a FrameworkElement. The payload is its Tag, which is bound to the
	/// item's Asset rather than the item itself, and is null if that binding found nothing.
	/// </summary>
	private void OnAssetLocateClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		=> LocateAssetRequested?.Invoke(((Microsoft.UI.Xaml.FrameworkElement)sender).Tag);

	private void OnAssetRemoveClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
		=> RemoveAssetRequested?.Invoke(((Microsoft.UI.Xaml.FrameworkElement)sender).Tag);

	/// <summary>Item template of the footage list: thumbnail, name and details, plus locate and remove buttons.</summary>
	private DataTemplate CreateFootageItemTemplate() => new DataTemplate(() => BuildFootageItem());

	private Grid BuildFootageItem()
	{
		var root = new Grid
		{
			ColumnSpacing = 8,
			Padding = new Thickness(0, 6, 0, 6),
		};
		// A fixed 64px column matches the thumbnail border. The star column takes the rest, so
		// long names are trimmed. The two Auto columns fit the buttons, and a collapsed locate
		// button leaves its width to the text.
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64, GridUnitType.Pixel) });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// Gives each card an accessible name equal to the asset name.
		Bind(root, AutomationProperties.NameProperty, "Name");

		var thumbnail = new Image { Stretch = Stretch.Uniform };
		Bind(thumbnail, Image.SourceProperty, "Thumbnail");

		var audioIcon = new FontIcon
		{
			Glyph = "\uE8D6",
			FontSize = 16,
			Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
		};
		Bind(audioIcon, UIElement.VisibilityProperty, "IsAudio");

		var missingIcon = new FontIcon
		{
			Glyph = "\uE7BA",
			FontSize = 16,
			Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
		};
		Bind(missingIcon, UIElement.VisibilityProperty, "IsMissing");

		// Later children draw over earlier ones, so the audio and missing icons overlay the
		// thumbnail.
		var thumbGrid = new Grid();
		thumbGrid.Children.Add(thumbnail);
		thumbGrid.Children.Add(audioIcon);
		thumbGrid.Children.Add(missingIcon);

		var thumbBorder = new Border
		{
			Width = 64,
			Height = 36,
			Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
			CornerRadius = new CornerRadius(4),
			Child = thumbGrid,
		};
		root.Children.Add(thumbBorder);

		var nameText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
		Bind(nameText, TextBlock.TextProperty, "Name");

		var detailsText = new TextBlock();
		Bind(detailsText, TextBlock.TextProperty, "Details");
		// Both resources are optional. If either is absent or of the wrong type, the defaults stay
		// and nothing throws.
		if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var captionStyle) && captionStyle is Style style)
			detailsText.Style = style;
		if (Application.Current.Resources.TryGetValue("SkinMuted", out var muted) && muted is Brush mutedBrush)
			detailsText.Foreground = mutedBrush;

		var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		texts.Children.Add(nameText);
		texts.Children.Add(detailsText);
		Grid.SetColumn(texts, 1);
		root.Children.Add(texts);

		var locate = new Button { Content = "Locate…" };
		Grid.SetColumn(locate, 2);
		locate.Click += OnAssetLocateClick;
		Bind(locate, FrameworkElement.TagProperty, "Asset");
		Bind(locate, UIElement.VisibilityProperty, "IsMissing");
		Bind(locate, AutomationProperties.NameProperty, "LocateAutomationName");
		root.Children.Add(locate);

		var remove = new Button
		{
			Padding = new Thickness(6),
			IsTabStop = false,
			Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
		};
		Grid.SetColumn(remove, 3);
		remove.Click += OnAssetRemoveClick;
		Bind(remove, FrameworkElement.TagProperty, "Asset");
		// An icon-only button needs an explicit automation name.
		AutomationProperties.SetName(remove, "Remove");
		ToolTipService.SetToolTip(remove, "Remove from the Project (Delete key)");
		root.Children.Add(remove);

		return root;
	}

	/// <summary>
	/// OneTime reads each value when the DataContext is set. A later change such as IsMissing
	/// turning false does not refresh the card until its DataContext changes.
	/// </summary>
	private static void Bind(FrameworkElement target, DependencyProperty property, string path)
		=> target.SetBinding(property, new Binding { Path = new PropertyPath(path), Mode = BindingMode.OneTime });
}
