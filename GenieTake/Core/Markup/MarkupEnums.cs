namespace GenieTake.Core.Markup;

/// <summary>Where a guest stands: asking to join, in the room, or gone.</summary>
public enum GuestState
{
    Waiting,
    Admitted,
    Left,
    Joined = Admitted,
    Live = Admitted,
}

/// <summary>What a message to the session changed, so the host refreshes only that.</summary>
[Flags]
public enum MarkupChange
{
    None = 0,
    /// <summary>The room was opened: the code and link are set.</summary>
    Session = 1,
    /// <summary>The guest list.</summary>
    Guests = 2,
    /// <summary>The guests' strokes.</summary>
    Markup = 4,
    /// <summary>The guests' texts and pointers.</summary>
    Overlay = 8,
    /// <summary>Waves, faded strokes and clears waiting in <see cref="MarkupSession.TakeMoments"/>.</summary>
    Moments = 16,
    /// <summary>The notices for the host.</summary>
    Notices = 32,
    /// <summary>A guest came back (<see cref="MarkupSession.ReturnedGuest"/>): they are caught up.</summary>
    Returned = 64,
    StartedHost = Session,
    Seats = Guests,
    Side = Markup,
    Urged = Moments,
    NewCode = Returned,
}
