/*
 * Renders a SalesReceiptData into the bytes of a receipt: formatting commands from the static byte
 * arrays are interleaved with text lines, each encoded through PrinterCharsets for the chosen
 * charset. Sections are written in a fixed order: init and charset preamble, store header, title,
 * order info, items, totals, payments, footer, then feed and cut. Widths are measured in chars
 * against columns, not in encoded bytes.
 */
using System.IO;
using System.Text;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Exchanges;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services.Printing;

public static class SalesReceiptBuilder
{
    /// <summary>
    /// Registers the code-page provider once, before first use, so legacy code-page encodings can
    /// be resolved on .NET.
    /// </summary>
    static SalesReceiptBuilder() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static readonly byte[] INIT = { 0x1B, 0x40 };
    private static readonly byte[] CENTER = { 0x1B, 0x61, 0x01 };
    private static readonly byte[] LEFT = { 0x1B, 0x61, 0x00 };
    private static readonly byte[] RIGHT = { 0x1B, 0x61, 0x02 };
    private static readonly byte[] BOLD_ON = { 0x1B, 0x45, 0x01 };
    private static readonly byte[] BOLD_OFF = { 0x1B, 0x45, 0x00 };
    private static readonly byte[] DOUBLE_ON = { 0x1B, 0x21, 0x38 }; // double-height + double-width
    private static readonly byte[] DOUBLE_OFF = { 0x1B, 0x21, 0x00 };
    private static readonly byte[] CUT = { 0x1B, 0x6D };
    private static readonly byte[] FEED_3 = { 0x1B, 0x64, 0x03 };    // feed 3 lines

