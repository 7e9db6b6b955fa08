namespace Brilalin.LordaZo.Core.Models.Preferences;

/// <summary>Configurações do leitor de código de barras. Guardadas na mesma máquina que o leitor está plugado.</summary>
public class ScannerPreferences
{
    /// <summary>Quando ligado, leituras entram na venda imediatamente.</summary>
    public bool AddDirectlyToCart { get; set; } = true;

    /// <summary>Toca um som curto quando o código lido não corresponde a nenhum produto.</summary>
    public bool BeepOnNotFound { get; set; } = true;

    /// <summary>
    /// Liga ou desliga o reconhecimento de leituras do leitor de código de barras.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Abaixo disto um Enter é digitação humana, nunca uma leitura.
    /// </summary>
    public int MinCodeLength { get; set; } = 4;

    /// <summary>
    /// Quanto tempo uma rajada de teclas pode ficar parada antes de contar como digitação humana.
    /// </summary>
    public int InterKeyTimeoutMs { get; set; } = 40;
}
