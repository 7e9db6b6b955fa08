using System.IO;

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
        ProtectedJsonFile.Write(_storageFile, binding);
    }

    /// <summary>
    /// Null when no terminal was bound or the file can't be decrypted or parsed.
    /// </summary>
    public TerminalBinding? LoadTerminal() => ProtectedJsonFile.Read<TerminalBinding>(_storageFile);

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
