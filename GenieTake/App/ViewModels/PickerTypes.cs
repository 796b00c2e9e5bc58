namespace GenieTake.App.ViewModels;

/// <summary>
/// File dialog filters are stored as extensions; macOS dialogs take bare, lower-case types.
/// Pure, so it is unit-tested whatever machine runs the suite.
/// </summary>
public static class PickerTypes
{
    /// <summary>
    /// What a dialog may show for these extensions. A wildcard gives an empty array, which
    /// macOS reads as a dialog where everything is wanted; a blank extension has no macOS
    /// form and is refused rather than filtered badly.
    /// </summary>
    public static string[] ForMac(IEnumerable<string> extensions)
    {
        var types = new List<string>();
        foreach (var extension in extensions)
        {
            // A wildcard returns at once, dropping any types already collected and never reaching
            // later entries, blank or not.
            if (extension is "*" or ".*")
            {
                return [];
            }
            // ".PNG", "png" and "..png" all become "png". The duplicate check after this keeps the
            // first spelling's position.
            var type = extension.TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentException("A picker type is blank: \"" + extension + "\".", nameof(extensions));
            }
            if (!types.Contains(type))
            {
                types.Add(type);
            }
        }
        return [.. types];
    }
}
