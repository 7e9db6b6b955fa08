using Microsoft.Win32;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Diagnóstico do Controle Inteligente de Aplicativos ("Smart App Control") do Windows 11.
///
/// O SAC é uma diretiva da BASE DO ESTADO: quando está "Enforced", bloqueia na confiança
/// (o loader/kernel-driver, ainda em modo de usuário) qualquer módulo sem reputação de
/// mercado, e o erro é SILENCIOSO — o log mostra "parado... aguardando 1ª linha" e ponto.
/// Desligar é IRREVERSÍVEL sem reinstalar o Windows 11:
/// o app NUNCA muda a configuração, só diagnostica e orienta o operador.
/// </summary>

/// <summary>
/// Reads the Smart App Control state from the registry and never writes it.
/// </summary>
internal static class SmartAppControl
{
    private const string PolicyKey = @"SYSTEM\CurrentControlSet\Control\CI\Policy";
    private const string PolicyValue = "VerifiedAndReputablePolicyState";

    public static SmartAppControlState GetState()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
            // A missing key, or a value that isn't a DWORD, means the feature isn't present on
            // this Windows.
            if (key?.GetValue(PolicyValue) is not int raw)
                return SmartAppControlState.Unavailable;

            // Raw values map 0 to Off, 1 to Enforced and 2 to Evaluation; any other number is
            // reported as Unknown.
            return raw switch
            {
                0 => SmartAppControlState.Off,
                1 => SmartAppControlState.Enforced,
                2 => SmartAppControlState.Evaluation,
                _ => SmartAppControlState.Unknown,
            };
        }
        catch
        {
            return SmartAppControlState.Unknown;
        }
    }

    public static readonly string OperatorGuidance =
        "O Controle Inteligente de Aplicativos do Windows está ATIVADO nesta máquina e está bloqueando " +
        "componentes do " + BrandInfo.Current.DisplayName + ".\n\n" +
        "Para resolver:\n" +
        "1. Segurança do Windows → Controle de aplicativos e navegador\n" +
        "2. Controle inteligente de aplicativos → Configurações\n" +
        "3. Marcar \"Desativado\" e confirmar\n" +
        "4. Reiniciar a máquina\n\n" +
        "Atenção: desativar é permanente (só volta reinstalando o Windows). Acione o suporte antes de prosseguir.";
}
