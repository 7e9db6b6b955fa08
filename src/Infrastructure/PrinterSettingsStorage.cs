/*
 * Persists printer settings as JSON encrypted with Windows DPAPI in current-user scope, so only
 * that Windows account can read them back. Load returns null when the file is missing or cannot be
 * decrypted or parsed, and Clear deletes the file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Infrastructure;

public class PrinterSettingsStorage
{
    private readonly string _storageFile;

    public PrinterSettingsStorage()
    {
        _storageFile = AppPaths.PrinterSettingsFile;
    }

    /// <summary>
    /// This constructor creates the target directory up front. Save creates it again anyway, so an
    /// instance built with the default path also works.
    /// </summary>
    public PrinterSettingsStorage(string filePath)
    {
        _storageFile = filePath;
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public void Save(PrinterSettings settings)
    {
        var json = JsonSerializer.Serialize(settings);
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

    public PrinterSettings? Load()
    {
        if (!File.Exists(_storageFile))
        {
            return null;
        }

        // A file written by another Windows user, a corrupt file, or JSON that doesn't fit the
        // model all end here as null.
        try
        {
            var encrypted = File.ReadAllBytes(_storageFile);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            return JsonSerializer.Deserialize<PrinterSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    public void Clear()
    {
        if (File.Exists(_storageFile))
        {
            File.Delete(_storageFile);
        }
    }
}
