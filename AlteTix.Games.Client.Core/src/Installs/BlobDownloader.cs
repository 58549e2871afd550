using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using AlteTix.Games.Contracts;

namespace AlteTix.Games.Client.Core.Installs;

/// <summary>
/// Downloads one content blob: resumably, integrity-checked, and through the shared bandwidth limiter.
/// A blob is fetched whole and lands on disk only when its SHA-256 matches the digest the manifest
/// gives for it.
/// </summary>
/// <remarks>
/// Resuming uses an ordinary HTTP Range request from the bytes already on disk, so an interrupted
/// install continues where it stopped instead of starting over. The partial file is kept beside the
/// final path under a ".partial" name; only a verified file is ever moved into place.
/// </remarks>
public sealed class BlobDownloader
{
    private readonly HttpClient http;
    private readonly BandwidthLimiter limiter;

    /// <summary>How many times a transfer is tried before the error is passed on.</summary>
    private const int MaxAttempts = 4;
    private const int BufferSize = 128 * 1024;

    public BlobDownloader(HttpClient http, BandwidthLimiter limiter)
    {
        this.http = http;
        this.limiter = limiter;
    }

    /// <summary>
    /// Fetch one blob to <paramref name="target"/>. If that path already holds a file whose digest
    /// matches, the download is skipped outright, which makes repair and re-runs cheap.
    /// </summary>
    /// <param name="onBytes">
    /// Reports bytes as they arrive. It can also report a <em>negative</em> value, and the caller has
    /// to honour that: if a retry discards a partial file and starts over, the bytes already reported
    /// for the failed attempt are taken back. Without that correction the byte counter, and the ETA
    /// computed from it, drift further from reality after every transient failure.
    /// </param>
    public async Task DownloadAsync(
        ManifestFile blob, string target, Action<long> onBytes, CancellationToken cancellationToken)
    {
        // A matching file already in place is counted in full so progress totals still add up when
        // nothing is fetched.
        if (File.Exists(target) && await HashFileAsync(target, cancellationToken) == blob.Sha256)
        {
            onBytes(blob.Size);
            return;
        }

        string partial = target + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Bytes an earlier run left in a usable partial file are counted once, so progress after a
        // resume starts where it stopped; a retry that drops them takes them back as below.
        long kept = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (kept > 0 && kept <= blob.Size)
        {
            onBytes(kept);
        }

        // With MaxAttempts of 4, waits between attempts are 1, 2 and 4 seconds; the fourth failure
        // is passed on.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadToPartialAsync(blob, partial, onBytes, cancellationToken);

                if (await HashFileAsync(partial, cancellationToken) != blob.Sha256)
                {
                    // The bytes of the rejected attempt were already reported, so they are taken
                    // back before the file is dropped and the next attempt starts from zero.
                    onBytes(-new FileInfo(partial).Length);
                    File.Delete(partial);
                    // InvalidDataException counts as transient, so a checksum mismatch is retried
                    // with a fresh download until the attempts run out.
                    throw new InvalidDataException($"The downloaded file {blob.Path} did not match its checksum.");
                }

                // Only a file whose digest matched reaches the target path; an existing file there
                // is replaced.
                File.Move(partial, target, overwrite: true);
                return;
            }
            catch (Exception e) when (attempt < MaxAttempts && IsTransient(e) && !cancellationToken.IsCancellationRequested)
            {
                // Back off before resuming so a struggling server is not hit again immediately.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), cancellationToken);
            }
        }
    }

    private async Task DownloadToPartialAsync(
        ManifestFile blob, string partial, Action<long> onBytes, CancellationToken cancellationToken)
    {
        long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;

        // A partial file larger than the blob cannot be a prefix of it, so it is discarded.
        if (existing > blob.Size)
        {
            // Left over from a different, larger version of this file: it cannot be a valid prefix.
            File.Delete(partial);
            existing = 0;
        }

        // A partial file of full length is not requested again; the caller's hash check decides
        // whether it is kept.
        if (existing == blob.Size)
        {
            return; // The previous attempt got this far before it failed.
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.Blob(blob.Sha256));
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new FileNotFoundException($"The server no longer offers {blob.Path}. The game may have been updated or withdrawn.");
        }

        response.EnsureSuccessStatusCode();

        // Appending is correct only on 206; a 200 reply to a ranged request carries the whole file
        // from byte zero.
        bool resuming = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (!resuming && existing > 0)
        {
            // The server ignored the Range header and is sending the whole file again.
            onBytes(-existing);
        }

        // Create truncates the old partial file when the server sends everything again, so stale
        // bytes are never left in front.
        await using var output = new FileStream(
            partial,
            resuming ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous);

        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);

        var buffer = new byte[BufferSize];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // The limiter is charged before each write, so throughput stays capped per buffer of
            // up to 128 KiB.
            await limiter.WaitAsync(read, cancellationToken);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            onBytes(read);
        }
    }

    /// <summary>Stream a file through SHA-256 without loading it into memory.</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);

        byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken);
        // Lower-case hex, so the comparison with the manifest digest is an exact string match.
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>Network hiccups are worth retrying; a file the server no longer offers is not.</summary>
    private static bool IsTransient(Exception e) => e is
        (HttpRequestException or IOException or InvalidDataException or TaskCanceledException) and not FileNotFoundException;
}
