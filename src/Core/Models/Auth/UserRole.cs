namespace Brilalin.LordaZo.Core.Models.Auth;

/// <summary>
/// Roles locais do PDV. Valores batem com a API (v1.28.0): Operator=10, Leader=20,
/// Manager=30, Admin=50, System=100 — JWTs criados antes da migração que ficaram com
/// Admin=1/Manager=2 não dão match e o acesso cai como Unknown.
/// </summary>
public enum UserRole
{
    Unknown = 0,
    /// <summary>Operador de caixa/PDV — opera venda, pagamento, lançamento, fechamento.</summary>
    Operator = 10,
    /// <summary>Líder de loja — tudo do operador + override (Histórico/Config Caixa/Tentativas), cancelamento de venda. Sem Governança/Master.</summary>
    Leader = 20,
    /// <summary>Filial Master/Primária — Operador + Histórico + Config. Caixa + cancelamento.</summary>
    Manager = 30,
    /// <summary>Gerente é o mesmo nível de Manager: o mínimo para configurar o terminal.</summary>
    Gerente = Manager,
    /// <summary>
    /// Values leave gaps, so rank comparisons use numeric order, e.g. Leader (20) is at least
    /// Operator (10).
    /// </summary>
    Admin = 50,
    System = 100,
}
