using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using GenieTake.Core;
using GenieTake.Core.Markup;
using GenieTake.App;
using GenieTake.App.ViewModels;

namespace GenieTake.Mac;

/// <summary>One NSPanel event. Coordinates are Uno's: top-left, in points.</summary>
internal readonly record struct MacPanelEvent(
    MacWindowEvent Kind,
    double X, double Y,
    double ScreenX, double ScreenY,
    int Modifiers,
    double Delta,
    int Code);

/// <summary>
/// A borderless, transparent NSPanel showing a per-pixel-alpha image, driven
/// through the native windowing library.
/// </summary>
internal sealed class MacWindowPanel : IDisposable
{
    // NSScreenSaverWindowLevel and the levels just above it.
    public const int InkLevel = 1000;
    /// <summary>
    /// Ordered so that cards sit above bubbles, bubbles above borders, and borders above ink.
    /// </summary>
    public const int BorderLevel = 1001;
    public const int BubbleLevel = 1002;
    public const int CardLevel = 1003;

    /// <summary>
    /// Always raised on the UI thread, through _ui.
    /// </summary>
    public event Action<MacPanelEvent>? Event;

    public static event Action? ScreensChanged;

    /// <summary>False where the native library is missing.</summary>
    public static bool Available
    {
        // Reports false instead of throwing when the library or its entry point cannot be loaded.
        get { try { return Native.WindowingAvailable() != 0; } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; } }
    }

    /// <summary>
    /// While this is null, native events are dropped.
    /// </summary>
    private static DispatcherQueue? _ui;
    /// <summary>
    /// Maps native ids to panels for the static callback. Disposed panels are removed, so their
    /// late events go nowhere.
    /// </summary>
    private static readonly ConcurrentDictionary<int, MacWindowPanel> Open = new();

    private int _id;
    private bool _visible;

    private MacWindowPanel(int id) => _id = id;

    /// <summary>
    /// Hands the native events to <paramref name="ui"/>'s thread from now on; once, on the UI
    /// thread, before the first panel.
    /// </summary>
    public static unsafe void Start(DispatcherQueue ui)
    {
        _ui = ui;
        // Set first, so the first event already finds the queue.
        Native.WindowingStart(&OnEvent);
    }

    public static MacWindowPanel Create(int level, MacPanelMouse mouse, bool excludeFromCapture)
    {
        // The native side signals failure with id 0.
        var id = Available
            ? Native.WindowingCreate(level, (int)mouse, excludeFromCapture ? 1 : 0)
            : 0;
        if (id == 0) throw new InvalidOperationException("macOS has no display to show it on.");
        var panel = new MacWindowPanel(id);
        Open[id] = panel;
        return panel;
    }

    public bool Closed => _id == 0;
    public uint WindowNumber => _id == 0 ? 0 : Native.WindowingWindowNumber(_id);

    public static bool KeyDown(ushort key) => Native.WindowingKeyDown(key) != 0;

    /// <summary>Top-left origin, in points like every other coordinate this wrapper takes.</summary>
    public void Place(double x, double y, double width, double height)
    {
        if (_id == 0) return;
        Native.WindowingSetFrame(_id, x, y, width, height);
    }

    public void Show(bool visible)
    {
        // Repeated calls with the same state skip the native call. _visible starts false, so
        // Show(false) on a new panel does nothing.
        if (_id == 0 || _visible == visible) return;
        _visible = visible;
        Native.WindowingShow(_id, visible ? 1 : 0);
    }

    /// <summary>
    /// <paramref name="bgra"/> is <paramref name="width"/>×<paramref name="height"/>
    /// BGRA tight, premultiplied, because Core Graphics composites premultiplied too.
    /// </summary>
    public unsafe void SetImage(ReadOnlySpan<byte> bgra, int width, int height)
    {
        // A buffer shorter than width × height × 4 is ignored. Rows are read tightly at width × 4
        // bytes, and any extra bytes go unused.
        if (_id == 0 || width <= 0 || height <= 0 || bgra.Length < width * height * 4) return;
        fixed (byte* pixels = bgra)
            Native.WindowingSetImage(_id, pixels, width, height, width * 4);
    }

    public void SetMouse(MacPanelMouse mouse)
    {
        if (_id != 0) Native.WindowingSetMouse(_id, (int)mouse);
    }

    /// <summary>One of the stock cursors.</summary>
    public unsafe void SetCursor(int kind)
    {
        // A null pixel pointer selects a stock cursor.
        if (_id != 0) Native.WindowingSetCursor(_id, kind, null, 0, 0, 0, 0);
    }

    /// <summary>
    /// A bitmap cursor. <paramref name="argb"/> is <paramref name="size"/>² pixels,
    /// <paramref name="points"/> wide and high, with the hotspot at its centre.
    /// </summary>
    public unsafe void SetCursor(uint[] argb, int size, double points)
    {
        if (_id == 0 || argb.Length < size * size) return;
        fixed (uint* pixels = argb)
            Native.WindowingSetCursor(_id, 4, (byte*)pixels, size, points,
                points / 2, points / 2);
    }

    public void TakeKeyboard(bool on)
    {
        if (_id != 0) Native.WindowingTakeKeyboard(_id, on ? 1 : 0);
    }

    /// <summary>The panel's own menu, one line per item.</summary>
    public void Menu(IEnumerable<string> lines)
    {
        // Items are newline-separated, so an item containing '\n' becomes two items.
        if (_id != 0) Native.WindowingMenu(_id, string.Join('\n', lines));
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once even when called concurrently. The panel leaves Open
        // before the native close.
        var id = Interlocked.Exchange(ref _id, 0);
        if (id == 0) return;
        Open.TryRemove(id, out _);
        Native.WindowingClose(id);
    }

    /// <summary>Every display, up to sixteen.</summary>
    public static unsafe IReadOnlyList<MacDisplay> Displays()
    {
        try
        {
            // Room for 16 displays, 10 doubles each.
            var raw = stackalloc double[16 * 10];
            var count = Native.WindowingScreens(raw, 16);
            // The count is clamped so an over-large native result never reads past the buffer.
            return MacWindowGeometry.Displays(new ReadOnlySpan<double>(raw, 16 * 10), Math.Min(count, 16));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }
    }

    /// <summary>The display at the origin, else the first; null without displays.</summary>
    public static MacDisplay? MainDisplay(IReadOnlyList<MacDisplay> displays)
        => displays.Count == 0 ? null : displays[Math.Max(0, MacWindowGeometry.DisplayAt(displays, 0, 0))];

    public static (double X, double Y) Pointer()
        => Native.WindowingPointer(out var x, out var y) == 0 ? (0, 0) : (x, y);

    public static int Modifiers() => MacWindowGeometry.Modifiers(Native.WindowingModifiers());

    /// <summary>The Uno window's content area, null if it is gone.</summary>
    public static unsafe InkRect? AppContent()
    {
        var frame = stackalloc double[4];
        return Native.WindowingAppContent(frame) == 0
            ? null
            : new InkRect((float)frame[0], (float)frame[1], (float)frame[2], (float)frame[3]);
    }

    /// <summary>The window numbers of the panels kept out of screen capture.</summary>
    public static unsafe uint[] ExcludedWindowNumbers()
    {
        try
        {
            const int max = 64;
            var numbers = new uint[max];
            fixed (uint* buffer = numbers)
                return numbers[..Math.Min(max, Native.WindowingExcluded(buffer, max))];
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return [];
        }
    }

    /// <summary>
    /// Called from native code, so it must be static and must not let an exception escape. Work is
    /// handed to the UI thread.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnEvent(int id, int kind, double x, double y, double screenX, double screenY,
                                ulong flags, double delta, int code)
    {
        MacPanelEvent evt;
        try
        {
            evt = new MacPanelEvent((MacWindowEvent)kind, x, y, screenX, screenY,
                MacWindowGeometry.Modifiers(flags), delta, code);
            _ui?.TryEnqueue(() =>
            {
                try
                {
                    // Screen changes belong to no panel. The panel is looked up at dispatch time,
                    // so one disposed in between receives nothing.
                    if (evt.Kind == MacWindowEvent.ScreensChanged) ScreensChanged?.Invoke();
                    else if (Open.TryGetValue(id, out var panel)) panel.Event?.Invoke(evt);
                }
                catch (Exception e) { App.App.Log($"A floating window's {evt.Kind} failed: {e}"); }
            });
        }
        catch { /* never let an exception cross the native frame */ }
    }
}
