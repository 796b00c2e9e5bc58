using System;
using System.Collections.Generic;
using System.Linq;
using GenieTake.App.ViewModels;
using Microsoft.UI.Dispatching;
using SkiaSharp;

namespace GenieTake.Mac;

/// <summary>
/// The markup moment on the Mac. The shared page asks "Markup 1 wants to scribble.
/// Allow / Deny" and the host draws it: a card in the corner of the shared display, the red
/// Stand-In border around the screens being shared, and the departure notices
/// ("X left", with a Clear markup button where there is markup to clear).
/// </summary>
sealed class MacScreenNotices
{
    // The red Stand-In border.
    const uint Red = 0xFFE81123;
    /// <summary>
    /// Each display gets its four edges at this width, and every edge uses the same 1×1 red image.
    /// </summary>
    const float Thickness = 5f;
    const float Margin = 16f;
    const int CardCursor = 3;

    readonly DispatcherQueue _ui;
    // One panel per screen edge, placed once when the border is shown and never moved.
    readonly List<MacWindowPanel> _border = new();
    /// <summary>
    /// After a failure there are no more attempts. _borderFailed is cleared when the border is
    /// turned off. _cardFailed and _noticesFailed are never cleared, so those cards stay off for
    /// the rest of the run.
    /// </summary>
    bool _borderFailed;
    Card? _request;
    readonly List<Card> _notices = new();
    bool _cardFailed;
    bool _noticesFailed;
    MainViewModel? _vm;
    CaptureCandidate? _shared;
    /// <summary>
    /// The subscription is made once, so only the first view model handed to Update reports target
    /// changes.
    /// </summary>
    bool _attached;
    DispatcherQueueTimer? _tick;

    public MacScreenNotices(DispatcherQueue ui)
    {
        _ui = ui;
        // A changed display arrangement: the border is rebuilt on the new screens and every card
        // is repainted and re-placed.
        MacWindowPanel.ScreensChanged += () =>
        {
            // Only a border that is up is rebuilt. A failed one has no panels and stays off.
            if (_border.Count > 0)
            {
                // Emptied first, because UpdateBorder does nothing while any panel is in _border.
                HideBorder();
                if (_vm is not null) UpdateBorder(_vm);
            }
            Redraw();
        };
    }

    /// <summary>Showing the page's state now. Called on the UI thread at every state change.</summary>
    public void Update(MainViewModel vm)
    {
        _vm = vm;
        if (!_attached)
        {
            _attached = true;
            // The target is stored before Redraw, because SharedDisplay reads _shared.
            vm.MarkupTargetChanged += target => { _shared = target; Redraw(); };
        }
        UpdateBorder(vm);
        UpdateRequest(vm);
        UpdateNotices(vm);
        // Requests must expire even when nothing else changes; a quarter-second timer while
        // markup is on does it.
        if (vm.IsMarkupOn && _tick is null)
        {
            _tick = _ui.CreateTimer();
            _tick.Interval = TimeSpan.FromMilliseconds(250);
            // This reads _vm at each tick, so the latest view model is the one whose requests
            // expire.
            _tick.Tick += (_, _) => _vm?.ExpireMarkupRequests();
            _tick.Start();
        }
        else if (!vm.IsMarkupOn && _tick is not null)
        {
            _tick.Stop();
            _tick = null;
        }
    }

    /// <summary>App exit: everything taken down, so the desktop is clean the moment the program
    /// stops.</summary>
    public void Close()
    {
        _tick?.Stop();
        HideBorder();
        _request?.Dispose();
        _request = null;
        foreach (var n in _notices) n.Dispose();
        _notices.Clear();
    }

    /// <summary>Every card repainted and re-placed from the stored state: the display
    /// arrangement or the shared target changed under them.</summary>
    void Redraw()
    {
        var vm = _vm;
        if (vm is null) return;
        // Forget first, so the Show calls below repaint even when their key has not changed.
        _request?.Forget();
        foreach (var n in _notices) n.Forget();
        UpdateRequest(vm);
        UpdateNotices(vm);
    }