    /// <summary>
    /// Returns the whole receipt as one byte array and sends nothing to a device; columns is
    /// characters per line.
    /// </summary>
    public static byte[] Build(SalesReceiptData data, int columns = 48, PrinterCharset charset = PrinterCharset.Cp860)
    {
        using var ms = new MemoryStream();

        void Raw(byte[] bytes) => ms.Write(bytes, 0, bytes.Length);
        void Emit(string text) => Raw(PrinterCharsets.Encode(charset, text + "\n"));
        void Sep(char c = '-') => Emit(new string(c, columns));
        // "SUBTOTAL:" (9 chars) with an 8-char amount at 48 columns gets 31 spaces, exactly 48
        // wide; when they don't fit, one space joins them and the line exceeds columns.
        void AlignedLine(string left, string right)
        {
            int spaces = columns - left.Length - right.Length;
            Emit(spaces > 0 ? left + new string(' ', spaces) + right : left + " " + right);
        }

        // ── Initialize ──
        Raw(INIT);
        // Charset setup comes after INIT so the initialization does not undo it.
        Raw(PrinterCharsets.Preamble(charset));

        // ── Header: store info ──
        Raw(CENTER);
        Raw(BOLD_ON);
        Raw(DOUBLE_ON);
        Emit(BrandInfo.Current.ReceiptHeader(data.StoreName, columns));
        // Double size and bold end right after the brand header so the lines below print normally.
        Raw(DOUBLE_OFF);
        Raw(BOLD_OFF);

        if (!string.IsNullOrEmpty(data.Cnpj))
            Emit("CNPJ: " + FormatCnpj(data.Cnpj));
        if (!string.IsNullOrEmpty(data.IE))
            Emit("IE: " + data.IE);
        if (!string.IsNullOrEmpty(data.Address))
            Emit(data.Address);

        Sep('=');

        // ── Title ──
        Raw(BOLD_ON);
        Emit("COMPROVANTE DE VENDA");
        Emit("DOCUMENTO NÃO FISCAL");
        Raw(BOLD_OFF);

        Sep('=');

        // ── Order info ──
        Raw(LEFT);
        Emit("Pedido: #" + data.OrderNumber);
        Emit($"Data: {data.OrderDate:dd/MM/yyyy HH:mm}");
        if (!string.IsNullOrEmpty(data.CashierName))
            Emit("Caixa: " + data.CashierName);

        Sep();

        // ── Items ──
        foreach (var item in data.Items)
        {
            Raw(BOLD_ON);
            string name = item.ProductName;
            // Names longer than columns - 2 are cut: at 48 columns only the first 46 chars print.
            if (name.Length > columns - 2)
                name = name[..(columns - 2)];
            Emit(name);
            Raw(BOLD_OFF);

            // Quantity x UnitPrice          TotalPrice
            string left = $"  {item.Quantity}x";
            string unitPriceStr = FormatCurrency(item.UnitPrice);
            string totalStr = FormatCurrency(item.TotalPrice);
            string mid = left + "  " + unitPriceStr;
            // Quantity 2 gives "  2x" (4 chars); two spaces and an 8-char unit price make 14, so
            // an 8-char total gets 26 spaces and ends at column 48.
            int spaces = columns - mid.Length - totalStr.Length;
            if (spaces > 0)
                mid += new string(' ', spaces) + totalStr;
            else
                mid += " " + totalStr;
            Emit(mid);

            if (!string.IsNullOrEmpty(item.VariationText))
                Emit("  Variacao: " + item.VariationText);
            if (item.Addons is { Count: > 0 })
            {
                foreach (string addon in item.Addons)
                    Emit("  + " + addon);
            }
        }

        Sep();

        // ── Totals ──
        Raw(RIGHT);
        AlignedLine("SUBTOTAL:", FormatCurrency(data.SubTotal));

        // Discount and delivery fee lines appear only for positive amounts.
        if (data.TotalDiscount > 0)
            AlignedLine("DESCONTO:", "-" + FormatCurrency(data.TotalDiscount));

        if (data.DeliveryFee > 0)
            AlignedLine("TAXA ENTREGA:", FormatCurrency(data.DeliveryFee));

        Raw(BOLD_ON);
        // Total is printed as supplied, not recomputed from subtotal, discount and fee.
        AlignedLine("TOTAL:", FormatCurrency(data.Total));
        Raw(BOLD_OFF);

        Sep();

        // ── Payment ──
        Raw(LEFT);
        Emit("PAGAMENTO:");
        foreach (var payment in data.Payments)
        {
            // Crédito de troca: leitura do comprovante — operador + cliente
            // conferem o código e o saldo restante neste ticket.
            if (!string.IsNullOrEmpty(payment.StoreCreditCode))
            {
                // Store-credit payments print the lines from StoreCreditRules.ReceiptLines in
                // place of the usual method and amount line, which continue then skips.
                foreach (string line in StoreCreditRules.ReceiptLines(
                             payment.Method,
                             payment.StoreCreditCode,
                             payment.Amount,
                             payment.StoreCreditBalanceAfter,
                             payment.StoreCreditExpiresAt,
                             columns))
                    Emit(line);
                continue;
            }

            AlignedLine("  " + payment.Method, FormatCurrency(payment.Amount));
        }

        Sep();

        // ── Footer ──
        Raw(CENTER);
        Emit("Obrigado pela preferencia!");

        Sep('=');

        // ── Feed + Cut ──
        Raw(FEED_3);
        Raw(CUT);

        return ms.ToArray();
    }

    /// <summary>
    /// Only 14-char input is masked, e.g. "11222333000144" becomes "11.222.333/0001-44"; any other
    /// length, including an already punctuated value, prints unchanged.
    /// </summary>
    private static string FormatCnpj(string cnpj)
    {
        if (cnpj.Length == 14)
            return $"{cnpj[..2]}.{cnpj[2..5]}.{cnpj[5..8]}/{cnpj[8..12]}-{cnpj[12..]}";
        return cnpj;
    }

    /// <summary>
    /// N2 gives two decimals with the current culture's separators.
    /// </summary>
    private static string FormatCurrency(decimal value) => $"R$ {value:N2}";
}
