using System.Runtime.InteropServices;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Mantém a tela e a máquina acordadas enquanto o display da cozinha está aberto, pela API de
/// energia do Windows. O estado vale para a thread que chama, então Enable e Disable rodam na
/// mesma thread (a da UI). Fora do Windows não faz nada.
/// </summary>
internal static class DisplayKeepAwake
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    public static void Enable() => Set(EsContinuous | EsSystemRequired | EsDisplayRequired);

    /// <summary>Devolve ao Windows o controle de desligar a tela e suspender.</summary>
    public static void Disable() => Set(EsContinuous);

    private static void Set(uint flags)
    {
        if (OperatingSystem.IsWindows())
            SetThreadExecutionState(flags);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