    void UpdateBorder(MainViewModel vm)
    {
        if (!vm.ShowStandInBorder)
        {
            HideBorder();
            _borderFailed = false;
            return;
        }
        // Built once per showing. Panels already up, or an earlier failure, end it here.
        if (_border.Count > 0 || _borderFailed) return;
        try
        {
            // The panels share this one red pixel, and each is then placed at the full size of its
            // edge.
            using var red = MacWindowDrawing.Solid(Red);
            foreach (var d in MacWindowPanel.Displays())
            {
                foreach (var edge in MacWindowGeometry.BorderEdges(d.Frame, Thickness))
                {
                    var panel = MacWindowPanel.Create(MacWindowPanel.BorderLevel, MacPanelMouse.Through, true);
                    // Added before it is set up, so if SetImage, Place or Show throws, the panel
                    // is still in _border for HideBorder to dispose.
                    _border.Add(panel);
                    panel.SetImage(red.GetPixelSpan(), 1, 1);
                    panel.Place(edge.X, edge.Y, edge.Width, edge.Height);
                    panel.Show(true);
                }
            }
            // No display at all is a failure, not an empty border.
            if (_border.Count == 0) throw new InvalidOperationException("macOS has no display to show it on.");
        }
        catch (Exception ex)
        {
            // Panels already shown on other displays come down too, so the border is all or
            // nothing.
            HideBorder();
            _borderFailed = true; // not tried again until the border is turned off
            GenieTake.App.App.Log($"Stand-In border not shown: {ex}");
            vm.ShowError($"The red Stand-In border could not be shown: {ex.Message}");
        }
    }

    void HideBorder()
    {
        foreach (var p in _border) p.Dispose();
        _border.Clear();
    }

    void UpdateRequest(MainViewModel vm)
    {
        var row = vm.MarkupRequest;
        // Hidden, not disposed, so the same panel is reused for the next request.
        if (row is null) { _request?.Hide(); return; }
        if (_cardFailed) return;
        try
        {
            // The callback reads the request at click time instead of capturing row, so a click
            // answers whichever request is current.
            _request ??= new Card(button => { if (button == 0) _vm?.MarkupRequest?.Allow(); else _vm?.MarkupRequest?.Deny(); });
            // top: false keeps the request apart from the notices, which are placed with top:
            // true.
            _request.Show(row.RequestText, ["Allow", "Deny"], SharedDisplay(), top: false, slot: 0);
        }
        catch (Exception ex)
        {
            _cardFailed = true;
            _request?.Hide();
            // Not terminal: the Guests list still shows the request and can answer it.
            GenieTake.App.App.Log($"The Markup request card could not be shown, so requests are answered from the Guest list: {ex}");
        }
    }

    void UpdateNotices(MainViewModel vm)
    {
        IReadOnlyList<MarkupNoticeRow> rows = vm.MarkupNotices;
        if (_noticesFailed) return; // already falling back to the Guest list, which still shows the leaves
        try
        {
            for (var i = 0; i < rows.Count; i++)
            {
                // Cards grow with the rows and are never removed. slot is copied because a for
                // loop shares i across closures, and without the copy every card would report the
                // final value.
                if (i == _notices.Count) { var slot = i; _notices.Add(new Card(button => PressNotice(slot, button))); }
                _notices[i].Show(rows[i].Text,
                    rows[i].HasClearMarkup ? ["Clear markup", "Close"] : ["Close"],
                    SharedDisplay(), top: true, slot: i);
            }
            // Cards left over from a longer list are hidden and kept for reuse.
            foreach (var spare in _notices.Skip(rows.Count)) spare.Hide();
        }
        catch (Exception ex)
        {
            _noticesFailed = true;
            foreach (var n in _notices) n.Hide();
            GenieTake.App.App.Log($"Markup leave notices could not be shown; the Guest list still shows who left: {ex}");
        }
    }

    /// <summary>A notice's button: Clear markup where the notice offers it, otherwise Close.</summary>
    void PressNotice(int slot, int button)
    {
        // An index past the end of a shrunk list gives null, and the press is dropped.
        var row = _vm?.MarkupNotices.ElementAtOrDefault(slot);
        if (row is null) return;
        // With Clear markup the buttons are [Clear markup, Close], so 0 clears and 1 closes.
        // Otherwise the only button, 0, closes.
        if (row.HasClearMarkup && button == 0) row.ClearMarkup(); else row.Close();
    }

