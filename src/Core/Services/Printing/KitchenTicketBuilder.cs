using System.IO;
using System.Text;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Builds ESC/POS byte streams for kitchen tickets and customer bills.
/// Text is encoded with the configured printer charset.
/// </summary>
public static class KitchenTicketBuilder
{
    // ESC/POS command constants
    private static readonly byte[] INIT = { 0x1B, 0x40 };
    private static readonly byte[] CENTER = { 0x1B, 0x61, 0x01 };
    private static readonly byte[] LEFT = { 0x1B, 0x61, 0x00 };
    private static readonly byte[] BOLD_ON = { 0x1B, 0x45, 0x01 };
    private static readonly byte[] BOLD_OFF = { 0x1B, 0x45, 0x00 };
    private static readonly byte[] DOUBLE_ON = { 0x1B, 0x21, 0x38 }; // double width + height + bold
    /// <summary>
    /// ESC ! 0 clears double size and also the bold bit that ESC ! set.
    /// </summary>
    private static readonly byte[] DOUBLE_OFF = { 0x1B, 0x21, 0x00 };
    private static readonly byte[] CUT = { 0x1B, 0x6D };
    private static readonly byte[] FEED_3 = { 0x1B, 0x64, 0x03 };

    static KitchenTicketBuilder()
    {
        // Makes the legacy code pages available to the printer charsets.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static byte[] Build(KitchenTicketData data, int columns = 48,
        PrinterCharset charset = PrinterCharset.Cp860)
    {
        using var ms = new MemoryStream();

        Emit(INIT);
        // Select the printer code page used to encode the text.
        Emit(PrinterCharsets.Preamble(charset));

        Emit(CENTER);
        Emit(BOLD_ON);
        Emit(DOUBLE_ON);
        // Double width halves the characters per line, so the name is cut to columns / 2, for
        // example 24 on 48-column paper.
        Line(data.StoreName.Length > columns / 2 ? data.StoreName[..(columns / 2)] : data.StoreName);
        Emit(DOUBLE_OFF);
        Emit(BOLD_OFF);

        Dashes('=');

        Emit(BOLD_ON);
        // A null Bill selects the kitchen ticket; a non-null Bill selects the customer bill, which
        // adds prices and payments.
        if (data.Bill == null)
        {
            Line("COMANDA DE COZINHA");
        }
        else
        {
            Line("COMPROVANTE DE VENDA");
            Line("DOCUMENTO NÃO FISCAL");
        }
        Emit(BOLD_OFF);

        // Origin label: mesa / comanda / pedido — shown on its own so the
        // kitchen knows where the order goes.
        if (!string.IsNullOrWhiteSpace(data.OriginLabel))
        {
            Emit(BOLD_ON);
            Line(data.OriginLabel);
            Emit(BOLD_OFF);
        }

        if (!string.IsNullOrWhiteSpace(data.CustomerName))
        {
            Line(data.CustomerName);
        }

        if (!string.IsNullOrWhiteSpace(data.CustomerPhone))
        {
            Line("Tel: " + data.CustomerPhone);
        }

        Line("Pedido: #" + data.OrderNumber);
        Line($"Data: {data.OrderDate:dd/MM/yyyy HH:mm}");

        // Left alignment starts after the header; everything above it is centered.
        Emit(LEFT);
        Dashes('-');

        if (!string.IsNullOrWhiteSpace(data.DeliveryAddress))
        {
            Emit(BOLD_ON);
            Line("Entrega:");
            Emit(BOLD_OFF);
            foreach (var row in DanfeNfceBuilder.WrapWords(data.DeliveryAddress.Trim(), columns))
            {
                Line(row);
            }

            Dashes('-');
        }

        var isBill = data.Bill != null;

        // Kitchen tickets keep a compact layout; the customer bill aligns
        // every item's quantity, unit price and total in a column.
        var itemIndent = isBill ? "  " : "     ";
        var firstItem = true;
        foreach (var item in data.Items)
        {
            if (isBill && !firstItem)
            {
                // Bill items are separated by a blank line; kitchen tickets stay compact.
                Line(string.Empty);
            }

            firstItem = false;

            // Product name (prefixed with the quantity on kitchen tickets).
            Emit(BOLD_ON);
            if (isBill)
            {
                foreach (var row in DanfeNfceBuilder.WrapWords(item.ProductName, columns))
                {
                    Line(row);
                }
            }
            else
            {
                // On kitchen tickets the name is not wrapped, so long names wrap wherever the
                // printer breaks them.
                Line($" {item.Quantity}x  {item.ProductName}");
            }

            Emit(BOLD_OFF);

            // Bill lines: quantity x unit price on the left, line total on the right.
            if (isBill && item.LineTotal is { } billLineTotal)
            {
                // The unit price is derived from the line total and rounded to 2 places, so it may
                // not multiply back exactly: 10.00 / 3 prints "3x R$ 3,33" with a total of R$
                // 10,00. A quantity of 0 shows the whole total as the unit price.
                var unitPrice = item.Quantity > 0
                    ? Math.Round(billLineTotal / item.Quantity, 2)
                    : billLineTotal;
                RowLR($"  {item.Quantity}x  {FormatCurrency(unitPrice)}", FormatCurrency(billLineTotal));
            }

            if (!string.IsNullOrEmpty(item.VariationText))
            {
                Line(itemIndent + "Variacao: " + item.VariationText);
            }

            if (item.Addons is { Count: > 0 })
            {
                foreach (var addon in item.Addons)
                {
                    Line(itemIndent + "+ " + addon);
                }
            }

            if (item.ComboComponents is { Count: > 0 })
            {
                foreach (var component in item.ComboComponents)
                {
                    Line(itemIndent + "- " + component);
                }
            }

            if (item.DetailLines is { Count: > 0 })
            {
                foreach (var detail in item.DetailLines)
                {
                    Line(itemIndent + detail);
                }
            }

            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                Emit(BOLD_ON);
                Line(itemIndent + "Obs: " + item.Note);
                Emit(BOLD_OFF);
            }
        }

