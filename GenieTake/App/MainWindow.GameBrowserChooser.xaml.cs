/*
 * Builds the window's add-on chooser and startup screens in code, and wires their buttons to click
 * handlers that forward requests to the bridge object. Controls get one-way bindings whose paths,
 * such as Chooser.Message, resolve against the window's own Chooser property. A private converter
 * turns those values into Visible or Collapsed. The Create methods assign the named fields as they
 * build, so they must run before anything that reads those fields, such as ShowStartup or the
 * timed chooser sequence. That sequence fills the chooser with fixed text and an embedded image,
 * then switches to the startup panel and finally to the full-screen guest surface.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.System;

namespace GenieTake.App;

/// <summary>
/// Hosts the guest browser and immersive full-screen game.
/// </summary>
public sealed partial class MainWindow : Window
{
	/// <summary>
	/// One shared converter instance; it keeps no state, so every visibility binding can reuse it.
	/// </summary>
	private static readonly VisibleWhenSetConverter VisibleWhenSet = new();

	/// <summary>
	/// Initializes the window controls.
	/// </summary>
	public MainWindow() => InitializeComponent();

	/// <summary>
	/// Returns null both when the key is absent and when the stored value is not a T, so
	/// assignments like Style = Resource&lt;Style&gt;(...) get null instead of throwing.
	/// </summary>
	private static T Resource<T>(string key) where T : class =>
		Application.Current.Resources.TryGetValue(key, out var value) ? value as T : null;

	/// <summary>
	/// The window is the source, so the path "Chooser.ProgressPercent" reads
	/// this.Chooser.ProgressPercent; the fallback applies when the path can't be resolved, for
	/// example while Chooser is null.
	/// </summary>
	private Binding ChooserBinding(string path, object fallback = null) => new()
	{
		Source = this,
		Path = new PropertyPath(path),
		Mode = BindingMode.OneWay,
		FallbackValue = fallback
	};

	private Binding ChooserVisibilityBinding(string path)
	{
		// The Collapsed fallback keeps the element hidden until the path resolves:
		// Chooser.IsDownloading true shows it, while false or unresolved hides it.
		var binding = ChooserBinding(path, Visibility.Collapsed);
		binding.Converter = VisibleWhenSet;
		return binding;
	}

	private ProgressBar CreateChooserProgress()
	{
		var progress = new ProgressBar();
		// The value falls back to 0, and the bar is shown only while a download is running.
		progress.SetBinding(RangeBase.ValueProperty, ChooserBinding("Chooser.ProgressPercent", 0d));
		AutomationProperties.SetName(progress, "Download progress");
		progress.SetBinding(UIElement.VisibilityProperty, ChooserVisibilityBinding("Chooser.IsDownloading"));
		return progress;
	}

	private TextBlock CreateChooserMessage()
	{
		ChooserMessage = new TextBlock { Foreground = Resource<Brush>("SystemFillColorCautionBrush") };
		// Text and visibility bind to the same path, so a null or empty message hides the block.
		// The assertive live setting makes screen readers announce a new message at once.
		ChooserMessage.SetBinding(TextBlock.TextProperty, ChooserBinding("Chooser.Message"));
		ChooserMessage.SetBinding(UIElement.VisibilityProperty, ChooserVisibilityBinding("Chooser.Message"));
		AutomationProperties.SetAutomationId(ChooserMessage, "AddOnChooserMessage");
		AutomationProperties.SetLiveSetting(ChooserMessage, AutomationLiveSetting.Assertive);
		return ChooserMessage;
	}

	private StackPanel CreateChooserActions()
	{
		ChooserDownloadButton = new Button { Style = Resource<Style>("PillAccentButtonStyle") };
		ChooserDownloadButton.SetBinding(ContentControl.ContentProperty, ChooserBinding("Chooser.DownloadText"));
		ChooserDownloadButton.Click += ChooserDownload_Click;
		// Enablement falls back to false, so download cannot be clicked before chooser state
		// exists; the skip button below follows the same rule through Chooser.CanChange.
		ChooserDownloadButton.SetBinding(Control.IsEnabledProperty, ChooserBinding("Chooser.CanDownload", false));
		AutomationProperties.SetAutomationId(ChooserDownloadButton, "AddOnChooserDownload");

		ChooserCancelButton = new Button();
		ChooserCancelButton.Click += ChooserCancel_Click;
		// The cancel button has no content binding. Its accessible name is set directly, and it is
		// visible only during a download.
		ChooserCancelButton.SetBinding(UIElement.VisibilityProperty, ChooserVisibilityBinding("Chooser.IsDownloading"));
		AutomationProperties.SetName(ChooserCancelButton, "Cancel the download");
		AutomationProperties.SetAutomationId(ChooserCancelButton, "AddOnChooserCancel");

		ChooserSkipButton = new Button();
		ChooserSkipButton.SetBinding(ContentControl.ContentProperty, ChooserBinding("Chooser.SkipText"));
		ChooserSkipButton.Click += ChooserSkip_Click;
		ChooserSkipButton.SetBinding(Control.IsEnabledProperty, ChooserBinding("Chooser.CanChange", false));
		AutomationProperties.SetAutomationId(ChooserSkipButton, "AddOnChooserSkip");

		// The order of the children sets the visual order: download, cancel, skip.
		var actions = new StackPanel();
		actions.Children.Add(ChooserDownloadButton);
		actions.Children.Add(ChooserCancelButton);
		actions.Children.Add(ChooserSkipButton);
		return actions;
	}

	private ScrollViewer CreateChooserPanel()
	{
		// The inner stack is kept in its own field, so its visibility can be toggled apart from
		// the scroll viewer.
		ChooserContent = new StackPanel();
		ChooserPanel = new ScrollViewer { Content = ChooserContent };
		ScrollViewer.SetVerticalScrollBarVisibility(ChooserPanel, ScrollBarVisibility.Auto);
		return ChooserPanel;
	}

	private StackPanel CreateStartupPanel()
	{
		// The fields assigned here are the ones ShowStartup later shows, hides and fills.
		StartupProgress = new ProgressRing();
		AutomationProperties.SetName(StartupProgress, "Starting GenieTake");

		StartupTitle = new TextBlock
		{
			Foreground = Resource<Brush>("SkinText"),
			Style = Resource<Style>("SubtitleTextBlockStyle")
		};

		StartupMessage = new TextBlock { Foreground = Resource<Brush>("SkinText") };
		AutomationProperties.SetAutomationId(StartupMessage, "StartupMessage");
		AutomationProperties.SetLiveSetting(StartupMessage, AutomationLiveSetting.Assertive);

		AccessActionButton = new Button { Style = Resource<Style>("PillAccentButtonStyle") };
		AccessActionButton.Click += AccessAction_Click;
		AutomationProperties.SetAutomationId(AccessActionButton, "AccessActionButton");

		RetryButton = new Button { Style = Resource<Style>("PillAccentButtonStyle") };
		RetryButton.Click += Retry_Click;
		AutomationProperties.SetAutomationId(RetryButton, "RetryButton");

		StartupPanel = new StackPanel();
		StartupPanel.Children.Add(StartupProgress);
		StartupPanel.Children.Add(StartupTitle);
		StartupPanel.Children.Add(StartupMessage);
		StartupPanel.Children.Add(AccessActionButton);
		StartupPanel.Children.Add(RetryButton);
		return StartupPanel;
	}

	private Grid CreateGuestFullScreenHost()
	{
		GuestFullScreenHost = new Grid { Background = Resource<Brush>("SkinBackground") };
		// Key presses on this host go to Root_KeyDown, which swallows them while the guest is full
		// screen.
		GuestFullScreenHost.KeyDown += Root_KeyDown;
		return GuestFullScreenHost;
	}

	private Grid CreateRoot()
	{
		Root = new Grid { Background = Resource<Brush>("SkinBackground") };
		return Root;
	}

	private async Task ShowVirtualChooserPreviewAsync(object payload)
	{
		// The message is hidden and download disabled first, so leftover chooser state neither
		// shows nor allows a download request during the sequence.
		ChooserMessage.Visibility = Visibility.Collapsed;
		ChooserDownloadButton.IsEnabled = false;
		ChooserPanel.ScrollToVerticalOffset(0);
		// BitmapImage.SetSourceAsync takes a random-access stream, so the decoded JPEG bytes are
		// written into an in-memory stream.
		var jpeg = Convert.FromBase64String("/9j/4AAQSkZJRgABAQEAYABgAAD/2wBDAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQoHBwYIDAoMDAsKCwsNDhIQDQ4RDgsLEBYQERMUFRUVDA8XGBYUGBIUFRT/2wBDAQMEBAUEBQkFBQkUDQsNFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBT/wAARCACgALUDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD9/KKKKAP/2Q==");
		var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
		using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
		{
			await stream.WriteAsync(jpeg.AsBuffer());
			// Rewinds after writing; otherwise the image would read from the end of the stream and
			// find no data.
			stream.Seek(0);
			await image.SetSourceAsync(stream);
		}
		ChooserImage.Source = image;
		ChooserTitle.Text = "Skeleton Warriors";
		ChooserPath.Text = "skeleton-warriors · 30 games";
		ChooserMeasurements.Text = "294.7 MB";
		ChooserReading.Text = "294.7 MB";
		ChooserSelectedDisk.Text = "Skeleton Warriors";
		ChooserAixelas.Text = "Total RAM Weaver v3.0.0";
		ChooserSubtitle.Text = "10 files ready to run. AIXELAS setting: Disabled.";
		ChooserIdentity.Text = "Downloaded 10 files. The guest is starting Skeleton Warriors now.";
		ChooserProgress.Visibility = Visibility.Visible;
		ChooserProgress.Value = 100;
		ChooserStatusCaption.Text = "Status";
		ChooserDetailTitle.Text = "Selected disk";
		// Holds the filled chooser on screen for 4.5 seconds, then hides it and shows the startup
		// panel with its spinner hidden.
		await Task.Delay(4500);
		ChooserPanel.Visibility = Visibility.Collapsed;
		ChooserContent.Visibility = Visibility.Collapsed;
		StartupProgress.Visibility = Visibility.Collapsed;
		StartupTitle.Text = "Retrying";
		StartupMessage.Text = "Connecting to the picked game...";
		StartupPanel.Visibility = Visibility.Visible;
		GuestFullScreenHost.Visibility = Visibility.Collapsed;
		// After another 2.2 seconds, about 6.7 seconds in all, hands over to the full-screen guest
		// surface.
		await Task.Delay(2200);
		ShowGuestFullScreenSurface();
	}

	/// <summary>
	/// Callers choose the text and the visibility of the spinner, retry and access buttons. Retry
	/// is re-enabled on every call, even when it is hidden.
	/// </summary>
	private void ShowStartup(string title, string message, Visibility progressVisibility, Visibility retryVisibility,
		Visibility accessVisibility)
	{
		StartupPanel.Visibility = Visibility.Visible;
		StartupProgress.Visibility = progressVisibility;
		StartupTitle.Text = title;
		StartupMessage.Text = message;
		RetryButton.Visibility = retryVisibility;
		AccessActionButton.Visibility = accessVisibility;
		RetryButton.IsEnabled = true;
	}

	/// <summary>
	/// The download button and the access button below both send the same bridge request.
	/// </summary>
	private void ChooserDownload_Click(object sender, RoutedEventArgs e) => bridge.RequestChooserAccess();

	private void ChooserCancel_Click(object sender, RoutedEventArgs e) => bridge.CancelChooserDownload();

	private void ChooserSkip_Click(object sender, RoutedEventArgs e) => bridge.RequestChooserSkip();

	private void AccessAction_Click(object sender, RoutedEventArgs e) => bridge.RequestChooserAccess();

	/// <summary>
	/// Starts the backend-and-guest load without awaiting it; the task is discarded, so its
	/// exceptions are not observed here.
	/// </summary>
	private void Retry_Click(object sender, RoutedEventArgs e) => _ = StartBackendAndLoadGuestAsync();

	private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
	{
		// Keys are marked handled, which stops further routing, only when full screen was
		// requested and the host is visible; otherwise they pass through.
		if (!guestFullScreenRequested || GuestFullScreenHost.Visibility != Visibility.Visible) { return; }

		e.Handled = true;
	}

	/// <summary>
	/// Works one way only, because ConvertBack returns UnsetValue. Boxed true or a non-empty string
	/// such as "Error" gives Visible; false, null, "" or any other type gives Collapsed.
	/// </summary>
	private sealed class VisibleWhenSetConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, string language) =>
			value is true || value is string { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;

		public object ConvertBack(object value, Type targetType, object parameter, string language) =>
			DependencyProperty.UnsetValue;
	}
}
