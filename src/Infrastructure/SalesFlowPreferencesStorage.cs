/*
 * Stores sales-flow preferences as DPAPI-encrypted JSON tied to the current Windows user.
 * LoadOrDefault never fails: a missing, undecryptable or unparsable file yields a fresh default
 * SalesFlowPreferences.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Preferences;

namespace Brilalin.LordaZo.Infrastructure;

public class SalesFlowPreferencesStorage
{
    private readonly string _storageFile;

    public SalesFlowPreferencesStorage()
    {
        _storageFile = AppPaths.SalesFlowPreferencesFile;
    }

    public SalesFlowPreferencesStorage(string filePath)
    {
        _storageFile = filePath;
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// Each save overwrites the whole file. The directory is created here because the parameterless
    /// constructor does not create it.
    /// </summary>
    public void Save(SalesFlowPreferences preferences)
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

    public SalesFlowPreferences LoadOrDefault()
    {
        if (!File.Exists(_storageFile))
        {
            return new SalesFlowPreferences();
        }

        try
        {
            var encrypted = File.ReadAllBytes(_storageFile);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<SalesFlowPreferences>(json) ?? new SalesFlowPreferences();
        }
        catch
        {
            // Decryption and parse failures are swallowed and the bad file stays in place until
            // the next Save replaces it.
            return new SalesFlowPreferences();
        }
    }
}
