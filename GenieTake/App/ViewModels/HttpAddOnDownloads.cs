namespace GenieTake.App.ViewModels;

/// <summary>
/// An add-on's pieces from a plain HTTP server: a GET at the base address plus the piece's path,
/// each folder name escaped for a URL.
/// </summary>
public sealed class HttpAddOnDownloads(HttpClient http, string baseUrl) : IAddOnDownloads
{
    private readonly HttpClient _http = http;
    private readonly string _base = baseUrl.TrimEnd('/') + "/";

    public async Task<Stream> OpenAsync(string path, CancellationToken cancel)
    {
        // Each segment is escaped on its own so '/' stays a separator. For example, "tiles/a
        // b.png" becomes "tiles/a%20b.png".
        string address = _base + string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        HttpResponseMessage response = await _http.GetAsync(
            address, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new AddOnException($"The download server answered {(int)response.StatusCode} {response.ReasonPhrase}. Try again later.");
        }
        return await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
    }
}
