/*
 * Starts and ends the Mac app. OnLaunched reads the options, opens the rolling log, builds the
 * window, wires its events and the menu bar, then runs the first start. StartEngineAsync allows
 * one start at a time, and StartGuardedAsync reports any failure once. StartAsync passes the gate,
 * then builds the engine, camera setup, screen tools and view model and connects their events.
 * Screen grabs hide the window, route the chosen area through OnPartChosen and show the window
 * again. Quit asks once about unsaved photos; QuitNowAsync, guarded by _quitting, puts everything
 * away in a fixed order.
 */
using System.ComponentModel;
using GenieTake.Core;
using GenieTake.App.ViewModels;
using GenieTake.Mac;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace GenieTake.App
{
    public partial class App : Microsoft.UI.Xaml.Application
    {
        public App()
        {
            InitializeComponent();
            // Closing or hiding the window therefore does not end the process; QuitNowAsync
            // reaches Exit() only after its teardown.
            DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;   // the app ends only through Exit()
            UnhandledException += (_, e) =>                 // the UI thread's exceptions just log
            {
                // Marking the exception handled keeps the process running; the error reaches the
                // view model only once StartAsync has made it, and before the log opens the path
                // in the message is empty.
                e.Handled = true;
                Log($"Unhandled exception (UI): {e.Exception}");
                _viewModel?.ShowError($"Something went wrong: {e.Exception.Message} (details in {_log?.Path})");
            };
            // A Task whose exception is never looked at comes by here, so it reaches the log.
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Log($"Unobserved task exception: {e.Exception}");
                // Marking it observed settles the exception here, after it has been logged.
                e.SetObserved();
            };
        }
        
        // The log file, once the app has its data folder. App thread.
        private static RollingLog? _log;

        // One log line: to the console, and to data/logs/app.log once that is open.
        public static void Log(string message)
        {
            // Lines written before OnLaunched opens the RollingLog reach only the console.
            Console.WriteLine(message);
            _log?.Write(message);
        }

        private static string DefaultDataFolder => AppDataFolder.Default;

        /// <summary>
        /// Starts out completed, so the first StartEngineAsync call runs a real start.
        /// </summary>
        private Task _starting = Task.CompletedTask;

        /// <summary>
        /// Although this is async void, the awaited start cannot throw out of it, because
        /// StartGuardedAsync catches every start failure.
        /// </summary>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            // If this was the login that opened us. -1: nothing delivered.
            var atLogin = LaunchedAtLogin();
            // Skip(1) drops the executable path. A command line that does not parse falls back to
            // defaults built on DefaultDataFolder, and its error is logged once the log is open.
            var parsed = AppOptions.Parse(System.Environment.GetCommandLineArgs().Skip(1).ToArray(), DefaultDataFolder);
            _options = parsed.Ok ? parsed.Value : new AppOptions(false, DefaultDataFolder, false, null);
            // Only a launch known to come from login forces Minimized, which hides the window at
            // start and makes PassGateAsync skip the Add-on chooser. An unknown answer (-1) leaves
            // the parsed options as they are.
            if (atLogin == 1) _options = _options with { Minimized = true };
            // The log lives under the data folder, so it can only be opened once the options are
            // known; 1024 * 1024 is the size passed to RollingLog.
            _log = new RollingLog(Path.Combine(_options.DataFolder, "logs", "app.log"), 1024 * 1024, TimeProvider.System);
            Log($"QuariRo for Mac {MainViewModel.Version} starting on {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}), data folder {_options.DataFolder}.");
            if (!parsed.Ok) Log($"Ignoring the command line: {parsed.Error}");

            Log(atLogin switch
            {
                1 => "Opened at login: starting in the menu bar.",
                0 => "Not opened at login.",
                _ => "Could not tell whether this was opened at login.",
            });

            // Uno's X11 host draws the window at the size it is made with, whatever a later resize
            // says: it is made at MainWindow's start size (1280 x 800).
            Windows.UI.ViewManagement.ApplicationView.PreferredLaunchViewSize = new Windows.Foundation.Size(1280, 800);
            _window = new MainWindow(_options.TestPattern);
            _window.QuitRequested += Quit;

            LogSystemStart();
            _window.RetryRequested += () => _ = RetryAsync();
            _window.AccessActionRequested += () => _ = OnAccessActionAsync();
            // StartMenuBar records the UI queue and _current, which OnTerminate's quit hook uses,
            // so it must run on this thread before any quit can arrive.
            StartMenuBar();
            _window.CameraRetryRequested += () => _ = RetryCameraInstallAsync();
            _window.FitToScreenOnceSized();
            // HideAtStart goes through SystemCall, so a missing Swift library leaves the window
            // merely unactivated instead of throwing.
            if (!_options.Minimized) _window.Activate();
            else HideAtStart();
            await StartEngineAsync();
        }

        private Task StartEngineAsync()
        {
            // Example: a Retry click while the launch start still awaits the gate gets the same
            // task back instead of starting a second engine; once that start completes, the next
            // call begins a new one.
            if (!_starting.IsCompleted) return _starting;     // one start at a time
            return _starting = StartGuardedAsync();
        }

        // A start's failure reaches the user once, here: the window and the menu bar say so.
        private async Task StartGuardedAsync()
        {
            try { await StartAsync(); }
            catch (Exception ex)
            {
                Log($"Start failed: {ex}");
                // An engine from a start that did not finish is stopped and cleared, so the next
                // retry runs the whole start again.
                var engine = _engine;
                // _engine is cleared before Stop, so the bubble's feed read and the other null
                // checks on _engine stop using the half-started engine at once.
                _engine = null;
                engine?.Stop();
                // Drains the lines the engine buffered during the failed start.
                engine?.DrainLog();
                _window?.ShowStartupError("QuariRo could not start: " + ex.Message);
                _menuBar.Update("QuariRo: not running (see the window)");
            }
        }

        // The gate (sign-in, Add-ons, access), then the engine, the camera, the
        // screen tools, the ViewModel and the window. A failure propagates:
        // StartGuardedAsync reports it once.
        private async Task StartAsync()
        {
            // A running engine, a missing window or a quit in progress ends the start silently,
            // with nothing reported.
            if (_engine != null || _window == null || _quitting) return;
            _window.ShowStarting();
            // False when a quit abandoned the Add-on chooser or the access gate is showing. No
            // engine is made then; a sign-in from the gate or a Retry starts again.
            if (!await PassGateAsync()) return;

            // The models folders are passed as lambdas, so ModelsFolder resolves each one through
            // _addOns when the engine asks, falling back to DataFolder/AddOns/<id>.
            _engine = await MacEngine.StartAsync(Log, _options.DataFolder,
                () => ModelsFolder("ai"), () => ModelsFolder("face"), _options.TestPattern);
            foreach (var oldApp in OldPreviewApps.Where(Directory.Exists))
                Log("The QuariRo Mac preview is still installed (" + oldApp + "). Move it to the Trash to remove its camera.");

            // ??= keeps one CameraSetup across retries; with the test pattern there is none, so
            // the camera steps and RetryCameraInstallAsync do nothing.
            _cameraSetup ??= _options.TestPattern ? null : new CameraSetup(new MacCameraInstaller(Log));
            if (_cameraSetup != null) await _cameraSetup.EnsureAtStartAsync(true);

            var ui = DispatcherQueue.GetForCurrentThread();
            MacWindowPanel.Start(ui);
            _notices = new MacScreenNotices(ui);
            _bubble = new MacBubble(ui,
                new MacFeedRead(frame => _engine?.ReadOutputFeed(frame) ?? FrameReadStatus.NoFrame),
                () => _engine?.Face);
            // A delegate rather than a list: screen capture, Markup pictures and grabs each read
            // the helper windows that exist at the moment they capture.
            Func<IReadOnlyList<uint>> helperWindows = MacWindowPanel.ExcludedWindowNumbers;
            _screenCapture = new MacScreenCapture(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Movies", "QuariRo"),
                Log, message => _viewModel?.ShowError(message), helperWindows);
            IStartupRegistration startup = _options.TestPattern
                ? new MacTestStartup(Log)
                : new MacStartupRegistration();

            _viewModel = new MainViewModel(_engine, startup, _options.DataFolder, TimeProvider.System,
                action => ui.TryEnqueue(() => action()))
            {
                Log = Log,
                Camera = _cameraSetup,
                Account = _account,
                AddOns = _addOns,
                Access = _access,
                Persona = NewPersona(),
                ScreenCapture = _screenCapture,
                EditEngine = new MacEditEngine(),
                FootageTypes = MacEditEngine.FootageTypes,
                Updater = new MacUpdater(Log),
                VideoShrinker = new MacVideoShrinker(),
                VideoBlurrer = new MacVideoBlurrer(),
                MarkupRelay = new MarkupRelayClient(MarkupRelayClient.FromEnvironment(Log), Log),
                MarkupPictures = new MacMarkupPictures(Log, _screenCapture.ScaleOf, helperWindows,
                    error => ui.TryEnqueue(() => _viewModel?.ShowError("Guests see no pictures: " + error))),
                PhotoImaging = new MacPhotoImaging(),
                PhotoAi = new MacPhotoAi(Log),
                PhotoMarkRenderer = new MacPhotoMarkRenderer(),
                DefaultSnapshotFolder = _options.TestPattern
                    ? Path.Combine(_options.DataFolder, "snapshots")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "QuariRo"),
            };
            // The exclusion list is rebuilt on every call: the helper windows plus
            // _textGrabExclusions, which OnPartChosen fills only while a text grab runs.
            _screenGrabs = new MacScreenGrabs(_viewModel, _window, ui,
                () => [.. helperWindows(), .. _textGrabExclusions], Log);
            // Subscribed before InitializeAsync, so changes raised during initialization already
            // reach the menu bar, bubble and notices.
            _viewModel.PropertyChanged += OnViewModelChanged;
            await _viewModel.InitializeAsync();
            if (_engine.LiveSourceError is { } liveSourceError)
                _viewModel.ShowError(liveSourceError);

            _ink = new MacScreenInk(_viewModel, ui);
            StartHotkeys(_viewModel, _ink.Command);
            _viewModel.ScreenInkRequested += command =>
            {
                // Only snapshot and text choices hide the window. If the Ink is not choosing after
                // the command, the window is shown again at once so it does not stay hidden.
                var grab = command is ScreenInkCommand.ChooseSnapshot or ScreenInkCommand.ChooseText;
                if (grab) HideForGrab();
                _ink.Command(command);
                if (grab && !_ink.Choosing) ShowAfterGrab();
            };
            _window.PresentPanelChanged += MacInkSurface.SetPresentPanel;
            // The handler posts to the UI queue, so the window and the Ink are only touched on the
            // UI thread. If the Ink does not start choosing, the capture is told the part was
            // cancelled and the window comes back.
            _screenCapture.PartRequested += () => ui.TryEnqueue(() =>
            {
                HideForGrab();
                _ink.Command(ScreenInkCommand.ChoosePart);
                if (!_ink.Choosing)
                {
                    _screenCapture.PartCancelled();
                    ShowAfterGrab();
                }
            });
            _ink.Chosen += OnPartChosen;
            _ink.ChoosingCancelled += kind =>
            {
                // Only a cancelled Part choice concerns the capture; a cancelled snapshot or text
                // choice just restores the window.
                if (kind == ScreenChoiceKind.Part) _screenCapture?.PartCancelled();
                ShowAfterGrab();
            };

            _window.Attach(_viewModel, _engine);
            _menuBar.Update(_viewModel);
            // Runs on the UI queue and drains the engine's buffered log once a second;
            // QuitNowAsync stops it first.
            _logTimer = ui.CreateTimer();
            _logTimer.Interval = TimeSpan.FromSeconds(1);
            _logTimer.Tick += (_, _) => _engine?.DrainLog();
            _logTimer.Start();
            Log($"Started: Live Source {_engine.LiveSourceName} ({_engine.LiveStatus}).");
        }

        // The menu bar's commands, already on the UI thread.
        private void OnMenuBarCommand(int command)
        {
            // Numbers without a case are ignored.
            switch (command)
            {
                case 1: _window?.ShowAndActivate(); break;        // Show QuariRo
                case 2: _viewModel?.Switch(); break;              // Play or Stop
                case 4: _inkCommand?.Invoke(ScreenInkCommand.Toggle); break;   // Turn On-Surface Ink on or off
                case 3: Quit(); break;                            // Quit
                case 5: _viewModel?.RestartToUpdate(); break;     // Restart and Update
            }
        }

        // A part of the screen chosen with the Ink: for the capture, a snapshot or a text grab.
        private async void OnPartChosen(ScreenChoice choice)
        {
            var x = choice.X;
            var y = choice.Y;
            var width = choice.Width;
            var height = choice.Height;
            var display = choice.DisplayId;
            try
            {
                switch (choice.Kind)
                {
                    case ScreenChoiceKind.Part:
                        _screenCapture?.PartChosen(x, y, width, height, display);
                        break;
                    case ScreenChoiceKind.Snapshot:
                        if (_screenGrabs != null)
                            await _screenGrabs.TakeSnapshotAsync(x, y, width, height, display);
                        break;
                    case ScreenChoiceKind.Text:
                        if (_screenGrabs == null) break;
                        // The Ink's own windows are left out only for this grab; the finally
                        // clears the list and calls GrabDone even when CopyTextAsync throws, so
                        // later grabs capture them again.
                        _textGrabExclusions = _ink?.WindowNumbers() ?? Array.Empty<uint>();
                        string text;
                        try
                        {
                            text = await _screenGrabs.CopyTextAsync(x, y, width, height, display);
                        }
                        finally
                        {
                            _textGrabExclusions = Array.Empty<uint>();
                            _ink?.GrabDone();
                        }
                        // The note goes at the centre of the chosen area: x = 100, y = 40, width =
                        // 300, height = 120 gives (250, 100).
                        _ink?.ShowNote(x + width / 2, y + height / 2, text);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log($"Screen Ink: the {choice.Kind} grab failed: {ex}");
                _viewModel?.ShowError("Could not use the part chosen: " + ex.Message);
            }
            // Reached after both a finished grab and a caught failure, so the window always comes
            // back if this class hid it.
            ShowAfterGrab();
        }

        private void HideForGrab()
        {
            if (_window == null) return;
            // The flag lets ShowAfterGrab show again only a window that a grab hid.
            _hiddenForGrab = true;
            _window.HideForScreenGrab();
        }

        private void ShowAfterGrab()
        {
            // During a quit the window stays hidden; QuitNowAsync closes it.
            if (!_hiddenForGrab || _quitting) return;
            _hiddenForGrab = false;
            _window?.ShowAndActivate();
        }

        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            var vm = _viewModel;
            // Once a quit has begun, changes raised by the teardown (stopping Markup or a
            // recording) no longer update the menu bar and notices that are being removed.
            if (vm == null || _quitting) return;
            if (e.PropertyName is "TrayTooltip" or "CanSwitch" or "SwitchButtonText" or "ScreenInkMode" or "UpdateTrayText")
                _menuBar.Update(vm);
            if (e.PropertyName is "BubbleOpen" or "Bubble")
                _bubble?.Update(vm);
            if (e.PropertyName is "BubbleWatchesFace" && _engine != null)
                _engine.FaceWatched = vm.BubbleWatchesFace;
            // Starts or stops the quarter-second timer that expires Markup requests.
            OnSystemViewModelChanged(vm, e);
            if (e.PropertyName is "ShowStandInBorder" or "MarkupRequest" or "MarkupNotices" or "IsMarkupOn")
                _notices?.Update(vm);
        }

        // The window's retry: the start again, or the Live Source reopened once the engine runs.
        private async Task RetryAsync()
        {
            try
            {
                // Without an engine the whole start runs again (or the running one is joined);
                // with an engine, only the Live Source is reopened.
                if (_engine == null)
                {
                    await StartEngineAsync();
                    return;
                }
                var result = await _engine.RestartLiveSourceAsync();
                // A failed reopen is only logged; nothing is shown in the window.
                Log(result.Ok ? "Retry: the Live Source was reopened." : "Retry: " + result.Error);
            }
            catch (Exception ex)
            {
                Log($"Retry failed: {ex}");
                _window?.ShowStartupError("QuariRo could not start: " + ex.Message);
            }
        }

        private async Task RetryCameraInstallAsync()
        {
            if (_cameraSetup != null)
                Log(await _cameraSetup.RetryAsync() ? "Camera install requested again." : "Camera install, tried again: " + _cameraSetup.Notice);
        }

        // The app's exit from the window, the menu bar and macOS: one question
        // when some photos were never saved, then the exit.
        private async void Quit()
        {
            // A second request while quitting or while the question is up is dropped. The quit
            // hook's non-system endings also arrive here through the UI queue.
            if (_quitting || _askingToQuit) return;
            if (_window != null)
            {
                _askingToQuit = true;
                try
                {
                    // False means the user chose to stay. If asking throws, the quit goes on;
                    // either way the finally lets the next close ask again.
                    if (!await _window.ConfirmQuitWithUnsavedPhotosAsync()) return;
                }
                catch (Exception ex)
                {
                    Log("Asking about unsaved pictures failed: " + ex.Message);
                }
                finally
                {
                    _askingToQuit = false;
                }
            }
            await QuitNowAsync(true);
        }

        // The app's end: everything is put away, the wait for Edit's export and
        // preview is capped, and the framework's exit follows. exit=false puts
        // everything away but leaves the process to macOS.
        private async Task QuitNowAsync(bool exit)
        {
            // Set first, so a system ending arriving during a Quit runs the teardown once;
            // StartAsync, ShowAfterGrab and OnViewModelChanged also check it.
            if (_quitting) return;
            _quitting = true;
            // Tells the Swift library the app is quitting; SystemCall ignores a missing library.
            QuittingNative();
            Log("Quitting.");
            _logTimer?.Stop();
            QuitSystemFirst();
            _window?.PrepareToQuit();
            _bubble?.Close();                              // the floating windows go before the engine stops
            _ink?.Close();
            _notices?.Close();
            _screenCapture?.PartCancelled();              // a part choice still up
            var savedRecording = _viewModel?.StopScreenRecordingForQuit();
            if (savedRecording != null) Log("Screen recording saved at Quit: " + savedRecording);
            // Waits at most 10 seconds for a recording still being written.
            MacScreenRecording.WaitForFinishing(TimeSpan.FromSeconds(10));
            // Capped: a wedged export or preview may not hold up closing.
            var edit = _viewModel?.ShutDownEditAsync();
            // Example: if Edit's export is still running after 5 s, Task.Delay wins WhenAny, this
            // is logged and the quit goes on. With exit false (a system ending), the shutdown is
            // started but not awaited.
            if (exit && edit != null && !ReferenceEquals(await Task.WhenAny(edit, Task.Delay(TimeSpan.FromSeconds(5))), edit))
                Log("Quit: Edit's export or preview did not stop within 5 s; exiting anyway.");
            // The engine stops only after the floating windows, the recording and Edit, which read
            // from it.
            _engine?.Stop();
            _engine?.DrainLog();                           // the last buffered log lines
            // Unregisters the hotkeys, stops the access renewal timer and removes the menu bar
            // item.
            QuitSystemLast();
            // On a logout or shutdown the window stays open and macOS ends the process.
            if (!exit) return;
            _window?.Close();
            Exit();
        }
    }
}