        // Bill totals block: subtotal (pre-discount), discount, delivery fee
        // and the grand total, followed by the payments.
        if (data.Bill is { } bill)
        {
            Dashes('-');
            // SUBTOTAL is ItemsTotal as given; the discount and fee lines only print when they are
            // positive.
            RowLR("SUBTOTAL:", FormatCurrency(bill.ItemsTotal));
            if (bill.Discount > 0m)
            {
                RowLR("DESCONTO:", "-" + FormatCurrency(bill.Discount));
            }

            if (bill.DeliveryFee > 0m)
            {
                RowLR("TAXA ENTREGA:", FormatCurrency(bill.DeliveryFee));
            }

            Emit(BOLD_ON);
            RowLR("TOTAL:", FormatCurrency(bill.Total));
            Emit(BOLD_OFF);

            Dashes('-');
            Line("PAGAMENTO:");
            foreach (var payment in bill.Payments)
            {
                RowLR("  " + payment.Description, FormatCurrency(payment.Amount));
                // Cash is paid at delivery: spell out what the courier must
                // bring (change for the informed bill, or exact cash), right
                // after the cash payment line.
                if (payment.IsCash && !payment.IsPrepaid)
                {
                    Emit(BOLD_ON);
                    // Change lines need both ChangeFor and a positive ChangeAmount; otherwise "Sem
                    // troco" is printed.
                    if (payment.ChangeFor is { } changeFor && payment.ChangeAmount > 0m)
                    {
                        Line("  Troco para " + FormatCurrency(changeFor));
                        Line("  Levar " + FormatCurrency(payment.ChangeAmount) + " de troco");
                    }
                    else
                    {
                        Line("  Sem troco");
                    }

                    Emit(BOLD_OFF);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(data.Notes))
        {
            Dashes('-');
            Emit(BOLD_ON);
            Line("Obs: " + data.Notes);
            Emit(BOLD_OFF);
        }

        Dashes('=');

        Emit(FEED_3);
        Emit(CUT);

        return ms.ToArray();

        void Emit(byte[] bytes) => ms.Write(bytes, 0, bytes.Length);

        void Line(string text) => Emit(PrinterCharsets.Encode(charset, text + "\n"));

        void Dashes(char c = '-') => Line(new string(c, columns));

        // Prints left-aligned text and right-aligned text padded to the paper width; long left text wraps on its own line.
        void RowLR(string left, string right)
        {
            // Example with 20 columns: "TOTAL:" and "R$ 5,00" give "TOTAL:" plus 7 spaces plus "R$
            // 5,00".
            if (left.Length + 1 + right.Length <= columns)
            {
                Line(left + new string(' ', columns - left.Length - right.Length) + right);
                return;
            }

            Line(left);
            // When the two parts do not fit together, the right part goes alone on the next line,
            // right-aligned.
            Line(right.PadLeft(columns));
        }
    }

    /// <summary>
    /// Formats a currency amount in pt-BR style (R$ 1.234,56) as shown on the
    /// customer bill.
    /// </summary>
    private static string FormatCurrency(decimal value)
        => "R$ " + value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
}
