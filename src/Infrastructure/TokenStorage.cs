/*
 * Keeps the access token, refresh token and expiry together as one DPAPI-encrypted JSON record for
 * the current Windows user. LoadTokens returns three nulls when there is no usable data, and it
 * deletes a file that cannot be decrypted or parsed. HasValidToken builds on LoadTokens to check
 * for an unexpired access token.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brilalin.LordaZo.Infrastructure;

public class TokenStorage
{
    private readonly string _filePath;

    public TokenStorage()
    {
        Directory.CreateDirectory(AppPaths.RoamingRoot);
        _filePath = AppPaths.TokensFile;
    }

    public TokenStorage(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        _filePath = filePath;
    }

    /// <summary>
    /// Each save replaces the whole file and creates no directories; the constructors are what
    /// create them.
    /// </summary>
    public void SaveTokens(string accessToken, string refreshToken, DateTime expiresAt)
    {
        var data = new TokenData(accessToken, refreshToken, expiresAt);
        var json = JsonSerializer.Serialize(data);
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser
        );
        File.WriteAllBytes(_filePath, encrypted);
    }

    public (string? AccessToken, string? RefreshToken, DateTime? ExpiresAt) LoadTokens()
    {
        if (!File.Exists(_filePath))
        {
            return (null, null, null);
        }

        try
        {
            var encrypted = File.ReadAllBytes(_filePath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            var data = JsonSerializer.Deserialize<TokenData>(json);

            if (data == null)
            {
                return (null, null, null);
            }

            return (data.AccessToken, data.RefreshToken, data.ExpiresAt);
        }
        catch
        {
            // An unreadable file is deleted, so later calls see no tokens instead of failing
            // again.
            Clear();
            return (null, null, null);
        }
    }

    public void Clear()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }

    public bool HasValidToken()
    {
        var (token, _, expiresAt) = LoadTokens();
        // Expiry is compared with UtcNow, so expiresAt should be passed in UTC. For example, a
        // token saved with 12:00 UTC counts as invalid from 12:00 UTC onward.
        return !string.IsNullOrEmpty(token) && expiresAt.HasValue && expiresAt.Value > DateTime.UtcNow;
    }

    private record TokenData(string AccessToken, string RefreshToken, DateTime ExpiresAt);
}
