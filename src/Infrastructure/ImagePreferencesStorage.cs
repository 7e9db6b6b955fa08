using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Preferences;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Image preferences, kept encrypted per Windows user like the printer settings.
/// </summary>
public class ImagePreferencesStorage
{
    private readonly string _storageFile;

    public ImagePreferencesStorage()
    {
        _storageFile = AppPaths.ImagePreferencesFile;
    }

    public ImagePreferencesStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void Save(ImagePreferences preferences)
    {
        var json = JsonSerializer.Serialize(preferences);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(_storageFile);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(_storageFile, encrypted);
    }

    /// <summary>
    /// Never returns null: a missing or unreadable file falls back to fresh defaults.
    /// </summary>
    public ImagePreferences LoadOrDefault()
    {
        if (!File.Exists(_storageFile))
        {
            return new ImagePreferences();
        }

        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_storageFile), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<ImagePreferences>(Encoding.UTF8.GetString(decrypted)) ?? new ImagePreferences();
        }
        catch
        {
            return new ImagePreferences();
        }
    }
}
