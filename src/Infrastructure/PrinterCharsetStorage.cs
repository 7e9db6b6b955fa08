using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Conjunto de caracteres escolhido para a impressora, criptografado por usuário do Windows como
/// as configurações da impressora.
/// </summary>
public class PrinterCharsetStorage
{
    private readonly string _storageFile;

    public PrinterCharsetStorage()
    {
        _storageFile = AppPaths.PrinterCharsetFile;
    }

    public PrinterCharsetStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void Save(PrinterCharset charset)
    {
        var json = JsonSerializer.Serialize(charset);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(_storageFile);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(_storageFile, encrypted);
    }

    /// <summary>
    /// A missing or unreadable file gives the default; a value no longer offered is normalized.
    /// </summary>
    public PrinterCharset LoadOrDefault()
    {
        if (!File.Exists(_storageFile))
        {
            return PrinterCharsets.Default;
        }

        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_storageFile), null, DataProtectionScope.CurrentUser);
            return PrinterCharsets.Normalize(JsonSerializer.Deserialize<PrinterCharset>(Encoding.UTF8.GetString(decrypted)));
        }
        catch
        {
            return PrinterCharsets.Default;
        }
    }
}
