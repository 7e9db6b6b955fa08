namespace Brilalin.LordaZo.Shared.Helpers;

/// <summary>
/// Limite entre o layout normal e o compacto das telas que se adaptam ao espaço (livro de
/// receitas, ficha técnica).
/// </summary>
public static class ResponsiveBreakpoints
{
    public const double CompactWidth = 1280;
    public const double CompactHeight = 768;

    /// <summary>
    /// Compacto quando falta largura ou altura: uma área de 1366 por 728 (tela de 1366x768 com a
    /// barra de tarefas) já é compacta pela altura.
    /// </summary>
    public static bool IsCompact(double width, double height) =>
        width < CompactWidth || height < CompactHeight;
}
