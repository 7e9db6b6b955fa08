using System.IO;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Log DIRETO e síncrono do caminho de inicialização, para diagnosticar falhas que
/// acontecem ANTES do logging da host estar de pé (ex.: STATUS_ACCESS_DENIED do app
/// hostfxr, que escrevia policycache.dat dentro da árvore somente-leitura do bundle).
/// </summary>
internal static class StartupLog
{
    /// <summary>
    /// Serializes writers so lines from different threads don't interleave within the file.
    /// </summary>
    private static readonly object Gate = new();

    private static string LogPath => AppPaths.StartupLogFile;

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // Uses local time with milliseconds so entries can be lined up against other logs
                // on the same machine.
                File.AppendAllText(
                    LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Log de diagnóstico nunca derruba a inicialização.
        }
    }
}
