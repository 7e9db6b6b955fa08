using System.IO;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Log estruturado do motor de auto-atualização (trilha para suporte).
/// Complementa startup.log: cada verificação e cada aplicação ficam
/// rastreáveis aqui.
/// </summary>
internal static class UpdateLog
{
    /// <summary>
    /// Separate lock from StartupLog because the two write to different files.
    /// </summary>
    private static readonly object Gate = new();

    private static string LogPath => AppPaths.UpdateLogFile;

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                File.AppendAllText(
                    LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Log best-effort; nunca derruba o fluxo de atualização.
        }
    }
}
