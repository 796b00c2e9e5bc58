namespace GenieTake.App.ViewModels;

/// <summary>
/// A problem an add-on install reports for itself, the message already in words the player can
/// read (a server error, a piece damaged on the way, sizes that do not add up); the prompt shows
/// it as it is.
/// </summary>
public sealed class AddOnException(string message) : Exception(message);
