/*
 * Turns a DanfeNfceData record into one ESC/POS byte array for a thermal receipt printer. Build
 * fills a single MemoryStream through its local Emit, Line and Dashes helpers. Every text line is
 * encoded with the chosen PrinterCharset. The order is fixed: reset and code page, emitente
 * header, status banners, item table, totals, payments, the consultation panel with the access key
 * and QR image, the authorization data, then feed and cut. The column count bounds all truncation,
 * justification and wrapping, and BuildQrCode turns the QR matrix into 24-dot raster bands.
 */
using System.IO;
using System.Text;
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Infrastructure;
using QRCoder;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Builds ESC/POS byte streams for the NFC-e printed receipt (DANFE NFC-e).
/// Layout: header with emitente data, item table, totals, the 44-digit
/// access key in groups of 4, the QR Code and the authorization data.
/// The QR Code is printed as an ESC * bit image.
/// </summary>
public static class DanfeNfceBuilder
{
    /// <summary>
    /// ESC @ resets printer modes, so bold or alignment left over from an earlier job does not leak
    /// into this receipt.
    /// </summary>
    private static readonly byte[] INIT = { 0x1B, 0x40 };
    private static readonly byte[] CENTER = { 0x1B, 0x61, 0x01 };
    private static readonly byte[] LEFT = { 0x1B, 0x61, 0x00 };
    private static readonly byte[] BOLD_ON = { 0x1B, 0x45, 0x01 };
    private static readonly byte[] BOLD_OFF = { 0x1B, 0x45, 0x00 };
    private static readonly byte[] CUT = { 0x1B, 0x6D };
    /// <summary>
    /// ESC d 3 feeds three lines before the cut command that follows it.
    /// </summary>
    private static readonly byte[] FEED_3 = { 0x1B, 0x64, 0x03 };
    /// <summary>
    /// Used as the ESC 3 line spacing in BuildQrCode, so that each 24-dot image band sits directly
    /// on the previous one with no white gap.
    /// </summary>
    private const byte BandFeed = 24;

