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
        ProtectedJsonFile.Write(_storageFile, preferences);
    }

    /// <summary>
    /// Never returns null: a missing or unreadable file falls back to fresh defaults.
    /// </summary>
    public ImagePreferences LoadOrDefault() => ProtectedJsonFile.Read<ImagePreferences>(_storageFile) ?? new ImagePreferences();
}
