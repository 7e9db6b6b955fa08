// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the library
// only when the build is not on Windows; on Windows the real package is used. It encrypts for real
// (AES-GCM) with a per-user key kept in a file under the user's profile that only that user can read.

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(LoadOrCreateKey(scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey(DataProtectionScope scope)
    {
        var folder = scope == DataProtectionScope.CurrentUser
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var keyFile = Path.Combine(folder, ".dpapi-standin", scope == DataProtectionScope.CurrentUser ? "user.key" : "machine.key");
        lock (KeyLock)
        {
            if (File.Exists(keyFile)) return File.ReadAllBytes(keyFile);
            var dir = Path.GetDirectoryName(keyFile)!;
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            // Off Windows the key file and its folder are created readable only by their owner in
            // both scopes, so LocalMachine data can be unprotected only by the account that
            // created machine.key, unlike Windows DPAPI, where any account on the machine can
            // unprotect it.
            var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(dir, mode | UnixFileMode.UserExecute);
                using var stream = new FileStream(keyFile, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = mode });
                stream.Write(key);
            }
            else
            {
                File.WriteAllBytes(keyFile, key);
            }
            return key;
        }
    }
}
