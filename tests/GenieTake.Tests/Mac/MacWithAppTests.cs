using System.Diagnostics;
using System.Runtime.InteropServices;
using GenieTake.App;
using GenieTake.Mac;
using SkiaSharp;

namespace GenieTake.Tests.Mac;

/// <summary>
/// The Mac jobs whose classes build with the App (MacScreenGrabs, MacWindowPanel, GlobalHotkey), on
/// the tests' X display.
/// </summary>
[Collection(MacHostCollection.Name)]
public sealed class MacWithAppTests
{
    /// <summary>Premultiplied BGRA of an opaque orange.</summary>
    private static readonly byte[] Orange = [0x20, 0x80, 0xE0, 0xFF];

    /// <summary>A shown panel of one colour, 200x100 at (100, 100), or of <paramref name="text"/> on white.</summary>
    private static MacWindowPanel Card(string? text = null)
    {
        var panel = MacWindowPanel.Create(MacWindowPanel.CardLevel, MacPanelMouse.Through, excludeFromCapture: false);
        var pixels = new byte[200 * 100 * 4];
        for (var i = 0; i < pixels.Length; i += 4) Orange.CopyTo(pixels, i);
        if (text is not null)
        {
            using var bitmap = new SKBitmap(new SKImageInfo(200, 100, SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bitmap);
            using var font = new SKFont(SKTypeface.Default, 15);
            using var ink = new SKPaint { Color = SKColors.Black };
            canvas.Clear(SKColors.White);
            canvas.DrawText(text, 20, 55, SKTextAlign.Left, font, ink);
            pixels = bitmap.Bytes;
        }
        panel.Place(100, 100, 200, 100);
        panel.SetImage(pixels, 200, 100);
        panel.Show(true);
        Thread.Sleep(200);
        return panel;
    }

    /// <summary>The grabs as the App makes them; a grab reads neither the view model, the window nor the UI queue.</summary>
    private static MacScreenGrabs Grabs(Func<IReadOnlyList<uint>> helperWindows) =>
        new(null!, null!, null!, helperWindows, _ => { });

    [Fact]
    public async Task A_snapshot_grabs_what_is_on_the_screen_there()
    {
        using var card = Card();

        var pixels = await Grabs(() => []).GrabAsync(100, 100, 200, 100, 1);

        Assert.NotNull(pixels);
        Assert.Equal((200, 100), (pixels.Width, pixels.Height));
        Assert.All(pixels.Bgra.Chunk(4), p => Assert.Equal(Orange, p));
    }

    [Fact]
    public async Task The_programs_own_windows_are_left_out_of_a_grab()
    {
        using var card = Card();

        var pixels = await Grabs(() => [card.WindowNumber]).GrabAsync(100, 100, 200, 100, 1);

        Assert.NotNull(pixels);
        Assert.DoesNotContain(pixels.Bgra.Chunk(4), p => p.SequenceEqual(Orange));
    }

    [Fact]
    public async Task A_text_grab_reads_the_part_and_says_what_it_found()
    {
        using var card = Card("Hello 42");

        var said = await Grabs(() => []).CopyTextAsync(100, 100, 200, 100, 1);

        Assert.Equal("Copied 1 line of text", said);
        Assert.Equal("Hello 42", Native.ClipboardRead(out _));
    }

    [Fact]
    public async Task A_registered_hotkey_runs_when_pressed_and_cannot_be_taken_twice()
    {
        var pressed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Ctrl+V, which is ⌘V on the Mac: the chord the paster sends.
        const uint control = 2, v = 'V';

        var registered = GlobalHotkey.Register(control, v, () => pressed.TrySetResult());
        Assert.True(registered.Ok, registered.Error);
        using var hotkey = registered.Value!;
        var again = GlobalHotkey.Register(control, v, () => { });
        Assert.Equal(1, Native.SendPaste());

        await pressed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(again.Ok);
        Assert.Contains("already used by another app", again.Error);
    }

    [Fact]
    public void Each_saved_text_pasted_by_its_hotkey_reaches_the_focused_window()
    {
        // Another X client's field under the pointer has the keyboard; a Tk entry says what it holds.
        using var target = Process.Start(new ProcessStartInfo("wish") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        using var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        target.OutputDataReceived += (_, line) => { if (line.Data is { } text) lines.Add(text); };
        target.BeginOutputReadLine();
        target.StandardInput.WriteLine("wm geometry . 1280x800+0+0; entry .e -textvariable t; pack .e -fill both -expand 1; focus .e; " +
                                       "trace add variable t write {apply {args {puts $::t; flush stdout}}}; bind .e <KeyRelease-n> {puts {n up}; flush stdout}; " +
                                       "update; puts mapped; flush stdout");
        target.StandardInput.Flush();
        var paster = new MacTextPaster(_ => { }, _ => { });
        // Ctrl+Alt+N, the Next text hotkey, pastes as MacHotkeys does.
        using var hotkey = GlobalHotkey.Register(2 | 1, 'N', () => paster.Paste("saved")).Value!;
        var x = XOpenDisplay(null);
        try
        {
            Assert.True(lines.TryTake(out var mapped, TimeSpan.FromSeconds(10)) && mapped == "mapped");
            XSetInputFocus(x, 1, 1, 0); // PointerRoot
            XTestFakeMotionEvent(x, -1, 640, 400, 0);
            uint ctrl = XKeysymToKeycode(x, 0xffe3), alt = XKeysymToKeycode(x, 0xffe9), n = XKeysymToKeycode(x, 'n');
            for (var i = 0; i < 10; i++)
            {
                // Pressed and let go of as a person does, 40 ms apart: Ctrl, Alt and N down, then Ctrl, Alt and N up.
                // The paste waits for N too, so N's release, under the hotkey's grab, never reaches the field.
                foreach (var (key, down) in new[] { (ctrl, true), (alt, true), (n, true), (ctrl, false), (alt, false), (n, false) })
                    XTestFakeKeyEvent(x, key, down, 40);
                XFlush(x);
                var text = lines.TryTake(out var line, TimeSpan.FromSeconds(10)) ? line : "nothing";
                Assert.Equal(string.Concat(Enumerable.Repeat("saved", i + 1)), text);
            }
        }
        finally
        {
            XCloseDisplay(x);
            target.Kill();
        }
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
    [DllImport("libX11.so.6")] private static extern int XSetInputFocus(nint display, nuint focus, int revertTo, nuint time);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(nint display, nuint keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(nint display, uint keycode, bool down, nuint delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);
}
