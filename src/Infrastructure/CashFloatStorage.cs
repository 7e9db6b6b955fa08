using System.IO;
using System.Text.Json;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Fundo de troco deixado no último fechamento, sugerido na próxima abertura. JSON simples, sem
/// criptografia, como as abas abertas.
/// </summary>
public class CashFloatStorage
{
    private readonly string _storageFile;

    public CashFloatStorage()
        : this(AppPaths.CashFloatFile)
    {
    }

    public CashFloatStorage(string filePath)
    {
        _storageFile = filePath;
    }

    public void Save(decimal amount)
    {
        try
        {
            var dir = Path.GetDirectoryName(_storageFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_storageFile, JsonSerializer.Serialize(amount));
        }
        catch (Exception)
        {
            // Best effort: é só uma sugestão; falha de escrita não deve interromper o fechamento.
        }
    }

    /// <summary>
    /// Null when nothing was saved or the file can't be parsed.
    /// </summary>
    public decimal? Load()
    {
        try
        {
            return File.Exists(_storageFile) ? JsonSerializer.Deserialize<decimal>(File.ReadAllText(_storageFile)) : null;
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
