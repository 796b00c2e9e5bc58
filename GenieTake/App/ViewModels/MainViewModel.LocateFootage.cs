/*
 * Relinks one footage item of the open edit project to a file at a new path: the file is probed,
 * accepted only if its kind matches the item's, and the saved project is then replaced with a copy
 * pointing at that file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Returns false when no engine or project is open, the probe fails, the kinds differ or the
    /// item is gone; otherwise returns what ChangeEditProject returns.
    /// </summary>
    public async Task<bool> LocateEditFootageAsync(EditFootageItem item, string newPath)
    {
        // Check that the file is right before using it.
        if (EditEngine is not { } engine || _openEditProjectId is not { } projectId) return false;
        var path = Path.GetFullPath(newPath);
        var name = Path.GetFileName(path);
        var (probe, failed) = await ReadEditFootageAsync(engine, path);
        if (probe == null || probe.Kind != item.Kind)
        {
            // The probe's failure message is shown when there is one; otherwise the message names
            // both kinds.
            ShowError($"{name} was not used: {failed ?? $"it is {KindWords(probe.Kind)}, and {item.Name} is {KindWords(item.Kind)}"}.");
            return false;
        }
        // Point the footage item at the new file in the saved project.
        if (_editProjects.FirstOrDefault(p => p.Id == projectId) is not { Footage: { } footage } project
            || footage.All(f => f.Id != item.Id)) return false;
        // Clears thumbnail entries cached under this path so that earlier ones are not reused.
        _editThumbnails.Remove(path);
        _editThumbnailsAsked.Remove(path);
        // Only the matching item changes; the probe's source and thumbnail replace the old ones
        // only when present, with the thumbnail stored as a base64 JPEG data URI.
        return ChangeEditProject(project with
        {
            Footage = [.. footage.Select(f => f.Id == item.Id
                ? f with { Path = path, Source = probe.Source ?? f.Source,
                    Thumbnail = probe.Thumbnail is { } bytes ? $"data:image/jpeg;base64,{EmbeddedThumbnails.Encode(bytes)}" : f.Thumbnail }
                : f)]
        });
    }
}
