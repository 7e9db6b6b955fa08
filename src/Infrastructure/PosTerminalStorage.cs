using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Vínculo deste computador com um terminal e sua loja, criptografado com DPAPI para o usuário
/// atual do Windows.
/// </summary>
public class PosTerminalStorage
{
    private readonly string _storageFile;

    public PosTerminalStorage()
    {
        _storageFile = AppPaths.TerminalFile;
    }

    public PosTerminalStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void SaveTerminal(TerminalBinding binding)
    {
        var json = JsonSerializer.Serialize(binding);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        var dir = Path.GetDirectoryName(_storageFile);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(_storageFile, encrypted);
    }

    /// <summary>
    /// Null when no terminal was bound or the file can't be decrypted or parsed.
    /// </summary>
    public TerminalBinding? LoadTerminal()
    {
        if (!File.Exists(_storageFile))
        {
            return null;
        }

        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_storageFile), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TerminalBinding>(Encoding.UTF8.GetString(decrypted));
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

/// <summary>Terminal vinculado a este computador e a loja à qual ele pertence.</summary>
public record TerminalBinding(Guid TerminalId, Guid StoreId, string StoreName);
