namespace GenieTake.App.ViewModels;

/// <summary>
/// One line in the capture picker: what it records, the words to show, and what a screen reader
/// says for it.
/// </summary>
public sealed record CapturePickerItem(
    CaptureCandidate Candidate,
    string Name,
    string Detail,
    string AccessibleName);
