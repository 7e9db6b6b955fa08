/*
 * Keeps scanner preferences on disk as JSON encrypted with DPAPI for the current Windows user.
 * Save rewrites the whole file. LoadOrDefault always returns an object, using a default
 * ScannerPreferences when nothing valid can be read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Preferences;

namespace Brilalin.LordaZo.Infrastructure;

public class ScannerPreferencesStorage
{
    private readonly string _storageFile;

    public ScannerPreferencesStorage()
    {
        _storageFile = AppPaths.ScannerPreferencesFile;
    }

    /// <summary>
    /// Creates the parent directory eagerly for the given path. When the path has no directory
    /// part, such as a bare file name, this step is skipped.
    /// </summary>
    public ScannerPreferencesStorage(string filePath)
    {
        _storageFile = filePath;
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public void Save(ScannerPreferences preferences)
    {
        var json = JsonSerializer.Serialize(preferences);
        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json),
            null,
            DataProtectionScope.CurrentUser
        );
        var dir = Path.GetDirectoryName(_storageFile);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(_storageFile, encrypted);
    }

    public ScannerPreferences LoadOrDefault()
    {
        if (!File.Exists(_storageFile))
        {
            return new ScannerPreferences();
        }

        // Any failure to read, decrypt or parse is treated like a missing file and falls back to
        // defaults, leaving the file untouched.
        try
        {
            var encrypted = File.ReadAllBytes(_storageFile);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            return JsonSerializer.Deserialize<ScannerPreferences>(json) ?? new ScannerPreferences();
        }
        catch
        {
            return new ScannerPreferences();
        }
    }
}
