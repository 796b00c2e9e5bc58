/*
 * Builds and starts the application host when the app launches. The builder applies rendering
 * setup and application services, registers the panel controllers and the editor view model with
 * the container, and maps each view to its view model for navigation, with the panels marked as
 * child elements. It then takes the builder's window, attaches Studio only under a debugger, sets
 * the icon and navigates to MainPage, storing the resulting host.
 */
using Uno.Resizetizer;

namespace GenieTake.App;

public partial class App : Application
{
	/// <summary>
	/// Null until OnLaunched assigns it from the builder.
	/// </summary>
	private Window? MainWindow;
	/// <summary>
	/// Stays null until NavigateAsync returns, so code reading it before launch finishes must
	/// handle null.
	/// </summary>
	public IHost? Host { get; private set; }

	public App() => InitializeComponent();

	protected async override void OnLaunched(LaunchActivatedEventArgs args)
	{
		var builder = this.CreateBuilder(args)
			.Render(r => R.Configure(r.Init()))
			.Configure(host => host.Services.AddApplicationServices())
			.ConfigureServices(services =>
			{
				// Singletons share one instance for the whole app, which is how selection,
				// history, tracks and the editor view model keep common state.
				services.AddSingleton<global::GenieTake.App.ViewModels.Panels.SelectionController>();
				services.AddSingleton<global::GenieTake.App.ViewModels.Panels.EditorHistoryController>();
				// Scoped controllers get one instance per service scope rather than one app-wide
				// instance.
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.ProjectsController>();
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.AssetsController>();
				services.AddSingleton<global::GenieTake.App.ViewModels.Panels.TracksController>();
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.PreviewController>();
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.LlmController>();
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.StoryboardController>();
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.WorkInProgressController>();
				services.AddScoped<global::GenieTake.App.ViewModels.Panels.ErrorsController>();
				services.AddSingleton<EditorViewModel>();
			})
			.Navigation([
				new ViewMap<MainPage, EditorViewModel>(),
				new ViewMap<Shared.Controls.WorkspaceTabStrip, global::GenieTake.App.ViewModels.Panels.OpenProjectsViewModel>() { IsChildElement = true },
				new ViewMap<Shared.Controls.ProjectShell, ProjectShellViewModel>() { IsChildElement = true },
				new ViewMap<Shared.Controls.ProjectsPanel, global::GenieTake.App.ViewModels.Panels.ProjectsController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.AssetsPanel, global::GenieTake.App.ViewModels.Panels.AssetsController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.TracksPanel, global::GenieTake.App.ViewModels.Panels.TracksController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.PreviewPanel, global::GenieTake.App.ViewModels.Panels.PreviewController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.LlmPanel, global::GenieTake.App.ViewModels.Panels.LlmController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.StoryboardPanel, global::GenieTake.App.ViewModels.Panels.StoryboardController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.CalendarPanel, global::GenieTake.App.ViewModels.Panels.WorkInProgressController>() { IsChildElement = true },
				new ViewMap<Shared.Controls.ErrorsPanel, global::GenieTake.App.ViewModels.Panels.ErrorsController>() { IsChildElement = true },
			])
			;
		// The window is read before navigation so Studio and the icon are applied before MainPage
		// is loaded.
		MainWindow = builder.Window;

		if (System.Diagnostics.Debugger.IsAttached)
		{
			MainWindow.UseStudio();
		}

		MainWindow.SetWindowIcon();

		// Host is assigned only after navigation to MainPage completes.
		Host = await builder.NavigateAsync<MainPage>();
	}
}
