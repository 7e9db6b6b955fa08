namespace Brilalin.LordaZo.Core.Models.Auth;

/// <summary>
/// Features gateadas por role. Cada valor descreve uma ação operacional do PDV,
/// não a tela onde ela aparece — assim o mesmo gate vale tanto se a opção estiver
/// no menu Config quanto num atalho qualquer.
/// </summary>
public enum PermissionFeature
{
    /// <summary>Acesso ao app após autenticação.</summary>
    Login,
    /// <summary>Vincular terminal e escolher caixa.</summary>
    TerminalSetup,
    /// <summary>Operar o próprio caixa (vender, pagar, sangria/suprimento do próprio caixa).</summary>
    CashRegisterOwnOperate,
    /// <summary>Criar nova venda / pedido.</summary>
    OrderCreate,
    /// <summary>Cancelar venda aberta — exige autenticação de líder (Leader+) como sobreaprovação.</summary>
    OrderCancel,
    /// <summary>Emitir pagamento de venda.</summary>
    Payment,
    /// <summary>Acessar o histórico de vendas (Relatórios — Vendas Finalizadas).</summary>
    SalesHistory,
    /// <summary>Visualizar a receita monetária do dia nos relatórios (restrito a Líder+ no menu Governaça).</summary>
    SalesRevenueView,
    /// <summary>Visualizar o log de eventos do outbox (Relatórios — Eventos do PDV).</summary>
    EventLog,
    /// <summary>Configurar impressora térmica.</summary>
    PrinterSetup,
    /// <summary>Menu Governaça — área de gestão (sangria/suprimento/resumo do caixa, estornos) sob autorização de Leader+.</summary>
    LeaderArea,
    /// <summary>Abrir a Configuração Central (configurações do caixa) sem autorização.</summary>
    AdminPanel,
    /// <summary>Disparar sync manual de catálogo/eventos.</summary>
    Sync,
}
