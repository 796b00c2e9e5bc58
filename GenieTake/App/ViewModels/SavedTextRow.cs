/*
 * Wraps one numbered saved text for binding; assigned text is cut to the length limit, and the
 * edited callback runs only when Set reports a change.
 */
using System;

namespace GenieTake.App.ViewModels;

/// <summary>One of ten saved texts.</summary>
public sealed class SavedTextRow : Observable
{
    private readonly Action _edited;
    private bool _isNext;
    private string _text = "", _hotkeyText = "";

    internal SavedTextRow(int number, Action edited)
    {
        Number = number;
        _edited = edited;
    }

    public int Number { get; }
    public string Title => $"Text {Number}";

    public string Text
    {
        get => _text;
        set { var v = SavedTextSettings.Cut(value); if (Set(ref _text, v)) _edited(); }
    }

    public string HotkeyText { get => _hotkeyText; internal set { if (Set(ref _hotkeyText, value)) Notify(nameof(Keys)); } }
    public string Keys => _hotkeyText;

    public bool IsNext { get => _isNext; internal set => Set(ref _isNext, value); }

    /// <summary>
    /// Skips the cut and the edited callback, so loading does not count as an edit.
    /// </summary>
    internal void Load(string text) { _text = text; Notify(nameof(Text)); }
}
