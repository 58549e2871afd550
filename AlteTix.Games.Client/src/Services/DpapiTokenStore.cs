using System.IO;
using System.Security.Cryptography;
using System.Text;
using AlteTix.Games.Client.Core;
using AlteTix.Games.Client.Core.Auth;

namespace AlteTix.Games.Client.Services;

/// <summary>
/// Keeps the refresh token in a file under the data folder, protected with DPAPI for the current
/// Windows user, so another account on the PC cannot read it.
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    private static string TokenFile => Path.Combine(ClientPaths.DataFolder, "refresh-token.bin");

    public async Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(TokenFile, cancellationToken);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Missing or unreadable: there is nothing to restore, and signing in again is the remedy.
            return null;
        }
    }

    public async Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(ClientPaths.DataFolder);
        var temp = TokenFile + ".tmp";
        await File.WriteAllBytesAsync(
            temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), null, DataProtectionScope.CurrentUser), cancellationToken);
        File.Move(temp, TokenFile, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(TokenFile))
            File.Delete(TokenFile);
        return Task.CompletedTask;
    }
}
