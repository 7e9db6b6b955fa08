namespace Brilalin.LordaZo.Core.Models.CashRegister;

/// <summary>
/// Motivos registrados em sangria/suprimento — fixos para manter os relatórios analíticos
/// coerentes (não viram texto livre espalhado pelo cupom). Todo lançamento aberto exige um motivo.
/// Ordem importa: agrupado como sangria primeiro (0–4), depois suprimento (5–7).
/// </summary>
public enum CashMovementReason
{
    /// <summary>Sangria: compra de mercadoria/estoque.</summary>
    StockPurchase = 0,
    /// <summary>Sangria: retirada do dono/sócio.</summary>
    OwnerWithdrawal = 1,
    /// <summary>Sangria: depósito no cofre/banco.</summary>
    SafeDeposit = 2,
    /// <summary>Sangria: pagamento de despesa (aluguel, serviço, etc.).</summary>
    ExpensePayment = 3,
    /// <summary>Sangria: outro motivo.</summary>
    WithdrawalOther = 4,
    /// <summary>Suprimento: fundo de troco inicial.</summary>
    ChangeFund = 5,
    /// <summary>Suprimento: troco recebido de compras anteriores.</summary>
    PurchaseChange = 6,
    /// <summary>Suprimento: outro motivo.</summary>
    SupplyOther = 7,
    /// <summary>Sangria: devolução/estorno ao cliente.</summary>
    CustomerRefund = 8,
}
