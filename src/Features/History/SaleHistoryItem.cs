/*
 * A display model for one sale in the history list. It holds the order's sync state, item and
 * payment lists, cancellation flag and local fiscal document. Read-only properties turn these
 * values into labels, icons and action flags for the view. It is a plain class with no change
 * notification, so a bound view shows the values present when it reads them.
 */
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Brilalin.LordaZo.Features.History;

public class SaleHistoryItem
{
    public string OrderId { get; set; } = string.Empty;
    public DateTime OccurredAt { get; set; }
    public int ItemCount { get; set; }
    public decimal Total { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTime? SyncedAt { get; set; }
    public int RetryCount { get; set; }
    public string? LastErrorMessage { get; set; }
    public string ItemsSummary { get; set; } = string.Empty;
    public string PaymentSummary { get; set; } = string.Empty;
    public List<SaleOrderItem> OrderItems { get; set; } = [];
    public List<SalePayment> Payments { get; set; } = [];
    public bool IsCancelled { get; set; }
    public string? CancellationReason { get; set; }

    /// <summary>Payload completo do pedido — populado sob demanda para reimpressão.</summary>
    public OrderCreatedEventPayload? Payload { get; set; }

    /// <summary>
    /// Reprinting needs both a loaded Payload and a sale that is not cancelled, so a cancelled sale
    /// with a payload still returns false.
    /// </summary>
    public bool CanReprint => Payload != null && !IsCancelled;
    public bool IsNotCancelled => !IsCancelled;

    // ── Fiscal (NFC-e) ──────────────────────────────────────────────────────────

    public FiscalSaleStatus FiscalStatus { get; set; }
    /// <summary>
    /// The status text reads this document for the number and error message. If it is null,
    /// Authorized shows no number and Failed ends in an empty message after the colon.
    /// </summary>
    public LocalFiscalDocument? FiscalDocument { get; set; }
    /// <summary>
    /// Comparing with true turns a missing document into false rather than null.
    /// </summary>
    public bool CanPrintDanfe => FiscalDocument?.CanPrintDanfe == true;

    /// <summary>Texto explicativo curto da situação fiscal (ex.: "Autorizada", "Falhou").</summary>
    public string FiscalStatusText => FiscalStatus switch
    {
        FiscalSaleStatus.NotEmitted => "Venda sem emissão fiscal",
        FiscalSaleStatus.AwaitingSync => "Aguardando sincronização",
        FiscalSaleStatus.InProgress => "Emitindo NFC-e...",
        FiscalSaleStatus.Authorized => FiscalDocument?.Number is int number
            ? $"NFC-e {number} autorizada"
            : "NFC-e autorizada",
        FiscalSaleStatus.Cancelled => "NFC-e cancelada",
        FiscalSaleStatus.Failed => $"Falha na emissão: {FiscalDocument?.LastErrorMessage}",
        _ => string.Empty
    };

    /// <summary>Ícone discreto por status fiscal.</summary>
    public string FiscalStatusIcon => FiscalStatus switch
    {
        FiscalSaleStatus.NotEmitted => "—",
        FiscalSaleStatus.AwaitingSync => "🔄",
        FiscalSaleStatus.InProgress => "⏳",
        FiscalSaleStatus.Authorized => "🧾",
        FiscalSaleStatus.Cancelled => "🚫",
        FiscalSaleStatus.Failed => "⚠️",
        _ => string.Empty
    };

    /// <summary>
    /// Keeps only the first 8 characters, so "ABCDEFGH1234" shows as "ABCDEFGH". Ids of 8
    /// characters or fewer, including the empty default, are shown whole.
    /// </summary>
    public string ShortOrderId => OrderId.Length > 8 ? OrderId[..8] : OrderId;
    public string TimeFormatted => OccurredAt.ToString("HH:mm");
    /// <summary>
    /// In a .NET custom format, "/" is replaced by the current culture's date separator, and HH
    /// gives a 24-hour clock.
    /// </summary>
    public string DateFormatted => OccurredAt.ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Failed includes the retry count, so RetryCount 3 gives "Falhou (3x)". Any other enum value
    /// falls through to "Desconhecido".
    /// </summary>
    public string SyncStatusText => SyncStatus switch
    {
        SyncStatus.Synced => "Sincronizado",
        SyncStatus.Pending => "Pendente",
        SyncStatus.Failed => $"Falhou ({RetryCount}x)",
        _ => "Desconhecido"
    };

    /// <summary>
    /// Icons follow the same cases as the text above, and unmatched values show "❓".
    /// </summary>
    public string SyncStatusIcon => SyncStatus switch
    {
        SyncStatus.Synced => "✅",
        SyncStatus.Pending => "🔄",
        SyncStatus.Failed => "❌",
        _ => "❓"
    };
}
