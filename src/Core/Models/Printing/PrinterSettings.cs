namespace Brilalin.LordaZo.Core.Models.Printing;

public class PrinterSettings
{
    public string ConnectionType { get; set; } = "None";
    public string? ConnectionString { get; set; }
    public string PaperWidth { get; set; } = "Mm80";
    public bool KitchenTicketEnabled { get; set; }
    public bool FiscalReceiptEnabled { get; set; }
    /// <summary>
    /// Any value other than exactly "None" counts as configured, even an empty string.
    /// </summary>
    public bool IsConfigured => ConnectionType != "None";

    /// <summary>
    /// Quantos caracteres cabem por linha do papel selecionado. Bobina de 80 mm aceita ~48 caracteres
    /// na fonte padrão; 58 mm aceita ~32.
    /// </summary>
    public int ColumnCount => PaperWidth == "Mm58" ? 32 : 48;
}
