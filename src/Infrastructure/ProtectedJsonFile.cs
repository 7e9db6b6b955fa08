using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// One value kept as JSON in a file encrypted with DPAPI for the current Windows user: the form
/// that the storages of this folder keep their values in.
/// </summary>
internal static class ProtectedJsonFile
{
    public static void Write<T>(string path, T value)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), null, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(path, encrypted);
    }

    /// <summary>
    /// default(T) when the file is missing or can't be decrypted or parsed.
    /// </summary>
    public static T? Read<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(decrypted));
        }
        catch
        {
            return default;
        }
    }
}