    /// <summary>
    /// A static constructor runs once, before the first Build call, so the code-page encodings are
    /// registered before any text is encoded.
    /// </summary>
    static DanfeNfceBuilder()
    {
        // Makes the legacy code pages available to the printer charsets.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Builds the DANFE NFC-e bytes for the given paper width and printer charset.
    /// </summary>
    public static byte[] Build(DanfeNfceData data, int columns = 48,
        PrinterCharset charset = PrinterCharset.Cp860)
    {
        using var ms = new MemoryStream();
        var sale = data.Sale;

        // The reset goes before the charset preamble; sent afterwards, it would undo the code page
        // setup the preamble makes.
        Emit(INIT);
        // Select the printer code page used to encode the text.
        Emit(PrinterCharsets.Preamble(charset));
        Emit(CENTER);
        // Bold covers only the store name, which falls back to the brand display name in upper
        // case when blank and is cut to one row.
        Emit(BOLD_ON);
        // DANFE NFC-e leads with the emitente name.
        Line(Truncate(string.IsNullOrWhiteSpace(sale.StoreName)
            ? BrandInfo.Current.DisplayName.ToUpperInvariant()
            : sale.StoreName, columns));
        Emit(BOLD_OFF);
        if (!string.IsNullOrWhiteSpace(sale.Cnpj))
        {
            // FormatCnpj reformats exactly 14 digits, e.g. 12345678000190 becomes
            // 12.345.678/0001-90; any other digit count is printed as given.
            Line("CNPJ: " + FormatCnpj(sale.Cnpj));
        }

        if (!string.IsNullOrWhiteSpace(sale.IE))
        {
            Line("IE: " + sale.IE);
        }

        if (!string.IsNullOrWhiteSpace(sale.Address))
        {
            // Wrap splits by character count, so the address can break in the middle of a word.
            foreach (var row in Wrap(sale.Address, columns))
            {
                Line(row);
            }
        }

        Dashes('=');
        Emit(BOLD_ON);
        Line("DANFE NFC-e");
        Emit(BOLD_OFF);
        // WrapWords breaks the long title between words, which matters on narrow paper where it
        // does not fit on one row.
        foreach (var row in WrapWords("Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica", columns))
        {
            Line(row);
        }

        // Emissao em homologacao (ambiente=2) sai com a faixa
        // "SEM VALOR FISCAL" no DANFE.
        if (data.Environment == 2)
        {
            // The homologation, contingency and cancellation banners are checked independently, so
            // several can print in a row, each preceded by a dashed rule.
            Dashes('-');
            Emit(BOLD_ON);
            foreach (var row in WrapWords("EMITIDA EM AMBIENTE DE HOMOLOGACAO", columns))
            {
                Line(row);
            }

            Line("SEM VALOR FISCAL");
            Emit(BOLD_OFF);
        }

        // NFC-e emitida em contingencia offline traz a mensagem no DANFE.
        if (data.IsContingency)
        {
            Dashes('-');
            Emit(BOLD_ON);
            Line("EMITIDA EM CONTINGENCIA");
            Emit(BOLD_OFF);
        }

        if (data.IsCancelled)
        {
            Dashes('-');
            Emit(BOLD_ON);
            Line("*** NOTA CANCELADA ***");
            Emit(BOLD_OFF);
        }

        Dashes('=');
        // Left alignment stays in effect for the item table, totals and payments until CENTER is
        // sent again for the consultation panel.
        Emit(LEFT);
        Line("ITEM  DESCRICAO");
        Line(Justify("QTD x VL.UNIT", "VL.TOTAL", columns));
        Dashes('-');

        // Item numbers start at 1 and count printed items in sale order.
        var number = 1;
        foreach (var item in sale.Items)
        {
            // {number,3} right-aligns the number in three characters, and two spaces follow,
            // making a five-character prefix; hence columns - 5. With 48 columns, item 7 prints "
            // 7  " plus at most 43 name characters.
            Line($"{number,3}  {Truncate(item.ProductName, columns - 5)}");
            if (!string.IsNullOrWhiteSpace(item.VariationText))
            {
                Line("     " + Truncate(item.VariationText, columns - 5));
            }

            if (item.Addons is { Count: > 0 })
            {
                foreach (var addon in item.Addons)
                {
                    // The "     + " prefix is seven characters, so columns - 7 keeps each add-on
                    // on one row.
                    Line("     + " + Truncate(addon, columns - 7));
                }
            }

            // Quantity uses its default formatting, and the prices use N2 in the current culture.
            Line(Justify($"     {item.Quantity} x {item.UnitPrice:N2}", item.TotalPrice.ToString("N2"), columns));
            number++;
        }

        Dashes('-');
        // Counts item lines, not the sum of their quantities.
        Line(Justify("QTD. TOTAL DE ITENS", sale.Items.Count.ToString(), columns));
        if (sale.TotalDiscount > 0m)
        {
            Line(Justify("DESCONTO R$", sale.TotalDiscount.ToString("N2"), columns));
        }

        Emit(BOLD_ON);
        Line(Justify("VALOR TOTAL R$", sale.Total.ToString("N2"), columns));
        Emit(BOLD_OFF);

        if (sale.Payments.Count > 0)
        {
            Dashes('-');
            Line(Justify("FORMA PAGAMENTO", "VALOR PAGO", columns));
            foreach (var payment in sale.Payments)
            {
                // columns - 12 leaves room for the amount; if the two still do not fit, Justify
                // joins them with one space.
                Line(Justify(Truncate(payment.Method, columns - 12), payment.Amount.ToString("N2"), columns));
            }
        }

        Dashes('=');
        // Consumer panel: access key in groups of 4, the NFC-e QR Code
        // and the authorization data.
        Emit(CENTER);
        foreach (var row in WrapWords("Consulte pela Chave de Acesso em:", columns))
        {
            Line(row);
        }

        if (!string.IsNullOrWhiteSpace(data.ConsultationUrl))
        {
            // A URL has no spaces, so it is cut every columns characters.
            foreach (var row in Wrap(data.ConsultationUrl, columns))
            {
                Line(row);
            }
        }

        Line("");
        Emit(BOLD_ON);
        Line("CHAVE DE ACESSO");
        Emit(BOLD_OFF);
        // 44 digits give 11 groups plus 10 spaces, 54 characters; at 48 columns Wrap prints rows
        // of 48 and 6.
        foreach (var row in Wrap(FormatAccessKey(data.AccessKey), columns))
        {
            Line(row);
        }

        Dashes('-');

        if (!string.IsNullOrWhiteSpace(data.QrCodeContent))
        {
            Emit(CENTER);
            // The QR bit image goes only when content is present; the bands end with a line feed,
            // and the blank line after them separates the image from the authorization text.
            Emit(BuildQrCode(data.QrCodeContent, columns));
            Line("");
        }

        Line($"NFC-e n. {data.Number}  Serie {data.Series}");
        Line($"Emissao: {sale.OrderDate:dd/MM/yyyy HH:mm:ss}");
        foreach (var row in WrapWords($"Protocolo de Autorizacao: {data.ProtocolNumber}", columns))
        {
            Line(row);
        }

        foreach (var row in WrapWords($"Autorizada em: {data.AuthorizedAt:dd/MM/yyyy HH:mm:ss}", columns))
        {
            Line(row);
        }

        Emit(FEED_3);
        // The cut comes after the three-line feed, so the last printed rows come before it.
        Emit(CUT);

        return ms.ToArray();

        void Emit(byte[] bytes) => ms.Write(bytes, 0, bytes.Length);

        // Every text path goes through here, so each line ends with a newline and uses the same
        // charset encoding.
        void Line(string text) => Emit(PrinterCharsets.Encode(charset, text + "\n"));

        // A rule is exactly columns characters wide, so it fills the paper width.
        void Dashes(char c = '-') => Line(new string(c, columns));
    }

    /// <summary>QR Code (level M) rendered as a centered 24-dot bit image, with the module cell size clamped to the printable width.</summary>
    private static byte[] BuildQrCode(string content, int columns)
    {
        using var generator = new QRCodeGenerator();
        // ECC level M, with forceUtf8 off so that QRCoder picks the encoding itself.
        using var qrData = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M, forceUtf8: false);
        var modules = qrData.ModuleMatrix;
        var matrixSide = modules.Count;

        // Printable width: 80mm => 576 dots; 58mm => 384.
        var maxSidePx = columns >= 48 ? 576 : 384;
        // Cell size is the number of dots per module, clamped to 1..6. Example: a 33-module matrix
        // on 576 dots gives 576 / 33 = 17, clamped to 6, so the image is 198 dots wide.
        var cell = Math.Max(1, Math.Min(6, maxSidePx / matrixSide));
        var side = matrixSide * cell;
        // ESC * has no offset of its own, so centering is done by sending blank columns first; in
        // the example, (576 - 198) / 2 = 189 blank columns.
        var left = Math.Max(0, (maxSidePx - side) / 2);
        // Total columns sent per band: padding plus image, 387 in the example.
        var right = left + side;

        using var ms = new MemoryStream();
        // Line spacing for the bit-image bands; ESC 2 restores the default at the end.
        Emit([0x1B, 0x33, BandFeed]);
        // Each pass prints 24 dot rows; the last band may cover fewer rows of the image.
        for (var y = 0; y < side; y += 24)
        {
            // ESC * mode 33 is 24-dot double density, 3 bytes per column; the column count follows
            // as low and high byte, e.g. 387 gives 131 and 1.
            Emit([0x1B, 0x2A, 33, (byte)(right % 256), (byte)(right / 256)]);
            for (var x = 0; x < right; x++)
            {
                // A fresh zeroed band per column, so the padding columns before left stay blank.
                var band = new byte[3];
                if (x >= left)
                {
                    // Integer division repeats each module across cell dots horizontally; row /
                    // cell does the same vertically.
                    var col = (x - left) / cell;
                    for (var k = 0; k < 24; k++)
                    {
                        var row = y + k;
                        // Rows past the image bottom stay blank in the final partial band.
                        if (row >= side)
                        {
                            break;
                        }

                        if (modules[row / cell][col])
                        {
                            // Bit 7 of byte 0 is the top dot. Example: k = 10 sets mask 0x20 in
                            // byte 1.
                            band[k / 8] |= (byte)(0x80 >> (k % 8));
                        }
                    }
                }

                ms.Write(band, 0, band.Length);
            }

            Emit([0x0A]);
        }

        // ESC 2 restores the default line spacing, so text after the image is not printed at the
        // 24-dot band spacing.
        Emit([0x1B, 0x32]);
        return ms.ToArray();

        void Emit(byte[] bytes) => ms.Write(bytes, 0, bytes.Length);
    }

