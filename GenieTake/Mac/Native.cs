using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace GenieTake.Mac;

/// <summary>
/// Extern declarations over <c>libGenieTakeMac</c>.
/// Strings cross in both directions as NUL-terminated UTF-8.
/// </summary>
internal static partial class Native
{
	/// <summary>The library's bundle-relative name.</summary>
	private const string Library = "libGenieTakeMac";

	/// <summary>The first buffer size for text the bridge writes.</summary>
	public const int EditMessageLength = 1024;

	/// <summary>The status for a hotkey that is already taken.</summary>
	public const int HotkeyTaken = -9878;

	/// <summary>The Shift modifier bit.</summary>
	public const ulong FlagShift = 1UL << 17;

	/// <summary>The Control modifier bit.</summary>
	public const ulong FlagControl = 1UL << 18;

	/// <summary>
	/// The Option modifier bit.
	/// </summary>
	public const ulong FlagOption = 1UL << 19;

	/// <summary>
	/// The Command modifier bit.
	/// </summary>
	public const ulong FlagCommand = 1UL << 20;

	/// <summary>The Keychain item does not exist.</summary>
	public const int KeychainNotFound = -25300;

	static Native()
	{
		// Only this library's name is mapped, to the dylib beside the app's files. Returning 0 for
		// any other name leaves normal probing in place. The static constructor runs before the
		// first call into any import here, so the resolver is always registered before the library
		// loads. Registering a second resolver for the same assembly throws, so nothing else may
		// set one.
		NativeLibrary.SetDllImportResolver(
			Assembly.GetExecutingAssembly(),
			(name, _, _) =>
				name == Library
					? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, Library + ".dylib"))
					: 0);
	}

	/// <summary>Asks for capture permission and registers the observers.</summary>
	[LibraryImport(Library, EntryPoint = "gt_camera_install")]
	public static partial void CameraInstall();

	/// <summary>
	/// The capture permission, as AVAuthorizationStatus: 0 not determined, 1 restricted, 2 denied, 3 authorized.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_camera_permission")]
	public static partial int CameraPermission();

	/// <summary>Asks for capture permission; the answer (1 allowed) comes to the callback.</summary>
	[LibraryImport(Library, EntryPoint = "gt_camera_request_access")]
	public static unsafe partial void CameraRequestAccess(delegate* unmanaged<int, void> onAccess);

	/// <summary>
	/// The attached devices, one name per line.
	/// </summary>
	public static IReadOnlyList<string> CameraNames()
	{
		var text = ReadText(CaptureList);
		// An empty result gives an empty list rather than a single empty name.
		return text.Length == 0 ? [] : text.Split('\n');
	}

	/// <summary>Reads a string the bridge wrote.</summary>
	/// <param name="read">Fills a buffer, returning the length the text needs.</param>
	public static string ReadText(Func<nint, int, int> read)
	{
		var buffer = new byte[EditMessageLength];
		while (true)
		{
			int needed;
			unsafe
			{
				// The buffer is pinned only for the length of the call, so read must not keep the
				// pointer.
				fixed (byte* pointer = buffer) needed = read((nint)pointer, buffer.Length);
			}
			// The text fits only when needed is strictly below the capacity, which keeps a byte
			// for the NUL. A negative result reads as empty text.
			if (needed < buffer.Length)
				return Encoding.UTF8.GetString(buffer, 0, Math.Max(0, needed));
			// One byte more than needed holds the terminator. For example, needed 1500 against
			// 1024 gives a 1501-byte buffer, and the next call returning 1500 ends the loop. If
			// the text grew between calls, the loop grows the buffer again.
			buffer = new byte[needed + 1];
		}
	}

	/// <summary>
	/// The attached devices, one name per line.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_capture_list")]
	private static unsafe partial int CaptureList(byte* buffer, int capacity);

	/// <summary>
	/// Adapts the pointer import to the Func shape that ReadText takes.
	/// </summary>
	private static unsafe int CaptureList(nint buffer, int capacity) =>
		CaptureList((byte*)buffer, capacity);

	/// <summary>Stops whichever device is running.</summary>
	[LibraryImport(Library, EntryPoint = "gt_capture_stop")]
	public static partial void CaptureStop();

	/// <summary>Registers the frame, failure and log callbacks of the capture.</summary>
	[LibraryImport(Library, EntryPoint = "gt_capture_attach")]
	public static unsafe partial void CaptureAttach(
		delegate* unmanaged<byte*, int, byte*, int, int, int, long, void> onFrame,
		delegate* unmanaged<byte*, void> onFailed,
		delegate* unmanaged<byte*, void> onLog);

	/// <summary>Starts the named device. 1 started, 0 refused with the reason in the message.</summary>
	[LibraryImport(Library, EntryPoint = "gt_capture_start", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial int CaptureStart(string name, byte* message, int capacity);

	/// <summary>Says whether anything wants the stream.</summary>
	[LibraryImport(Library, EntryPoint = "gt_tick_activity")]
	public static partial void TickActivity(int on);

	/// <summary>Makes the caller's OS thread real time.</summary>
	[LibraryImport(Library, EntryPoint = "gt_tick_thread_realtime")]
	public static partial int TickThreadRealtime(double periodMs, double computationMs);

	/// <summary>Hands over one frame.</summary>
	[LibraryImport(Library, EntryPoint = "gt_push_frame")]
	public static unsafe partial int PushFrame(byte* y, int yStride, byte* uv, int uvStride, int width, int height);

	/// <summary>The probe's message for a failure.</summary>
	public static string Message(ReadOnlySpan<byte> buffer)
	{
		var end = buffer.IndexOf((byte)0);
		// Decoding stops at the first NUL. A buffer with no NUL is decoded in full.
		return Encoding.UTF8.GetString(end < 0 ? buffer : buffer[..end]);
	}

	[LibraryImport(Library, EntryPoint = "gt_edit_free")]
	public static unsafe partial void EditFree(void* pointer);

	[LibraryImport(Library, EntryPoint = "gt_edit_player_play")]
	public static partial void EditPlayerPlay(nint player);

	[LibraryImport(Library, EntryPoint = "gt_edit_player_pause")]
	public static partial void EditPlayerPause(nint player);

	[LibraryImport(Library, EntryPoint = "gt_edit_player_mute")]
	public static partial void EditPlayerMute(nint player, int muted);

	[LibraryImport(Library, EntryPoint = "gt_edit_player_seek")]
	public static partial int EditPlayerSeek(nint player, double seconds);

	[LibraryImport(Library, EntryPoint = "gt_edit_player_free")]
	public static partial void EditPlayerFree(nint player);

	/// <summary>Where the player is and whether it is playing.</summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_player_state")]
	public static partial void EditPlayerState(nint player, out double seconds, out int playing);

	/// <summary>A player that hands each decoded picture (BGRA, stride, width, height) to the callback with the context. 0 = failed.</summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_player_new")]
	public static unsafe partial nint EditPlayerNew(delegate* unmanaged<byte*, int, int, int, void*, void> onPicture, void* context);

	/// <summary>Loads an EditPlan's JSON into the player; null unloads. 1 loaded, else the reason in the message.</summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_player_load", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial int EditPlayerLoad(nint player, string? json, byte* message, int capacity);

	/// <summary>Measures a file: its length, picture size, whether it has sound, its frame rate and rotation. 1 accepted, else the reason in the message.</summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_probe", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial int EditProbe(string path, out double seconds, out int width, out int height, out int hasSound, out double fps, out int rotation, byte* message, int capacity);

	/// <summary>The picture at seconds, fitted inside width × height, as PNG bytes freed by gt_edit_free. Null = failed, with the message.</summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_thumbnail", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial byte* EditThumbnail(string path, double seconds, int width, int height, out int length, byte* message, int capacity);

	/// <summary>
	/// Builds the video of an EditPlan's JSON at outPath. onProgress gets the share done and returns 1 to stop;
	/// onFrame may change each NV12 frame in place. 0 ok, 1 cancelled, else failed with the message
	/// (a buffer of EditMessageLength bytes).
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_project_make", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial int EditProjectMake(string json, int width, int height, double fps, string outPath,
		uint videoBitrate, uint audioBitrate,
		delegate* unmanaged<double, void*, int> onProgress,
		delegate* unmanaged<byte*, int, byte*, int, int, int, void*, void> onFrame,
		nint context, nint message);

	/// <summary>Rewrites the video at from into to, one NV12 frame at a time through onFrame. The same answers as EditProjectMake.</summary>
	[LibraryImport(Library, EntryPoint = "gt_edit_footage_blur", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial int EditFootageBlur(string from, string to, uint bitrate,
		delegate* unmanaged<double, void*, int> onProgress,
		delegate* unmanaged<byte*, int, byte*, int, int, int, void*, void> onFrame,
		nint context, nint message);

	/// <summary>A clip writer of width × height NV12 frames at fps. 0 = failed, with the message.</summary>
	[LibraryImport(Library, EntryPoint = "gt_encode_open", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial nint EncodeOpen(string path, int width, int height, double fps, int bitrate, byte* error, int capacity);

	[LibraryImport(Library, EntryPoint = "gt_encode_append")]
	public static unsafe partial int EncodeAppend(nint handle, byte* y, int yStride, byte* uv, int uvStride, long index, byte* error, int capacity);

	[LibraryImport(Library, EntryPoint = "gt_encode_finish")]
	public static unsafe partial int EncodeFinish(nint handle, byte* error, int capacity);

	[LibraryImport(Library, EntryPoint = "gt_encode_cancel")]
	public static partial void EncodeCancel(nint handle);

	/// <summary>A clip reader at the file's first frame. 0 = failed, with the message.</summary>
	[LibraryImport(Library, EntryPoint = "gt_decode_open", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial nint DecodeOpen(string path, byte* error, int capacity);

	[LibraryImport(Library, EntryPoint = "gt_decode_read")]
	public static unsafe partial int DecodeRead(nint handle, byte* destination, byte* error, int capacity);

	[LibraryImport(Library, EntryPoint = "gt_decode_close")]
	public static partial void DecodeClose(nint handle);

	[LibraryImport(Library, EntryPoint = "gt_input_hotkey_taken_status")]
	public static partial int HotkeyTakenStatus();

	[LibraryImport(Library, EntryPoint = "gt_input_hotkey_unregister")]
	public static partial int UnregisterHotkey(int id);

	/// <summary>A system-wide hotkey: the Mac key code and Carbon modifiers. Its id (above 0), HotkeyTaken, or another failure; presses come to the callback with the id.</summary>
	[LibraryImport(Library, EntryPoint = "gt_input_hotkey_register")]
	public static unsafe partial int RegisterHotkey(int keyCode, int carbonModifiers, delegate* unmanaged<int, void> onPressed);

	[LibraryImport(Library, EntryPoint = "gt_input_modifiers")]
	public static partial ulong ModifierFlags();

	[LibraryImport(Library, EntryPoint = "gt_input_double_click_ms")]
	public static partial int DoubleClickMilliseconds();

	[LibraryImport(Library, EntryPoint = "gt_input_accessibility")]
	public static partial int Accessibility(int prompt);

	[LibraryImport(Library, EntryPoint = "gt_input_clipboard_count")]
	public static partial long ClipboardCount();

	[LibraryImport(Library, EntryPoint = "gt_input_send_paste")]
	public static partial int SendPaste();

	/// <summary>
	/// Puts text on the pasteboard (null leaves it empty); mark 1 marks text put there only for a
	/// paste. The change count after the write, or -1.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_input_clipboard_write", StringMarshalling = StringMarshalling.Utf8)]
	public static partial long ClipboardWrite(string? text, int mark);

	/// <summary>
	/// Releases what ClipboardRead and SetLoginItem get back from the bridge.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_input_free")]
	public static unsafe partial void Free(void* pointer);

	[LibraryImport(Library, EntryPoint = "gt_keychain_free")]
	private static unsafe partial void KeychainFree(byte* data);

	/// <summary>Stores bytes under a service and an account. An OSStatus, 0 ok.</summary>
	[LibraryImport(Library, EntryPoint = "gt_keychain_save", StringMarshalling = StringMarshalling.Utf8)]
	private static unsafe partial int KeychainSaveRaw(string service, string account, byte* data, int length);

	/// <summary>The stored bytes, freed by gt_keychain_free. An OSStatus, 0 ok.</summary>
	[LibraryImport(Library, EntryPoint = "gt_keychain_load", StringMarshalling = StringMarshalling.Utf8)]
	private static unsafe partial int KeychainLoadRaw(string service, string account, byte** data, int* length);

	/// <summary>Removes the item under a service and an account. An OSStatus: 0 ok, KeychainNotFound when there was none.</summary>
	[LibraryImport(Library, EntryPoint = "gt_keychain_delete", StringMarshalling = StringMarshalling.Utf8)]
	public static partial int KeychainDelete(string service, string account);

	[LibraryImport(Library, EntryPoint = "gt_photo_clipboard_version")]
	public static partial long PhotoClipboardVersion();

	[LibraryImport(Library, EntryPoint = "gt_photo_clipboard_write_png")]
	private static unsafe partial long PhotoClipboardWritePng(byte* bytes, int length);

	[LibraryImport(Library, EntryPoint = "gt_photo_clipboard_read")]
	private static unsafe partial byte* PhotoClipboardRead(int kind, int* length);

	[LibraryImport(Library, EntryPoint = "gt_photo_free")]
	private static unsafe partial void PhotoFree(byte* buffer);

	[LibraryImport(Library, EntryPoint = "gt_screen_free")]
	public static unsafe partial void ScreenFree(void* pointer);

	[LibraryImport(Library, EntryPoint = "gt_screen_allowed")]
	public static partial int ScreenAllowed();

	[LibraryImport(Library, EntryPoint = "gt_screen_request_access")]
	public static partial int ScreenRequestAccess();

	[LibraryImport(Library, EntryPoint = "gt_screen_list")]
	public static unsafe partial byte* ScreenList();

	[LibraryImport(Library, EntryPoint = "gt_screen_read_text")]
	public static unsafe partial byte* ScreenReadText(byte* bgra, int width, int height, int stride);

	/// <summary>Puts recognised text on the pasteboard. 1 ok.</summary>
	[LibraryImport(Library, EntryPoint = "gt_screen_copy_text", StringMarshalling = StringMarshalling.Utf8)]
	public static partial int ScreenCopyText(string text);

	/// <summary>
	/// A region of a display, in points, without the excluded windows; its pixels (tight BGRA, width,
	/// height) come to the callback with the context before this returns. 1 ok.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_screen_grab")]
	public static unsafe partial int ScreenGrab(uint displayId, double x, double y, double width, double height,
		uint* excluded, int excludedCount, delegate* unmanaged<nint, byte*, int, int, void> callback, nint context);

	/// <summary>A display's (kind 0) or window's picture fitted inside maxWidth × maxHeight, to the callback as ScreenGrab's. 1 ok.</summary>
	[LibraryImport(Library, EntryPoint = "gt_screen_thumbnail")]
	public static unsafe partial int ScreenThumbnail(int kind, uint id, int maxWidth, int maxHeight,
		delegate* unmanaged<nint, byte*, int, int, void> callback, nint context);

	/// <summary>
	/// Pictures of a display (kind 0) or window, without the excluded windows, to the callback
	/// (context, BGRA, width, height, stride, the target's width and height) until stopped. 0 when
	/// it cannot start, with the reason in error (freed by gt_screen_free).
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_screen_pictures_start")]
	public static unsafe partial nint ScreenPicturesStart(int kind, uint id, uint* excluded, int excludedCount,
		delegate* unmanaged<nint, byte*, int, int, int, int, int, void> onPicture, nint context, byte** error);

	/// <summary>
	/// Records a display (kind 0) or window, a part of it when partWidth and partHeight are above 0,
	/// at outWidth × outHeight into path. Events (context, kind, value, message) come to the callback:
	/// 0 stopped by itself, 1 a sound source lost, 2 the microphone's level. 0 when it cannot start,
	/// with *denied 2 when the microphone was refused and the reason in message (freed by
	/// gt_screen_free).
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_screen_record_start", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial nint ScreenRecordStart(int kind, uint id, int partX, int partY, int partWidth, int partHeight,
		int outWidth, int outHeight, int fps, int bitrate, int microphone, string? microphoneId, int systemSound, string path,
		uint* excluded, int excludedCount, delegate* unmanaged<nint, int, float, byte*, void> callback, nint context,
		int* denied, byte** message);

	/// <summary>A level meter for the microphone; its levels come to the callback as event 2. 0 = not started.</summary>
	[LibraryImport(Library, EntryPoint = "gt_screen_mic_watch", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial nint ScreenMicWatch(string microphoneId, delegate* unmanaged<nint, int, float, byte*, void> callback, nint context);

	[LibraryImport(Library, EntryPoint = "gt_screen_jpeg")]
	public static unsafe partial byte* ScreenJpeg(byte* bgra, int width, int height, int stride, double quality, int* length);

	[LibraryImport(Library, EntryPoint = "gt_screen_main_display_pixels")]
	public static unsafe partial void ScreenMainDisplayPixels(int* width, int* height);

	[LibraryImport(Library, EntryPoint = "gt_screen_microphones")]
	public static unsafe partial byte* ScreenMicrophones();

	[LibraryImport(Library, EntryPoint = "gt_screen_default_microphone")]
	public static unsafe partial byte* ScreenDefaultMicrophone();

	[LibraryImport(Library, EntryPoint = "gt_screen_record_stop")]
	public static unsafe partial int ScreenRecordStop(nint handle, double* seconds, byte** error);

	[LibraryImport(Library, EntryPoint = "gt_screen_mic_unwatch")]
	public static partial void ScreenMicUnwatch(nint handle);

	[LibraryImport(Library, EntryPoint = "gt_screen_pictures_stop")]
	public static partial void ScreenPicturesStop(nint handle);

	[LibraryImport(Library, EntryPoint = "gt_screen_mixer_selftest")]
	public static unsafe partial byte* ScreenMixerSelfTest();

	[LibraryImport(Library, EntryPoint = "gt_system_window_hide")]
	public static partial void HideMainWindow(int leaveDock);

	[LibraryImport(Library, EntryPoint = "gt_system_quitting")]
	public static partial void Quitting();

	[LibraryImport(Library, EntryPoint = "gt_system_launched_at_login")]
	public static partial int LaunchedAtLogin();

	[LibraryImport(Library, EntryPoint = "gt_system_window_show")]
	public static partial void ShowMainWindow();

	[LibraryImport(Library, EntryPoint = "gt_system_window_fit")]
	public static partial void FitMainWindow(double width, double height);

	[LibraryImport(Library, EntryPoint = "gt_system_menubar_remove")]
	public static partial void RemoveMenuBar();

	/// <summary>
	/// Shows or updates the menu bar item: its indicator, tooltip, the Switch item's text and
	/// whether it is enabled, and the draw and update items (null hides one). Chosen commands come
	/// to the callback.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_system_menubar_show", StringMarshalling = StringMarshalling.Utf8)]
	public static unsafe partial void ShowMenuBar(int indicator, string tooltip, string switchText, int canSwitch,
		string? draw, string? update, delegate* unmanaged<int, void> onCommand);

	/// <summary>The callback macOS's termination comes to: 1 when the system is logging out or shutting down.</summary>
	[LibraryImport(Library, EntryPoint = "gt_system_quit_hook")]
	public static unsafe partial void InstallQuitHook(delegate* unmanaged<int, void> onTerminate);

	[LibraryImport(Library, EntryPoint = "gt_system_login_status")]
	public static partial int LoginItemStatus();

	[LibraryImport(Library, EntryPoint = "gt_system_login_set")]
	private static unsafe partial int LoginItemSetRaw(int enabled, byte** reason);

	[LibraryImport(Library, EntryPoint = "gt_windowing_available")]
	public static partial int WindowingAvailable();

	/// <summary>Registers the one callback every panel's events come to (id, kind, x, y, screen x, screen y, modifier flags, delta, code).</summary>
	[LibraryImport(Library, EntryPoint = "gt_windowing_start")]
	public static unsafe partial void WindowingStart(delegate* unmanaged<int, int, double, double, double, double, ulong, double, int, void> onEvent);

	[LibraryImport(Library, EntryPoint = "gt_windowing_create")]
	public static partial int WindowingCreate(int level, int mouse, int excludeFromCapture);

	[LibraryImport(Library, EntryPoint = "gt_windowing_close")]
	public static partial void WindowingClose(int id);

	[LibraryImport(Library, EntryPoint = "gt_windowing_set_frame")]
	public static partial void WindowingSetFrame(int id, double x, double y, double width, double height);

	[LibraryImport(Library, EntryPoint = "gt_windowing_set_image")]
	public static unsafe partial void WindowingSetImage(int id, byte* pixels, int width, int height, int stride);

	[LibraryImport(Library, EntryPoint = "gt_windowing_show")]
	public static partial void WindowingShow(int id, int visible);

	[LibraryImport(Library, EntryPoint = "gt_windowing_set_mouse")]
	public static partial void WindowingSetMouse(int id, int mode);

	[LibraryImport(Library, EntryPoint = "gt_windowing_set_cursor")]
	public static unsafe partial void WindowingSetCursor(int id, int kind, byte* pixels, int size, double points, double hotX, double hotY);

	[LibraryImport(Library, EntryPoint = "gt_windowing_take_keyboard")]
	public static partial void WindowingTakeKeyboard(int id, int on);

	/// <summary>
	/// Pops up the panel's menu at the pointer: items separated by '\n', "-" a separator, a leading
	/// '*' a check mark, "" a hidden item. The chosen item's index comes back as a Menu event.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_windowing_menu", StringMarshalling = StringMarshalling.Utf8)]
	public static partial void WindowingMenu(int id, string lines);

	[LibraryImport(Library, EntryPoint = "gt_windowing_screens")]
	public static unsafe partial int WindowingScreens(double* values, int max);

	[LibraryImport(Library, EntryPoint = "gt_windowing_modifiers")]
	public static partial ulong WindowingModifiers();

	[LibraryImport(Library, EntryPoint = "gt_windowing_window_frame")]
	public static unsafe partial int WindowingWindowFrame(uint window, double* frame);

	[LibraryImport(Library, EntryPoint = "gt_windowing_windows_above")]
	public static unsafe partial int WindowingWindowsAbove(uint window, double* frames, int max);

	[LibraryImport(Library, EntryPoint = "gt_windowing_app_content")]
	public static unsafe partial int WindowingAppContent(double* frame);

	[LibraryImport(Library, EntryPoint = "gt_windowing_excluded")]
	public static unsafe partial int WindowingExcluded(uint* numbers, int max);

	[LibraryImport(Library, EntryPoint = "gt_windowing_on_main")]
	public static partial int WindowingOnMain();

	[LibraryImport(Library, EntryPoint = "gt_windowing_key_down")]
	public static partial int WindowingKeyDown(ushort key);

	[LibraryImport(Library, EntryPoint = "gt_windowing_window_number")]
	public static partial uint WindowingWindowNumber(int id);

	/// <summary>
	/// The message, truncated at the first NUL.
	/// </summary>
	public static unsafe string EditMessage(byte* message) =>
		Marshal.PtrToStringUTF8((nint)message) ?? "";

	/// <summary>
	/// The text, or <see langword="null"/> when none of it is text; readOk is false when the
	/// pasteboard could not be read.
	/// </summary>
	public static unsafe string? ClipboardRead(out bool readOk)
	{
		int rawOk;
		var raw = ClipboardReadRaw(&rawOk);
		// readOk is set before the null check, so it holds even when there is no text.
		readOk = rawOk != 0;
		if (raw == null) return null;
		try
		{
			return Marshal.PtrToStringUTF8((nint)raw);
		}
		finally
		{
			// Text from the input group is released through gt_input_free, after the string has
			// been copied.
			Free(raw);
		}
	}

	/// <summary>
	/// What the pasteboard holds as text.
	/// </summary>
	[LibraryImport(Library, EntryPoint = "gt_input_clipboard_read")]
	private static unsafe partial byte* ClipboardReadRaw(int* readOk);

	/// <summary>Stores bytes under a service and an account.</summary>
	public static unsafe int KeychainSave(string service, string account, ReadOnlySpan<byte> data)
	{
		// For empty data the pinnable reference is null, so the bridge gets a null pointer with
		// length zero.
		fixed (byte* pointer = &data.GetPinnableReference())
			return KeychainSaveRaw(service, account, pointer, data.Length);
	}

	/// <summary>The stored bytes, or null when the item does not exist.</summary>
	public static unsafe int KeychainLoad(string service, string account, out byte[]? data)
	{
		byte* pointer;
		int length;
		// The status comes back unchanged whether or not bytes came with it, as with
		// KeychainNotFound and no data.
		var status = KeychainLoadRaw(service, account, &pointer, &length);
		data = null;
		if (pointer == null) return status;
		try
		{
			// The bytes are copied into a managed array before the finally block releases the
			// native buffer.
			data = new ReadOnlySpan<byte>(pointer, length).ToArray();
		}
		finally
		{
			KeychainFree(pointer);
		}
		return status;
	}

	/// <summary>
	/// Writes freestanding PNG bytes.
	/// </summary>
	/// <returns>The change count after the write, or -1.</returns>
	public static unsafe long PhotoClipboardWritePng(byte[] png)
	{
		// An empty array pins as a null pointer, passed with length zero.
		fixed (byte* pointer = png)
			return PhotoClipboardWritePng(pointer, png.Length);
	}

	/// <summary>
	/// Reads the freestanding UTType served (PNG preferred), copying it out.
	/// </summary>
	public static unsafe byte[]? PhotoClipboardRead(int kind)
	{
		int length;
		var data = PhotoClipboardRead(kind, &length);
		if (data == null) return null;
		try
		{
			// The bytes are copied out before gt_photo_free releases the native buffer.
			return new ReadOnlySpan<byte>(data, length).ToArray();
		}
		finally
		{
			PhotoFree(data);
		}
	}

	/// <summary>
	/// The shareable displays as JSON.
	/// </summary>
	public static unsafe string? ScreenListJson()
	{
		return TakeString(ScreenList());
	}

	/// <summary>The attached microphones as JSON.</summary>
	public static unsafe string? ScreenMicrophonesJson()
	{
		return TakeString(ScreenMicrophones());
	}

	/// <summary>The default microphone's CoreAudio id.</summary>
	public static unsafe string? ScreenDefaultMicrophoneId()
	{
		return TakeString(ScreenDefaultMicrophone());
	}

	/// <summary>Copies a native string and frees it.</summary>
	public static unsafe string? TakeString(byte* text)
	{
		// Only pointers that gt_screen_free releases belong here. A null pointer gives null
		// without a free.
		if (text == null) return null;
		try
		{
			return Marshal.PtrToStringUTF8((nint)text);
		}
		finally
		{
			ScreenFree(text);
		}
	}

	/// <summary>The reason the system refused, or null.</summary>
	public static unsafe string? SetLoginItem(bool enabled)
	{
		byte* reason;
		// Zero means the change went through, and reason is not read.
		if (LoginItemSetRaw(enabled ? 1 : 0, &reason) == 0) return null;
		try
		{
			// When the bridge gives no reason, a generic message is returned so that failure is
			// never null.
			return reason == null ? "macOS refused." : Marshal.PtrToStringUTF8((nint)reason);
		}
		finally
		{
			Free(reason);
		}
	}

	/// <summary>Where the pointer is, or false when there hasn't been one.</summary>
	[LibraryImport(Library, EntryPoint = "gt_windowing_pointer")]
	public static partial int WindowingPointer(out double x, out double y);
}
