using System.Net.Http;
using System.Security.Cryptography;

namespace GenieTake.Core.Photo;

/// <summary>
/// Fetches a <see cref="ModelFile"/> the first time it's needed, keeps it beside the app, and leaves it there for good.
///
/// The AI part of this app is a download by design: the installer stays small, and a model that's already here is never
/// fetched again. The hash is checked on every download - a model is code to the runtime that loads it.
/// </summary>
public static class ModelDownloader
{
    /// <summary>Whether the file is already here.</summary>
    public static bool IsReady(ModelFile model) => File.Exists(model.Path);

    /// <summary>
    /// Makes sure the model is on disk, downloading it if it isn't. Returns its path. Downloads to a temporary file and moves it
    /// into place only once the hash matches - a half-downloaded or tampered file never becomes the real one.
    /// </summary>
    public static async Task<Result<string>> EnsureAsync(
        ModelFile model, HttpClient http, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Only existence is checked here, not the hash; this method moves a file to this path only
        // after its hash has matched.
        if (IsReady(model))
            return Result<string>.Success(model.Path);

        // The temporary file sits beside the target, so the final move stays within one folder.
        string part = model.Path + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(model.Path)!);

            using HttpResponseMessage response = await http.GetAsync(
                model.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!response.IsSuccessStatusCode)
                return Result<string>.Fail(
                    $"Couldn't download {model.Name}: the server answered {(int)response.StatusCode} {response.ReasonPhrase}. Try again later.");

            // With no Content-Length, the expected size stands in. Math.Min below keeps the
            // fraction at 1 or less if more arrives than expected.
            long total = response.Content.Headers.ContentLength ?? model.Size;
            string hash;
            await using (FileStream file = new(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            await using (Stream body = await response.Content.ReadAsStreamAsync(cancel))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buffer = new byte[65536];
                long done = 0;
                int read;
                // The bytes are hashed as they're written, so the file never has to be read back.
                while ((read = await body.ReadAsync(buffer, cancel)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    progress?.Report(Math.Min(1, (double)done / total));
                }

                hash = Convert.ToHexStringLower(sha.GetHashAndReset());
            }

            // The using block has closed the file by here, so it can be deleted or moved.
            if (!string.Equals(hash, model.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                return Result<string>.Fail($"Couldn't download {model.Name}: the file arrived damaged or changed. Try again.");
            }

            // overwrite covers a file that turned up at the path while this download ran.
            File.Move(part, model.Path, overwrite: true);
            progress?.Report(1);
            return Result<string>.Success(model.Path);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            TryDelete(part);
            // Rethrow only for the caller's own cancellation. A cancellation from elsewhere, such
            // as an HttpClient timeout, becomes a failure message instead.
            if (e is OperationCanceledException && cancel.IsCancellationRequested) throw;
            return Result<string>.Fail($"Couldn't download {model.Name}: check the connection and try again. ({e.Message})");
        }
    }

    private static void TryDelete(string path)
    {
        // A .part left behind here is truncated by FileMode.Create on the next attempt.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