    /// <summary>44-digit access key grouped by 4, as the DANFE prints it.</summary>
    private static string FormatAccessKey(string key)
    {
        // Non-digits are dropped first; a key with no digits prints as an empty row.
        var digits = new string(key.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        for (var i = 0; i < digits.Length; i += 4)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            // The last group can be short, e.g. 1234567890 gives "1234 5678 90".
            sb.Append(digits.Substring(i, Math.Min(4, digits.Length - i)));
        }

        return sb.ToString();
    }

    private static string FormatCnpj(string cnpj)
    {
        var digits = new string(cnpj.Where(char.IsDigit).ToArray());
        if (digits.Length != 14)
        {
            return cnpj;
        }

        return $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}";
    }

    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max];

    private static string Justify(string left, string right, int columns)
    {
        // Pads the gap so the right text ends at the last column; e.g. at 48 columns, "VALOR TOTAL
        // R$" (14) and "1.234,56" (8) get 26 spaces. Without room, the result is longer than
        // columns.
        var space = columns - left.Length - right.Length;
        return space > 0 ? left + new string(' ', space) + right : left + " " + right;
    }

    /// <summary>Soft-wraps by words so names are not chopped mid-word.</summary>
    internal static IEnumerable<string> WrapWords(string value, int columns)
    {
        // KitchenTicketBuilder also uses this, which is why it is internal. Runs of spaces
        // collapse because empty entries are dropped.
        var line = new StringBuilder();
        foreach (var word in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Word longer than the paper width: finish the current line and
            // fall back to plain character wrap for that word only.
            if (word.Length > columns)
            {
                if (line.Length > 0)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                foreach (var chunk in Wrap(word, columns))
                {
                    yield return chunk;
                }

                continue;
            }

            // A word goes to the next row when the row, plus a space, plus the word would exceed
            // columns.
            if (line.Length > 0 && line.Length + 1 + word.Length > columns)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0)
            {
                line.Append(' ');
            }

            line.Append(word);
        }

        // Flushes the last partial row; blank input yields no rows.
        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    private static IEnumerable<string> Wrap(string value, int columns)
    {
        // Fixed-width chunks with a shorter last one; an empty string yields nothing.
        for (var i = 0; i < value.Length; i += columns)
        {
            yield return value.Substring(i, Math.Min(columns, value.Length - i));
        }
    }
}
