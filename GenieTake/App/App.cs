using System.ComponentModel;
using System.Runtime.InteropServices;
using GenieTake.Core;
using GenieTake.Mac;
using GenieTake.App.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace GenieTake.App
{
    // The Mac app: Uno with a menu bar item of its own. It owns one engine, the
    // main view model, the sign-in and access check, and the Mac's screen tools
    // (capture, grabs, ink, notices, the floating bubble).
    public partial class App : Microsoft.UI.Xaml.Application
    {
        /// <summary>
        /// The due time equals the period: the first renewal comes 4 h after NewAccess, then one
        /// every 4 h.
        /// </summary>
        private static readonly TimeSpan AccessRenewEvery = TimeSpan.FromHours(4);
        private static string UpdateFeed { get; } =
            typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "UpdateUrl")?.Value ?? "";

        // The service's URL, the client id and the entitlement key come from
        // AccountConfig.
        private static readonly System.Net.Http.HttpClient AccountHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Only their existence is checked, after the engine starts. A match is logged and nothing
        /// more.
        /// </summary>
        private static readonly string[] OldPreviewApps = { "/Applications/SelsanoCameraSpike.app", "/Applications/QuariRoCameraSpike.app" };
        private readonly MacMenuBar _menuBar = new();
        private BrowserSignIn? _signIn;
        private AddOns? _addOns;
        private AddOnChooser? _chooser;                // the Add-on choice at start, while it is up
        private Access? _access;
        private System.Threading.Timer? _accessTimer;
        private System.Threading.Timer? _markupTick;   // while Markup is on: catches requests nobody closed
        private MacHotkeys? _hotkeys;
        private Action<ScreenInkCommand>? _inkCommand;
        private static App? _current;                  // for the quit hook macOS calls
        private DispatcherQueue? _ui;
        private AppOptions _options = null!;
        private MainWindow? _window;
        private MainViewModel? _viewModel;
        private MacEngine? _engine;
        private CameraSetup? _cameraSetup;
        private Account? _account;
        private MacScreenCapture? _screenCapture;
        private MacScreenGrabs? _screenGrabs;
        // The Ink's own windows, left out of a text grab's picture. Set only
        // while a text grab runs, empty between grabs.
        private uint[] _textGrabExclusions = Array.Empty<uint>();

        // Drains the engine's log once a second.
        private DispatcherQueueTimer? _logTimer;
        private MacBubble? _bubble;                  // the floating bubble
        // The on-surface notices: the stand-in border and the Markup notices.
        // App thread.
        private MacScreenNotices? _notices;
        private MacScreenInk? _ink;          // the On-Surface Ink
        #region Wiring
        /// <summary>
        /// QuitNowAsync sets this once and never clears it. Starts, grabs and view-model updates
        /// check it so they do nothing during the quit.
        /// </summary>
        private bool _quitting;
        private bool _hiddenForGrab;                // the window gave way for a screen capture
        private bool _askingToQuit;                 // the unsaved-photos question: the close button can run again while it is up

        private bool Gated => !_options.TestPattern;

        private static IPersona? NewPersona() => new MacPersona();

        /// <summary>
        /// Before the Add-ons exist, or when they return no folder, DataFolder/AddOns/&lt;id&gt; is
        /// used.
        /// </summary>
        private string? ModelsFolder(string id) =>
            _addOns?.Folder(id) ?? Path.Combine(_options.DataFolder, "AddOns", id);

        private static void LogSystemStart()
        {
            // Both conditions must hold: the self-check passes and the key is exactly 32
            // characters long.
            Log(GenieTake.Core.Entitlement.SelfCheck() && AccountConfig.EntitlementKey.Length == 32
                ? "Entitlement key self-check ok."
                : "Entitlement key self-check FAILED: no Entitlement can be checked in this build.");
            Log("Updates for the Mac come from the website for now (site.example): download the new version there.");
        }

        // The menu bar item. Commands come back to this thread like every other event.
        private void StartMenuBar()
        {
            var ui = DispatcherQueue.GetForCurrentThread();
            _ui = ui;
            // This is set before the quit hook is installed, so the hook can find this instance as
            // soon as it can fire.
            _current = this;
            _menuBar.Command += command => ui.TryEnqueue(() => OnMenuBarCommand(command));
            _menuBar.Update("QuariRo: starting");
            if (!SystemCall(InstallQuitHook))
                Log("Quit hook NOT installed: no Swift library.");
        }

        // macOS is logging out or shutting down: the whole quit runs here, without
        // the question. Any other ending hands the Quit path to the UI thread.
        [UnmanagedCallersOnly]
        private static void OnTerminate(int systemEnding)
        {
            // An exception must never leave this method: native code calls it through
            // UnmanagedCallersOnly, and an exception escaping such a method ends the process.
            // Every failure is therefore logged here.
            try
            {
                var app = _current;
                if (app == null) return;
                if (systemEnding == 1)
                {
                    Log("macOS is logging out or shutting down: quitting without asking.");
                    // This call blocks until the quit is done. With exit=false, QuitNowAsync skips
                    // the awaited Edit wait, so it runs to the end before returning to macOS.
                    app.QuitNowAsync(false).GetAwaiter().GetResult();
                }
                else
                {
                    // Any other ending is posted to the UI thread, so that Quit can ask about
                    // unsaved photos first.
                    app._ui?.TryEnqueue(app.Quit);
                }
            }
            catch (Exception ex)
            {
                Log($"Quit from macOS failed: {ex}");
            }
        }

        // macOS's terminate request comes to OnTerminate.
        private static unsafe void InstallQuitHook() => Native.InstallQuitHook(&OnTerminate);

        private static void QuittingNative() => SystemCall(Native.Quitting);

        // 1: opened at login, 0: not, -1: could not tell (no Swift library).
        private static int LaunchedAtLogin()
        {
            // This stays -1 when SystemCall fails, because then the lambda never ran.
            var atLogin = -1;
            SystemCall(() => atLogin = Native.LaunchedAtLogin());
            return atLogin;
        }

        private static void HideAtStart() => SystemCall(() => Native.HideMainWindow(1));

        // A call into the Swift library; false when the library or the entry is missing.
        private static bool SystemCall(Action call)
        {
            try
            {
                call();
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
        }

        // Sign-in, the Add-on choice and the access check: the engine does not
        // start without access, and the window then shows the gate.
        private async Task<bool> PassGateAsync()
        {
            // ??= keeps the account and the Add-ons from an earlier failed start, so a retry
            // reuses them.
            _account ??= NewAccount();
            _addOns ??= NewAddOns();
            // A minimized start, such as one at login, skips the chooser. So does TestPattern.
            if (Gated && !_options.Minimized && AddOnChooser.IsNeeded(_options.DataFolder, _addOns))
            {
                _chooser = new AddOnChooser(_addOns, _options.DataFolder);
                _window!.ShowAddOnChooser(_chooser);
                await _chooser.Done;
                _chooser = null;
                // A quit while the chooser was up ends the start here.
                if (_quitting) return false;
                _window.ShowStarting();
            }
            // NewAccess needs _signIn and _account, which NewAccount set above. Keep this step
            // after them.
            _access ??= NewAccess();
            if (!Gated)
            {
                // Without the gate, the check runs but is not awaited, and its result cannot hold
                // the engine back.
                _ = _access.CheckAtStartAsync();
                return true;
            }
            var ready = await _access.CheckAtStartAsync();
            Log($"Access at start: {_access.Current.Status} {_access.Current.Reason}.");
            if (Access.EngineMayStart(Gated, ready)) return true;
            // The engine stays off. The gate's button runs OnAccessActionAsync.
            _window!.ShowAccessGate(_access.GateTitle, _access.GateMessage, _access.GateAction);
            _window.ShowAndActivate();
            _menuBar.Update("QuariRo: not running (" + _access.GateTitle + ")");
            return false;
        }

        // OAuth sign-in with the browser; with -TestPattern the sign-in URL goes to a file.
        private Account NewAccount()
        {
            IBrowser browser = _options.TestPattern
                ? new FileBrowser(Path.Combine(_options.DataFolder, "sign-in-url.txt"))
                : new SystemBrowser();
            _signIn = new BrowserSignIn(
                new OAuthClient(AccountHttp, AccountConfig.ServerUrl, AccountConfig.OAuthClientId),
                browser,
                () => new TcpLoopbackListener(),
                new MacKeychainCredentialStore(KeychainService.For(_options.DataFolder, DefaultDataFolder, _options.TestPattern)),
                null,
                Log,
                null,
                DeviceId.LoadOrCreate(_options.DataFolder));
            return new Account(_signIn);
        }

        private AddOns NewAddOns()
        {
            // The resource must be embedded. A null stream makes the read throw, and the start
            // then fails through StartGuardedAsync.
            using var manifest = typeof(App).Assembly.GetManifestResourceStream("addons.json");
            // Files ending in .dll are left out on the Mac.
            var addOns = AddOnManifest.Parse(new StreamReader(manifest!).ReadToEnd())
                .Select(a => a with { Files = [.. a.Files.Where(f => !f.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))] })
                .ToList();
            var ui = DispatcherQueue.GetForCurrentThread();
            return new AddOns(
                addOns,
                new FolderAddOnStore(Path.Combine(_options.DataFolder, "AddOns")),
                new HttpAddOnDownloads(AccountHttp, UpdateFeed),
                action => ui.TryEnqueue(() => action()))
            {
                Log = Log,
            };
        }

        // A Service that logged out between a write and this read leaves no token
        // and no entitlement: a sign-out forgets the access, a sign-in renews it.
        private Access NewAccess()
        {
            // This uses the same folder as NewAccount, so it gets the same device id.
            var deviceId = DeviceId.LoadOrCreate(_options.DataFolder);
            var source = new EntitlementClient(AccountHttp, AccountConfig.ServerUrl, _signIn!,
                DeviceInfo.ForThisPc(deviceId, MainViewModel.Version, null));
            var access = new Access(source, AccountConfig.EntitlementKey, deviceId, _options.DataFolder,
                TimeProvider.System, AccountConfig.AccountPage, Log);
            _account!.SignedInChanged += signedIn =>
            {
                if (signedIn) _ = access.RenewAsync();
                else access.Forget();
            };
            var ui = DispatcherQueue.GetForCurrentThread();
            // This is a thread-pool timer. Each tick only posts a renewal to the UI thread.
            // QuitSystemLast disposes it.
            _accessTimer = new System.Threading.Timer(
                _ => ui.TryEnqueue(() => { _ = access.RenewAsync(); }),
                null, AccessRenewEvery, AccessRenewEvery);
            return access;
        }

        // The gate's button: sign in (and start once signed in), or open the page it names.
        private async Task OnAccessActionAsync()
        {
            var access = _access;
            var account = _account;
            if (access == null || account == null) return;
            switch (access.GateAction)
            {
                case GateAction.SignIn:
                    await account.SignInAsync();
                    // StartEngineAsync joins a start already under way instead of running a second
                    // one.
                    if (account.SignedIn)
                        await StartEngineAsync();
                    else if (account.Message is { } message && _engine == null)
                        _window?.ShowAccessGate(access.GateTitle, message, access.GateAction);
                    break;
                case GateAction.Subscribe:
                case GateAction.ManageDevices:
                    if (access.GateLink is { } link)
                        new SystemBrowser().Open(link);
                    break;
            }
        }

        // The global hotkeys; their actions come back to the UI thread.
        private void StartHotkeys(MainViewModel vm, Action<ScreenInkCommand> ink)
        {
            _inkCommand = ink;
            var ui = DispatcherQueue.GetForCurrentThread();
            _hotkeys ??= new MacHotkeys(_options.TestPattern, Log, action => ui.TryEnqueue(() => action()));
            _hotkeys.Start(vm, ink);
        }

        private void OnSystemViewModelChanged(MainViewModel vm, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsMarkupOn") return;
            if (vm.IsMarkupOn)
            {
                var ui = DispatcherQueue.GetForCurrentThread();
                // ??= keeps one 250 ms timer however often IsMarkupOn turns true. Its ticks are
                // posted to the UI thread.
                _markupTick ??= new System.Threading.Timer(
                    _ => ui.TryEnqueue(() => _viewModel?.ExpireMarkupRequests()),
                    null, 250, 250);
            }
            else
            {
                _markupTick?.Dispose();
                _markupTick = null;
            }
        }

        private void QuitSystemFirst()
        {
            _hotkeys?.Close();
            _chooser?.Abandon();
            _markupTick?.Dispose();
            try
            {
                // A failure here is logged so that the rest of the quit still runs.
                _viewModel?.StopMarkup();
            }
            catch (Exception ex)
            {
                Log($"Quit: stopping Markup failed: {ex}");
            }
        }

        private void QuitSystemLast()
        {
            try
            {
                // Caught so that the access timer and the menu bar item are still removed.
                _hotkeys?.Dispose();
            }
            catch (Exception ex)
            {
                Log("Quit: hotkeys did not unregister: " + ex.Message);
            }
            _accessTimer?.Dispose();
            _menuBar.Remove();
        }
        #endregion
    }
}
