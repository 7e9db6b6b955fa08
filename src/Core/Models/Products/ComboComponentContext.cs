namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Identifica UMA escolha dentro de uma composição — o combo em si e qual de
/// seus produtos está sendo configurado agora. A tela exibe
/// <see cref="DisplayText"/> ("<c>Combo Acarajé - Produto 1 de 2</c>").
/// </summary>
public sealed record ComboComponentContext(string ComboName, int StepNumber, int StepCount)
{
    /// <summary>
    /// Texto exibido — "<c>{ComboName} - Produto {StepNumber} de {StepCount}</c>"
    /// quando o total de produtos do combo é conhecido; só o nome do combo se
    /// <see cref="StepCount"/> não foi informado (0).
    /// </summary>
    public string DisplayText => StepCount > 0
        ? $"{ComboName} - Produto {StepNumber} de {StepCount}"
        : ComboName;
}