    MacDisplay SharedDisplay()
    {
        var displays = MacWindowPanel.Displays();
        var main = MacWindowPanel.MainDisplay(displays)
            ?? throw new InvalidOperationException("macOS has no display to show it on.");
        var shared = _shared;
        if (shared is null) return main;
        if (shared.Target.IsDisplay)
        {
            // An id that matches no display gives the default value, whose zero width falls back
            // to the main display.
            var d = displays.FirstOrDefault(d => d.Id == (uint)shared.Handle);
            return d.Frame.Width > 0 ? d : main;
        }
        // The display owning the window's centre, or the main display.
        if (WindowCentre((uint)shared.Handle) is { } centre)
        {
            // A negative index means the centre lies on no display.
            var i = MacWindowGeometry.DisplayAt(displays, centre.X, centre.Y);
            if (i >= 0) return displays[i];
        }
        return main;
    }

    static unsafe (double X, double Y)? WindowCentre(uint window)
    {
        var r = stackalloc double[4];
        // r holds x, y, width and height. For example, x 100 and width 800 give a centre x of 500.
        // A zero return means no frame was read.
        return Native.WindowingWindowFrame(window, r) != 0 ? (r[0] + r[2] / 2, r[1] + r[3] / 2) : null;
    }

    /// <summary>One card: a panel showing a bitmap drawn with SkiaSharp, whose buttons report
    /// their index when clicked. The request and each notice have a card of their own; a card
    /// asked to show what it already shows is left as it is.</summary>
    sealed class Card : IDisposable
    {
        MacWindowPanel? _panel;
        string _shown = "";
        MacWindowDrawing.Box[] _areas = [];
        readonly Action<int> _clicked;

        public Card(Action<int> clicked) { _clicked = clicked; }

        public void Show(string text, IReadOnlyList<string> buttons, MacDisplay display, bool top, int slot)
        {
            // For example, "Markup 1 wants to scribble|Allow|Deny|…|False|0". Any change to text,
            // buttons, display, corner or slot repaints.
            var key = $"{text}|{string.Join('|', buttons)}|{display}|{top}|{slot}";
            // The key is compared only once a panel exists, so the first Show always builds one.
            if (_panel is not null && key == _shown) return;
            if (_panel is null)
            {
                // Created once; later changes are a new image and place on the same panel.
                _panel = MacWindowPanel.Create(MacWindowPanel.CardLevel, MacPanelMouse.Catch, true);
                _panel.SetCursor(CardCursor);
                _panel.Event += OnEvent;
            }
            var (bitmap, w, h, areas) = MacWindowDrawing.Card(text, display.Scale, buttons);
            using (bitmap)
                _panel.SetImage(bitmap.GetPixelSpan(), bitmap.Width, bitmap.Height);
            var (x, y) = MacWindowGeometry.CardPosition(display.Work, (float)w, (float)h, Margin, top, slot);
            // Place after SetImage, every time, so the frame matches the new image.
            _panel.Place(x, y, w, h);
            _panel.Show(true);
            _shown = key;
            _areas = areas;
        }

        /// <summary>The next Show repaints and re-places, whatever the key says:
        /// the display arrangement changed without changing the text.</summary>
        public void Forget() => _shown = "";

        public void Hide()
        {
            _panel?.Show(false);
            // Cleared so that a later Show with the same content shows the panel again, rather
            // than returning early and leaving it hidden.
            _shown = "";
        }

        public void Dispose()
        {
            _panel?.Dispose();
            // Set to null so that a later Show creates a new panel instead of using a disposed
            // one.
            _panel = null;
        }

        void OnEvent(MacPanelEvent e)
        {
            // Only the button release counts, and the first area that contains the point wins.
            if (e.Kind != MacWindowEvent.LeftUp) return;
            for (var i = 0; i < _areas.Length; i++)
            {
                if (_areas[i].Contains(e.X, e.Y))
                {
                    _clicked(i);
                    break;
                }
            }
        }
    }
}
