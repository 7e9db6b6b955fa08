namespace Brilalin.LordaZo.Core.Kitchen;

/// <summary>Nível de elapsed do cronômetro da visão Pedidos — mapeado para a cor do cabeçalho do card.</summary>
public enum KitchenElapsedLevel
{
    /// <summary>
    /// Ok, Warn and Late are ordered from least to most overdue.
    /// </summary>
    Ok,
    Warn,
    Late,
}
