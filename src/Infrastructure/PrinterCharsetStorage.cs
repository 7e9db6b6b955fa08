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
        ProtectedJsonFile.Write(_storageFile, charset);
    }

    /// <summary>
    /// A missing or unreadable file gives the default; a value no longer offered is normalized.
    /// </summary>
    public PrinterCharset LoadOrDefault() =>
        ProtectedJsonFile.Read<PrinterCharset?>(_storageFile) is { } charset ? PrinterCharsets.Normalize(charset) : PrinterCharsets.Default;
}
