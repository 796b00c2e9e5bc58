using GenieTake.Core;
using GenieTake.Core.Markup;

namespace GenieTake.App.ViewModels;

/// <summary>One Guest, for the Markup island's list. CanDraw is two-way like
/// the pen checkboxes — it's Host-side, and the Guest sees the change.</summary>
public sealed class MarkupGuestRow
{
    private readonly MarkupGuest _guest;
    private readonly Action<int> _allow, _deny, _remove, _clear;
    private readonly Action<int, bool> _canDraw;

    public MarkupGuestRow(MarkupGuest guest, Action<int> allow, Action<int> deny, Action<int> remove,
        Action<int, bool> canDraw, Action<int> clear)
    {
        _guest = guest;
        _allow = allow;
        _deny = deny;
        _remove = remove;
        _canDraw = canDraw;
        _clear = clear;

        // Every flag is read once here from the guest's state and never updated, so a state change
        // needs a new row.
        Name = _guest.Name;
        IsWaiting = _guest.State == GuestState.Waiting;
        CanRemove = _guest.State == GuestState.Joined;
        ShowsCanDraw = _guest.State == GuestState.Joined;
        IsLeft = _guest.State == GuestState.Left;
        // Joined and left guests both offer Clear; only a waiting one doesn't.
        CanClear = _guest.State != GuestState.Waiting;
        // A guest with no colour shows an empty name.
        ColorName = _guest.Color?.ToString() ?? "";
        StateText = _guest.State switch
        {
            GuestState.Waiting => "asks to join",
            GuestState.Joined => _guest.CanDraw ? "can draw" : "watching only: can't draw",
            _ => "left",
        };
    }

    public string Name { get; }
    public bool IsWaiting { get; }
    public bool CanRemove { get; }
    public bool ShowsCanDraw { get; }
    public bool IsLeft { get; }
    public bool CanClear { get; }

    public bool CanDraw
    {
        get => _guest.CanDraw;
        set
        {
            // This only asks through the callback and stores nothing. The getter keeps returning
            // the guest's own value.
            if (value != _guest.CanDraw) _canDraw(_guest.Id, value);
        }
    }

    /// <summary>Every connect routes through the pairing phrase now,
    /// so this bit is always true and the sub-line is fixed.</summary>
    public bool IsUnverified => true;
    public string RequestText => $"{Name} (unverified) wants to mark up your screen";

    public string ColorName { get; }
    public string StateText { get; }

    public void Allow() => _allow(_guest.Id);
    public void Deny() => _deny(_guest.Id);
    public void Remove() => _remove(_guest.Id);
    public void ClearMarkup() => _clear(_guest.Id);
}

/// <summary>A note that a Guest left or was removed, with a way to clear what they drew.</summary>
public sealed class MarkupNoticeRow
{
    private readonly MarkupNotice _notice;
    private readonly Action<int> _close, _clear;

    public MarkupNoticeRow(MarkupNotice notice, Action<int> close, Action<int> clear)
    {
        _notice = notice;
        _close = close;
        _clear = clear;

        Text = _notice.Removed ? $"You removed {_notice.Name}" : $"{_notice.Name} left Markup";
        HasClearMarkup = _notice.HasMarkup;
    }

    public string Text { get; }
    public bool HasClearMarkup { get; }

    /// <summary>
    /// The callbacks take the notice's Guest id.
    /// </summary>
    public void Close() => _close(_notice.Guest);
    public void ClearMarkup() => _clear(_notice.Guest);
}

/// <summary>One pen's name as the Host sees them under the Guest toggle — a colour a Guest
/// plays is marked as theirs.</summary>
public sealed class PenColorChoice : Observable
{
    private bool _inUse;

    public PenColorChoice(string name) => Name = name;

    public string Name { get; }

    public bool InUse
    {
        get => _inUse;
        set
        {
            // Label is re-announced only when InUse actually changes.
            if (Set(ref _inUse, value)) Notify(nameof(Label));
        }
    }

    public string Label => _inUse ? $"{Name}, a Guest's colour" : Name;
}

/// <summary>One colour's row in the Guest's first-connect picker — untaken ones enabled,
/// taken ones not choosable.</summary>
public sealed class GuestColourChoice
{
    private readonly PaletteColour _colour;
    private readonly Action<int> _choose;

    public GuestColourChoice(PaletteColour colour, Action<int> choose)
    {
        _colour = colour;
        _choose = choose;
        Name = _colour.Name;
        // Drops the alpha byte: Argb 0x80FF8800 gives "#FF8800".
        Rgb = $"#{_colour.Argb & 0xFFFFFFu:X6}";
        IsMine = _colour.Mine;
        // Your own colour can't be chosen again. In the label, Mine wins over Taken.
        CanChoose = !_colour.Taken && !_colour.Mine;
        Label = _colour.Mine ? $"{_colour.Name}, your colour"
              : _colour.Taken ? $"{_colour.Name}, taken"
              : _colour.Name;
    }

    public string Name { get; }
    /// <summary>The swatch's fill — the colour itself, alpha dropped.</summary>
    public string Rgb { get; }
    public bool IsMine { get; }
    public bool CanChoose { get; }
    public string Label { get; }

    public void Choose() => _choose(_colour.Index);
}
