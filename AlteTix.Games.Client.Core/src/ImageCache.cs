using System.Security.Cryptography;
using System.Text;

namespace AlteTix.Games.Client.Core;

/// <summary>
/// Keeps covers, screenshots and icons on disk: each address is fetched once, then served from the
/// folder.
/// </summary>
public sealed class ImageCache
{
    private readonly HttpClient http;
    private readonly string folder;

    public ImageCache(HttpClient http, string folder)
    {
        this.http = http;
        this.folder = folder;
    }

    /// <summary>
    /// The full local path of the image, or null for no address or a failed fetch. A relative
    /// address resolves against the client's base address.
    /// </summary>
    public async Task<string?> GetAsync(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return null;

        try
        {
            var address = new Uri(http.BaseAddress!, url);
            // The file is named by the address's hash, keeping its extension for the image decoder.
            var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(address.AbsoluteUri)))
                       + Path.GetExtension(address.AbsolutePath);
            var path = Path.Combine(folder, name);
            if (File.Exists(path))
                return path;

            var bytes = await http.GetByteArrayAsync(address);
            Directory.CreateDirectory(folder);
            // Written beside the target and moved, so a half-written image is never served.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes);
            File.Move(temp, path, overwrite: true);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or UriFormatException)
        {
            return null;
        }
    }
}
