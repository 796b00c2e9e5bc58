namespace GenieTake.App.ViewModels;

/// <summary>
/// Which of the screens, windows or part of a screen to record, for the person to choose from.
/// </summary>
public sealed class CapturePickerViewModel : Observable
{
    /// <summary>The line currently selected.</summary>
    private CapturePickerItem? _selected;

    /// <summary>
    /// Continuations run asynchronously, so whoever awaits Chosen does not run inside the call to
    /// Confirm or Cancel. TrySetResult makes only the first of those count.
    /// </summary>
    private readonly TaskCompletionSource<CaptureCandidate?> _chosen =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="targets">What can be recorded, in the order to offer them in.</param>
    /// <param name="remembered">
    /// What was chosen last time, to select again when it is still there.
    /// </param>
    /// <param name="title">What the person is being asked.</param>
    /// <param name="confirmText">The button to confirm with.</param>
    /// <param name="offerPart">Whether to offer recording a part of a screen as well.</param>
    public CapturePickerViewModel(
        IEnumerable<CaptureCandidate> targets,
        ScreenTarget? remembered,
        string title = "Choose what to record",
        string confirmText = "Record",
        bool offerPart = false)
    {
        // Materialized once because the targets are walked twice below.
        var all = targets.ToList();
        Title = title;
        ConfirmText = confirmText;
        // This single part candidate is reused when restoring the selection, so the part line can
        // be matched by equality.
        CaptureCandidate[] part = offerPart ? [new CaptureCandidate(0, ScreenTarget.PartOfAScreen)] : [];
        Items =
        [
            .. all.Where(c => c.Target.IsDisplay)
                .Concat(part)
                .Concat(all.Where(c => !c.Target.IsDisplay))
                .Select(ItemFor),
        ];

        // A remembered part of a screen reselects the part line only when it is offered. Anything
        // else is looked up among the targets, and no match selects nothing.
        CaptureCandidate? found = remembered is null
            ? null
            : remembered.Part.HasValue
                ? (offerPart ? part[0] : null)
                : ScreenTargets.Find(remembered, all);
        // With nothing found, nothing is selected, and CanConfirm stays false until the person
        // picks a line.
        _selected = Items.FirstOrDefault(i => i.Candidate == found);
    }

    /// <summary>What the person is being asked.</summary>
    public string Title { get; }

    public string ConfirmText { get; }

    /// <summary>
    /// What can be recorded: the whole screens first, then a part of a screen when offered, then
    /// the windows.
    /// </summary>
    public IReadOnlyList<CapturePickerItem> Items { get; }

    public CapturePickerItem? Selected
    {
        get => _selected;
        set
        {
            // Only this picker's own lines can be selected. Anything else is ignored without
            // notifying, while null clears the selection.
            if (value is not null && !Items.Contains(value))
                return;
            if (Set(ref _selected, value))
                Notify(nameof(CanConfirm));
        }
    }

    /// <summary>Whether there is anything selected, so confirming now would mean something.</summary>
    public bool CanConfirm => _selected is not null;

    /// <summary>What was chosen: the target, or null when the person cancelled.</summary>
    public Task<CaptureCandidate?> Chosen => _chosen.Task;

    /// <summary>Confirms what is selected.</summary>
    public void Confirm()
    {
        // With nothing selected this does nothing. Once Chosen has completed, later calls have no
        // effect.
        if (_selected is not null)
            _chosen.TrySetResult(_selected.Candidate);
    }

    /// <summary>Cancels, so that nothing is chosen.</summary>
    public void Cancel() => _chosen.TrySetResult(null);

    /// <summary>
    /// What one line in the picker is: with which thing it records, the words to show, and the same
    /// thing said in full for the screen reader, which can't be read off what is printed.
    /// </summary>
    private static CapturePickerItem ItemFor(CaptureCandidate candidate)
    {
        var target = candidate.Target;
        // Checked before IsDisplay, so the part line never gets the screen or window wording.
        if (target == ScreenTarget.PartOfAScreen)
            return new(candidate, target.Name, "Drag around what to record", "Part of a screen, drag around what to record");

        if (!target.IsDisplay)
            return new(candidate, target.Name, "Window", target.Name + ", window");

        // For example, "Screen, 1920 × 1080" is shown and "…, screen, 1920 by 1080" is spoken,
        // with "by" in place of the × sign.
        return new(candidate, target.Name, $"Screen, {target.Width} × {target.Height}",
            $"{target.Name}, screen, {target.Width} by {target.Height}");
    }
}
