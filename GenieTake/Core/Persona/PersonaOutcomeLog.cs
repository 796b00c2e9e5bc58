/*
 * Keeps the last reported outcome and detail, plus whether any frame has animated, so later
 * failure messages name the last animated frame instead of the still photo.
 */
namespace GenieTake.Core.Persona;

/// <summary>
/// Turns per-frame outcomes into log lines: a line only when the outcome (or a
/// failure's detail) changes, nothing for repeats.
/// </summary>
public sealed class PersonaOutcomeLog
{
    private (PersonaFrameOutcome Outcome, string? Detail)? _last;
    private bool _animated;

    public string? Report(PersonaFrameOutcome outcome, string? detail = null)
    {
        // Details only count for Failed, so a detail that changes on NoFace or BadNumbers never
        // yields a new line.
        if (outcome != PersonaFrameOutcome.Failed) detail = null;
        // On the first call _last is null, so the comparison fails and a message is always
        // returned.
        if (_last == (outcome, detail)) return null;
        _last = (outcome, detail);
        var still = _animated ? "the last animated frame" : "the still photo";
        var message = outcome switch
        {
            PersonaFrameOutcome.Animated => _animated ? "Persona: a face is back in the camera picture; animating again." : "Persona: animating the photo.",
            PersonaFrameOutcome.NoFace => $"Persona: no face in the camera picture; showing {still}.",
            PersonaFrameOutcome.BadNumbers => $"Persona: the networks returned unusable numbers; showing {still}.",
            _ => $"Persona: a frame failed ({detail}); showing {still}.",
        };
        // Set after the message is built, so the first Animated reads "animating the photo" and
        // later ones "a face is back".
        if (outcome == PersonaFrameOutcome.Animated) _animated = true;
        return message;
    }
}
