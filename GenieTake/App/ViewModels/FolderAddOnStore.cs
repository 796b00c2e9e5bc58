using System.Security.Cryptography;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// The installed add-ons as folders: each in its own id folder and under a folder named for its
/// version; an install that fails partway leaves nothing behind.
/// </summary>
public sealed class FolderAddOnStore : IAddOnStore
{
    private const string Staging = ".staging-";
    private const string Removing = ".removing-";

    private readonly string _root;

    /// <summary>Each read must answer within this long or the download gives up.</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The store over the given root folder.</summary>
    public FolderAddOnStore(string root) => _root = root;

    /// <summary>The add-on's data folder, or null until it has been downloaded and verified.</summary>
    public string? Folder(AddOn addOn)
    {
        // This folder only ever appears by renaming a fully verified staging folder, so its
        // existence means installed.
        string folder = Path.Combine(_root, addOn.Id, addOn.Version);
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>Every piece lands in a staging folder and is checked against its recorded size and
    /// SHA-256 before the version folder appears: readers never see a half-downloaded set, and a
    /// failure leaves nothing behind. Each piece's checksum is computed as its bytes come in, so
    /// the written file is not read back.</summary>
    public async Task InstallAsync(
        AddOn addOn, IAddOnDownloads downloads, Action<long> progress, CancellationToken cancel)
    {
        string addOnFolder = Path.Combine(_root, addOn.Id);
        Directory.CreateDirectory(addOnFolder);
        SweepLeftovers(_root); // an earlier install's staging folder or removal that did not finish
        SweepLeftovers(addOnFolder);
        // Staging sits beside the version folder, so the final Directory.Move is a rename within
        // one volume.
        string staging = Path.Combine(addOnFolder, Staging + Guid.NewGuid().ToString("N"));
        try
        {
            long done = 0;
            foreach (AddOnFile file in addOn.Files)
            {
                string target = Path.Combine(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await DownloadAsync(addOn, file, downloads, target, StallTimeout,
                    written => progress(done + written), cancel).ConfigureAwait(false);
                // The recorded size can be added here because a piece that ends short or long has
                // already thrown.
                done += file.Size;
            }
            Directory.CreateDirectory(staging); // an add-on without files still gets its folder
            Directory.Move(staging, Path.Combine(addOnFolder, addOn.Version));
        }
        catch
        {
            TryDelete(staging);
            throw;
        }
        // Older versions of this add-on go now that the new one is in place; one in use stays
        // until a later sweep.
        foreach (string old in Directory.GetDirectories(addOnFolder)
            .Where(d => Path.GetFileName(d) != addOn.Version))
        {
            try
            {
                // Old versions are renamed into the root under the removing name first, so they
                // drop out of view even when the delete fails.
                MoveAwayAndDelete(old);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Move the add-on's folder away and delete it; leftovers of earlier installs and
    /// removals that did not finish go too.</summary>
    public void Remove(AddOn addOn)
    {
        string folder = Path.Combine(_root, addOn.Id);
        if (!Directory.Exists(folder))
            return;
        // The whole id folder goes, every version with it. The rename happens first, so Folder
        // returns null at once.
        MoveAwayAndDelete(folder);
        // A folder from an install that failed earlier and could not be cleaned up then is gone
        // now too: the player asked for the add-on to be off.
        SweepLeftovers(_root);
    }

    /// <summary>One piece read straight from the source to its file, reporting progress and
    /// hashed as it goes. The stall timer restarts on every read and is linked to the player's
    /// Cancel, so either one ends the download.</summary>
    private static async Task DownloadAsync(
        AddOn addOn, AddOnFile file, IAddOnDownloads downloads,
        string target, TimeSpan stallTimeout, Action<long> progress, CancellationToken cancel)
    {
        // One source covers both the stall timer and the player's Cancel. It is disposed per
        // piece.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (Stream source = await downloads.OpenAsync(
            $"addons/{addOn.Id}/{addOn.Version}/{file.Path}", cancel).ConfigureAwait(false))
        await using (FileStream output = File.Create(target))
        {
            var buffer = new byte[81920];
            long written = 0;
            while (true)
            {
                // CancelAfter restarts the timer, so the limit applies to each read, not to the
                // whole piece.
                stall.CancelAfter(stallTimeout); // a read that stops answering for this long stalls the install
                // Only the read uses the stall token. The write waits on the player's Cancel
                // alone.
                int n = await source.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                if (n == 0)
                    break;
                written += n;
                // This is checked before hashing or writing, so the file never grows past the
                // recorded size.
                if (written > file.Size) // more bytes than the manifest records: damaged
                    throw Damaged(addOn);
                // The digest is compared as lowercase hex with an ordinal !=, so the manifest's
                // Sha256 must be lowercase.
                hash.AppendData(buffer, 0, n);
                await output.WriteAsync(buffer.AsMemory(0, n), cancel).ConfigureAwait(false);
                progress(written);
            }
            if (written < file.Size) // the connection closed short
                throw new AddOnException($"The {addOn.Name} download was incomplete. Try again.");
        }
        // The manifest pinned this piece's bytes: a different file is not data for this build.
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
            throw Damaged(addOn);
    }

    /// <summary>Downloaded data that did not check out.</summary>
    private static AddOnException Damaged(AddOn addOn) =>
        new($"The {addOn.Name} download was damaged: it does not match what this version of GenieTake expects. Try again.");

    /// <summary>Move the folder out of the way under a removing name, then delete it; what cannot
    /// be deleted yet stays under the removing name for the next sweep.</summary>
    private void MoveAwayAndDelete(string folder)
    {
        // The removing name sits in the root, so SweepLeftovers(_root) from any later install or
        // removal finds the remains.
        string removing = Path.Combine(_root, Removing + Guid.NewGuid().ToString("N"));
        Directory.Move(folder, removing); // the remains wear the removing name
        TryDelete(removing);
    }

    /// <summary>Delete the staging folders of installs that did not finish and the folders of
    /// removals that did not finish.</summary>
    private static void SweepLeftovers(string folder)
    {
        foreach (string leftover in Directory.GetDirectories(folder).Where(d =>
            Path.GetFileName(d).StartsWith(Staging, StringComparison.Ordinal)
                || Path.GetFileName(d).StartsWith(Removing, StringComparison.Ordinal)))
        {
            TryDelete(leftover);
        }
    }

    /// <summary>Delete the folder if it can be deleted now; otherwise it stays for the next
    /// sweep.</summary>
    private static void TryDelete(string folder)
    {
        try
        {
            // Files still in use leave the folder behind. The swallowed errors mean cleanup never
            // fails the install or removal that called it.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
