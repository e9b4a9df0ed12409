using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneZo.SupportAssist.Core.Update;

public sealed class DownloadHelper
{
    private readonly HttpClient _http;
    /// <summary>
    /// Delay waited after a failed attempt, indexed by attempt number: 1 s after the first failure
    /// and 2 s after the second.
    /// </summary>
    private static readonly TimeSpan[] Backoff = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Total attempts for each retried call, counting the first one, so at most two delays are
    /// waited.
    /// </summary>
    private const int MaxRetries = 3;

    public DownloadHelper(HttpClient http)
    {
        _http = http;
    }

    public async Task<string> DownloadToFileAsync(Uri uri, string destinationPath, CancellationToken ct)
    {
        return await WithRetryAsync(() => DownloadToFileCoreAsync(uri, destinationPath, ct), MaxRetries, ct).ConfigureAwait(false);
    }

    private async Task<string> DownloadToFileCoreAsync(Uri uri, string destinationPath, CancellationToken ct)
    {
        // Runs before either branch so that both the file copy and the stream write have a target
        // folder; an existing folder is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        if (string.Equals(uri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
        {
            var localPath = uri.LocalPath;
            if (!File.Exists(localPath))
                throw new FileNotFoundException("Source file not found.", localPath);
            // Overwrites any earlier copy. A missing source throws above, and WithRetryAsync
            // retries that like any other failure.
            File.Copy(localPath, destinationPath, overwrite: true);
            return destinationPath;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // below instead of being buffered whole in memory. A non-success status throws on the next
        // line and triggers a retry.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates a partial file left by an earlier failed attempt, and
        // FileShare.Read lets other readers open the file while it is being written.
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        await input.CopyToAsync(output, ct).ConfigureAwait(false);
        return destinationPath;
    }

    public async Task<string> DownloadStringAsync(Uri uri, CancellationToken ct)
    {
        var (content, _, _) = await DownloadStringWithRetryAsync(uri, ct).ConfigureAwait(false);
        return content;
    }

    /// <summary>Download manifest with retry; returns (content, statusCode, contentLength) for error reporting.</summary>
    public async Task<(string Content, int StatusCode, long? ContentLength)> DownloadStringWithRetryAsync(Uri uri, CancellationToken ct)
    {
        return await WithRetryAsync(() => DownloadStringWithMetadataCoreAsync(uri, ct), MaxRetries, ct).ConfigureAwait(false);
    }

    /// <summary>Download manifest; returns (content, statusCode, contentLength) without retry.</summary>
    public async Task<(string Content, int StatusCode, long? ContentLength)> DownloadStringWithMetadataAsync(Uri uri, CancellationToken ct)
    {
        return await DownloadStringWithMetadataCoreAsync(uri, ct).ConfigureAwait(false);
    }

    /// <summary>HEAD request to check TLS, status and Content-Length. Returns (statusCode, contentLength). For file:// returns (200, size) or (404, null).</summary>
    public async Task<(int StatusCode, long? ContentLength)> ProbeUrlAsync(Uri uri, CancellationToken ct)
    {
        if (string.Equals(uri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
        {
            var localPath = uri.LocalPath;
            if (!File.Exists(localPath))
                return (404, null);
            var len = new FileInfo(localPath).Length;
            return (200, len);
        }
        using var req = new HttpRequestMessage(HttpMethod.Head, uri);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var statusCode = (int)resp.StatusCode;
        // Null when the server sends no Content-Length. A non-success status is returned here
        // rather than thrown, and no retry is made.
        long? contentLength = resp.Content.Headers.ContentLength;
        return (statusCode, contentLength);
    }

    private async Task<(string Content, int StatusCode, long? ContentLength)> DownloadStringWithMetadataCoreAsync(Uri uri, CancellationToken ct)
    {
        if (string.Equals(uri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
        {
            var localPath = uri.LocalPath;
            var content = await File.ReadAllTextAsync(localPath, ct).ConfigureAwait(false);
            // The length reported here is the character count of the decoded text, not a byte
            // count taken from a header.
            return (content, 200, content.Length);
        }

        using var resp = await _http.GetAsync(uri, ct).ConfigureAwait(false);
        var statusCode = (int)resp.StatusCode;
        var contentLength = resp.Content.Headers.ContentLength;
        // No status check here: an error response's body and code are returned for the caller to
        // report, so only exceptions such as network failures lead to a retry.
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (text, statusCode, contentLength);
    }

    /// <summary>
    /// Runs the operation up to maxRetries times. With 3, attempts 0 and 1 catch any exception and
    /// wait Backoff[0] and then Backoff[1]. On attempt 2 the filter is false, so the exception
    /// reaches the caller. Cancelling ct during a wait throws out of the loop.
    /// </summary>
    private static async Task<T> WithRetryAsync<T>(Func<Task<T>> operation, int maxRetries, CancellationToken ct)
    {
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                return await operation().ConfigureAwait(false);
            }
            catch (Exception) when (attempt < maxRetries - 1)
            {
                await Task.Delay(Backoff[attempt], ct).ConfigureAwait(false);
            }
        }
        // Reached only when maxRetries is zero or less, which gives one attempt with no exception
        // handling.
        return await operation().ConfigureAwait(false);
    }
}
