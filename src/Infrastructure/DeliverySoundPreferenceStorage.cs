using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Whether the delivery queue's alert sound is muted on this machine, kept encrypted per Windows
/// user like the other preferences.
/// </summary>
public class DeliverySoundPreferenceStorage
{
    private readonly string _storageFile;

    public DeliverySoundPreferenceStorage()
    {
        _storageFile = AppPaths.DeliverySoundPreferenceFile;
    }

    public DeliverySoundPreferenceStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void SaveMuted(bool muted)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(muted)), null, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(_storageFile);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(_storageFile, encrypted);
    }

    /// <summary>
    /// Not muted when nothing was saved or the file can't be read.
    /// </summary>
    public bool LoadMuted()
    {
        if (!File.Exists(_storageFile))
        {
            return false;
        }

        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_storageFile), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<bool>(Encoding.UTF8.GetString(decrypted));
        }
        catch
        {
            return false;
        }
    }
}
