using System;
using System.Collections.Generic;

namespace Brilalin.LordaZo.Core.Models.TableOrdering;
/// <summary>
/// Representa o vínculo entre a mesa (TableTab) e o(s) pedido(s) fechado(s).
/// Uma mesa pode gerar múltiplos pedidos:
/// - Cliente pediu tudo junto: 1 TableTab → 1 Order
/// - Cliente pediu por etapas: 1 TableTab → N Orders (primeiro pedido, depois sobremesa, etc.)
/// O sale_number é preservado no Order para continuidade da numeração diária.
/// </summary>
public sealed record TableSaleLink(
    Guid TableTabId,
    int TableNumber,
    IReadOnlyList<Guid> TableOrderIds  // lista de order_ids gerados da mesa
);
