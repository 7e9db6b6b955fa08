/*
 * Plain data carriers for table ordering, with no logic beyond one status check. A tab for a table
 * holds its rounds, each round holds its item lines, and each item keeps its menu choices as a
 * JSON string. TableItemSelectionDto extends the menu selection with combo components for
 * System.Text.Json, and BillTableTabResultDto reports the outcome of billing a tab.
 */
using System;
using System.Collections.Generic;
using Brilalin.LordaZo.Core.Models.Delivery;

namespace Brilalin.LordaZo.Core.Models.TableOrdering
{
    /// <summary>
    /// ItemsTotal is stored as given and is not computed here from Orders.
    /// </summary>
    public class TableTabDto
    {
        public Guid TabId { get; set; }
        public Guid StoreId { get; set; }
        public int TableNumber { get; set; }
        public Guid PosTerminalId { get; set; }
        public Guid CashRegisterId { get; set; }
        /// <summary>
        /// Status is a free string; this class defines no status constants of its own.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public DateTime OpenedAt { get; set; }
        public DateTime? LastOrderAt { get; set; }
        public decimal ItemsTotal { get; set; }
        public List<TableOrderDto> Orders { get; set; } = [];
    }

    public class TableOrderDto
    {
        /// <summary>
        /// Round status values; IsSent ignores case, so a status of "sent" also counts as sent.
        /// </summary>
        public const string StatusSent = "Sent";
        public const string StatusBilled = "Billed";
        public const string StatusCancelled = "Cancelled";

        public Guid OrderId { get; set; }
        public Guid TabId { get; set; }
        public int TableNumber { get; set; }
        public Guid PosTerminalId { get; set; }
        public string Status { get; set; } = string.Empty;
        public List<TableOrderItemDto> Items { get; set; } = [];
        public string? Note { get; set; }
        public decimal ItemsTotal { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? AcknowledgedAt { get; set; }
        public Guid? SaleOrderId { get; set; }

        /// Whether the round's status is "Sent", compared case-insensitively.
        public bool IsSent => string.Equals(Status, StatusSent, StringComparison.OrdinalIgnoreCase);
    }

    public class TableOrderItemDto
    {
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// LineTotal is stored separately from Quantity and UnitPrice; nothing here keeps them
        /// consistent.
        /// </summary>
        public decimal LineTotal { get; set; }
        /// <summary>
        /// Defaults to "{}", an empty JSON object, so a new item carries valid JSON rather than an
        /// empty string.
        /// </summary>
        public string SelectionJson { get; set; } = "{}";
        public string? Summary { get; set; }
        public string? Note { get; set; }
    }

    public class TableItemSelectionDto : MenuItemSelectionDto
    {
        /// <summary>
        /// Explicit property names fix the camelCase JSON keys whatever naming policy the
        /// serializer uses.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("comboComponents")]
        public List<TableComboComponentSelectionDto>? ComboComponents { get; set; }
    }

    public class TableComboComponentSelectionDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("comboItemId")]
        public Guid ComboItemId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("finishedProductId")]
        public Guid FinishedProductId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("quantity")]
        public int Quantity { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("variation")]
        public MenuVariationSelectionDto? Variation { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("addons")]
        public List<MenuAddonSelectionDto>? Addons { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("componentName")]
        public string? ComponentName { get; set; }
    }

    /// <summary>
    /// BilledOrderCount and RemainingOrderCount let a caller see whether billing left rounds still
    /// open.
    /// </summary>
    public class BillTableTabResultDto
    {
        public Guid TabId { get; set; }
        public string Status { get; set; } = string.Empty;
        public int BilledOrderCount { get; set; }
        public int RemainingOrderCount { get; set; }
    }
}
