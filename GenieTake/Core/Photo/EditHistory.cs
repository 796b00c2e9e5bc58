namespace GenieTake.Core.Photo;

/// <summary>Undo, the image after any number, and whether that differs from the photo on disk.
/// The current image always comes back either way.</summary>
/// <remarks>Generic over the snapshot, so the stack is tested on plain values instead of
/// pictures; Equals is what decides whether two states are worth a step.</remarks>
public sealed class EditHistory<T>
{
    /// <summary>Every image from the photo as it was taken to the one shown. Never empty;
    /// Push and Retract and both directions of Undo/Redo keep it so.</summary>
    private readonly List<T> _states;

    /// <summary>
    /// This indexes _states and always lies in 0..Count-1.
    /// </summary>
    private int _at;
    /// <summary>Which state Save last wrote as a file, or the sentinel when there has not
    /// been one.</summary>
    private int _saved;

    /// <summary>The forward steps the last Push dropped and where the save point was. Retract
    /// restores both, as if it had never been pushed; Undo, Redo and MarkSaved clear it.</summary>
    private (List<T> Forward, int Saved)? _lastPush;

    /// <summary>The photo as it was opened. The one argument is the image now, with no steps.</summary>
    public EditHistory(T initial) => _states = [initial];

    /// <summary>The same, for a photo that is itself new work rather than a saved one.</summary>
    public static EditHistory<T> Unsaved(T initial) => new(initial) { _saved = NeverSaved };

    /// <summary>The image the three controls work from and the picture shows.</summary>
    public T Current => _states[_at];

    /// <summary>Whether Undo does anything.</summary>
    public bool CanUndo => _at > 0;

    /// <summary>Whether Redo does anything. A Push drops the states past the current one.</summary>
    public bool CanRedo => _at < _states.Count - 1;

    /// <summary>Whether the state shown is other than the one last saved.</summary>
    /// <remarks>Not stored as a flag: the stack already says at which state the last save
    /// stood.</remarks>
    public bool IsDirty => _at != _saved;

    /// <summary>A new image to undo back to, dropping anything Redo would have brought back;
    /// false, going nowhere, when it equals the image already shown.</summary>
    public bool Push(T next)
    {
        // This uses the type's Equals. For a reference type without an override, that means
        // reference equality.
        if (EqualityComparer<T>.Default.Equals(next, Current))
        {
            return false;
        }

        // The forward steps are copied and _saved is captured before either is changed, because
        // Retract needs both as they were.
        _lastPush = (_states.GetRange(_at + 1, _states.Count - _at - 1), _saved);
        _states.RemoveRange(_at + 1, _states.Count - _at - 1);
        // When _saved equals _at it is kept. The _at++ below then makes the history dirty.
        if (_saved > _at)
        {
            // The save point was among what was just thrown away.
            _saved = NeverSaved;
        }
        _states.Add(next);
        _at++;
        return true;
    }

    /// <summary>Pops the last pushed state, restoring any forward steps and the save point it
    /// displaced; false, leaving everything as it was, when the last thing that touched the
    /// stack was not a Push.</summary>
    public bool Retract()
    {
        // _lastPush is set only right after a Push, so _at is at least 1 and the pushed state is
        // the last in the list.
        if (_lastPush is not (var forward, var saved))
        {
            return false;
        }
        _lastPush = null;
        _states.RemoveAt(_at);
        _at--;
        // The forward steps return after the previous state, with _at back on it, which is the
        // layout before the Push.
        _states.AddRange(forward);
        _saved = saved;
        return true;
    }

    /// <summary>One step back; false, going nowhere, when there is none.</summary>
    public bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }
        // After moving, the captured forward steps would no longer fit the list, so a later
        // Retract must fail.
        _lastPush = null;
        _at--;
        return true;
    }

    /// <summary>The step an Undo took back, without taking a new one; false, going nowhere,
    /// when there is none.</summary>
    public bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }
        _lastPush = null;
        _at++;
        return true;
    }

    /// <summary>Save writes the current image; until the next step it matches the file on disk.</summary>
    public void MarkSaved()
    {
        // This is cleared so a Retract cannot bring back a save point from before this save.
        _lastPush = null;
        _saved = _at;
    }

    private const int NeverSaved = -1;
}
