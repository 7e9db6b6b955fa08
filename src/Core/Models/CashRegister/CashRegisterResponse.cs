/*
 * Totals cash withdrawals and supplies for a register, either from API movement responses or from
 * locally stored events with JSON payloads. Both paths reduce their input to (type, amount) pairs
 * and hand them to the shared Sum, which sorts them by CashMovementType.
 */
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;

namespace Brilalin.LordaZo.Core.Models.CashRegister;

public sealed record CashMovementSummary(
    int WithdrawalCount,
    decimal WithdrawalTotal,
    int SupplyCount,
    decimal SupplyTotal)
{
    public static readonly CashMovementSummary Empty = new(0, 0m, 0, 0m);

    /// <summary>
    /// Case-insensitive binding lets payload property names in any casing map onto the payload
    /// record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Soma da API. Devolve zeros quando <paramref name="movements"/> é vazio.</summary>
    public static CashMovementSummary FromResponses(
        IEnumerable<CashMovementResponse> movements)
    {
        return Sum(movements
            // Cancelada pelo líder: fica no histórico mas não entra em saldo/totais.
            .Where(m => m.VoidedAt is null)
            .Select(m => (m.Type, m.Amount)));
    }

    /// <summary>Espelho local: soma os eventos <c>CashMovementRecorded</c> do operador.</summary>
    public static CashMovementSummary FromLocalEvents(
        IEnumerable<LocalEvent> events)
    {
        var parsed = new List<(string Type, decimal Amount)>();
        foreach (var e in events)
        {
            // The event type check is exact and case-sensitive, so other events and differently
            // cased names are skipped.
            if (e.EventType != "CashMovementRecorded") continue;
            try
            {
                // A literal JSON null yields null and is skipped; unparseable payloads land in the
                // catch, so one bad event never fails the whole summary.
                var p = JsonSerializer.Deserialize<CashMovementRecordedEventPayload>(e.Payload, JsonOptions);
                if (p is not null) parsed.Add((p.Type, p.Amount));
            }
            catch (JsonException) { /* payload ilegível — ignora */ }
        }
        return Sum(parsed);
    }

    private static CashMovementSummary Sum(IEnumerable<(string Type, decimal Amount)> movements)
    {
        // Materialized once so the source is enumerated a single time across both filters.
        var list = movements.ToList();
        var withdrawals = list
            .Where(m => IsType(m.Type, CashMovementType.Withdrawal))
            .ToList();
        var supplies = list
            .Where(m => IsType(m.Type, CashMovementType.Supply))
            .ToList();

        return new CashMovementSummary(
            WithdrawalCount: withdrawals.Count,
            WithdrawalTotal: withdrawals.Sum(m => m.Amount),
            SupplyCount: supplies.Count,
            SupplyTotal: supplies.Sum(m => m.Amount));
    }

    /// <summary>
    /// Matching ignores case, so "supply" counts as Supply; a name that fails to parse counts
    /// toward neither total.
    /// </summary>
    private static bool IsType(string name, CashMovementType type) =>
        Enum.TryParse<CashMovementType>(name, ignoreCase: true, out var t) && t == type;
}

/// <summary>
/// Caixa do estabelecimento, com o estado do turno e o valor inicial em dinheiro.
/// </summary>
public record CashRegisterResponse(
    Guid Id,
    Guid StoreId,
    Guid? PosTerminalId,
    Guid OwnerId,
    string Status,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal InitialCashAmount,
    string InitialCashCurrency);
