/*
 * Checks the ESC/POS print builders by decoding their bytes back into text lines with
 * EscPosText.Lines and comparing those lines with expected layouts at 48 and 32 columns. One fixed
 * sample sale feeds both the sales receipt and the NFC-e DANFE, while the kitchen ticket is built
 * twice, once plain and once with a bill added. For the DANFE, SplitQrImage first cuts the
 * bit-image block out of the stream, so the text decoder sees only text and the image can be
 * compared dot by dot with a QR code that QRCoder generates from the same content. Row and Money
 * rebuild the expected two-column lines.
 */
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Services.Printing;
using Brilalin.LordaZo.Tests.Support;
using QRCoder;

namespace Brilalin.LordaZo.Tests;

public class PrintingTests
{
    private static SalesReceiptData Sale() => new()
    {
        StoreName = "Lanchonete Sabor da Esquina Ltda", Cnpj = "12345678000199", IE = "110042490114",
        Address = "Rua das Palmeiras, 1234 - Jardim Botânico - São Paulo/SP", OrderNumber = "A1B2C3D4",
        OrderDate = new DateTime(2026, 5, 1, 12, 30, 0), CashierName = "Ana",
        Items =
        [
            new() { ProductName = "Hamburguer artesanal duplo com queijo e bacon crocante", Quantity = 2, UnitPrice = 31.5m, TotalPrice = 63m,
                VariationText = "Grande", Addons = ["Bacon x2"] },
            new() { ProductName = "Agua", Quantity = 1, UnitPrice = 5m, TotalPrice = 5m }
        ],
        SubTotal = 68m, Total = 68m,
        Payments =
        [
            new() { Method = "Vale-troca", Amount = 25m, StoreCreditCode = "ABCD2345", StoreCreditBalanceAfter = 15m },
            new() { Method = "Dinheiro", Amount = 43m }
        ]
    };

    /// <summary>
    /// N2 formats with the current culture, so literal expectations such as R$ 25,00 rely on a
    /// culture whose decimal separator is a comma.
    /// </summary>
    private static string Money(decimal value) => $"R$ {value:N2}";
    /// <summary>
    /// Pads between the two texts so the line is exactly columns wide; if the pair is longer than
    /// columns, the padding count is negative and the string constructor throws.
    /// </summary>
    private static string Row(string left, string right, int columns) => left + new string(' ', columns - left.Length - right.Length) + right;

    /// <summary>
    /// Every line must fit the paper width; the failure message shows the length and the offending
    /// line.
    /// </summary>
    private static void AssertWithin(List<string> lines, int columns) =>
        Assert.All(lines, line => Assert.True(line.Length <= columns, $"{line.Length} > {columns}: {line}"));

    [Theory]
    [InlineData(48)]
    [InlineData(32)]
    public void SalesReceipt_LaysOutAKnownSaleWithinThePaperWidth(int columns)
    {
        var sale = Sale();
        var lines = EscPosText.Lines(SalesReceiptBuilder.Build(sale, columns), PrinterCharset.Cp860);

        // The address is printed as given and left to the printer to wrap.
        AssertWithin(lines.Where(l => l != sale.Address).ToList(), columns);
        // The header prints at double width, so it gets half the columns.
        Assert.Equal("LANCHONETE SABOR DA ESQUINA LTDA"[..(columns / 2)], lines[0]);
        Assert.Contains("CNPJ: 12.345.678/0001-99", lines);
        // Long product names are cut to columns minus 2, which is 46 or 30 characters.
        Assert.Contains("Hamburguer artesanal duplo com queijo e bacon crocante"[..(columns - 2)], lines);
        Assert.Contains(Row($"  2x  {Money(31.5m)}", Money(63m), columns), lines);
        Assert.Contains(Row("TOTAL:", Money(68m), columns), lines);
        Assert.Contains(Row("  Dinheiro", Money(43m), columns), lines);
        // The store-credit code ABCD2345 is printed as two groups of four joined by a dash, with
        // the amount at the right.
        Assert.Contains(lines, l => l.StartsWith("  Vale-troca ABCD-2345") && l.EndsWith("R$ 25,00"));
        Assert.Contains(Row("  Saldo do vale:", "R$ 15,00", columns), lines);
    }

    [Theory]
    [InlineData(48)]
    [InlineData(32)]
    public void KitchenTicketAndBill_FitThePaper_AndTheBillTellsTheCourierTheChange(int columns)
    {
        var ticket = new KitchenTicketData
        {
            StoreName = "Lanchonete Sabor da Esquina", OrderNumber = "A1B2C3D4", OrderDate = new DateTime(2026, 5, 1, 12, 30, 0),
            OriginLabel = "Mesa 4", DeliveryAddress = "Rua das Palmeiras, 1234, apto 56 - Jardim Botânico - São Paulo/SP",
            Items =
            [
                new() { ProductName = "X-Burger", Quantity = 2, VariationText = "Grande", Addons = ["Bacon x2"], Note = "sem cebola" },
                new() { ProductName = "Combo", Quantity = 1, ComboComponents = ["Refri (Lata, +Gelo)"] }
            ]
        };
        var kitchen = EscPosText.Lines(KitchenTicketBuilder.Build(ticket, columns), PrinterCharset.Cp860);
        // Line totals become 2 x 20 = 40 and 1 x 20 = 20, matching ItemsTotal 60; with a 7
        // delivery fee the total is 67, and cash for 100 leaves 33 change.
        ticket.Items.ForEach(i => i.LineTotal = i.Quantity * 20m);
        ticket.Bill = new KitchenTicketBill
        {
            ItemsTotal = 60m, DeliveryFee = 7m, Total = 67m,
            Payments = [new() { Description = "Dinheiro", IsCash = true, Amount = 67m, ChangeFor = 100m, ChangeAmount = 33m }]
        };
        // The same ticket is built again now that it has line totals and a bill; kitchen holds the
        // output from before they were set.
        var bill = EscPosText.Lines(KitchenTicketBuilder.Build(ticket, columns), PrinterCharset.Cp860);

        AssertWithin(kitchen, columns);
        AssertWithin(bill, columns);
        Assert.Contains("COMANDA DE COZINHA", kitchen);
        Assert.Contains(" 2x  X-Burger", kitchen);
        Assert.Contains("     - Refri (Lata, +Gelo)", kitchen);
        Assert.Contains("     Obs: sem cebola", kitchen);
        Assert.Contains(Row("  2x  R$ 20,00", "R$ 40,00", columns), bill);
        Assert.Contains(Row("TAXA ENTREGA:", "R$ 7,00", columns), bill);
        Assert.Contains(Row("TOTAL:", "R$ 67,00", columns), bill);
        Assert.Contains("  Troco para R$ 100,00", bill);
        Assert.Contains("  Levar R$ 33,00 de troco", bill);
    }

    [Theory]
    [InlineData(48)]
    [InlineData(32)]
    public void Danfe_LaysOutTheSaleAndPrintsTheQrCodeOfItsContent(int columns)
    {
        const string qr = "https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p=35260512345678000199650010000001231000001234|2|2|1|5A0F3C9E";
        var danfe = new DanfeNfceData
        {
            Sale = Sale(), AccessKey = "3526 0512 3456 7800 0199 6500 1000 0001 2310 0000 1234", Number = 123, Series = 1,
            ProtocolNumber = "135260000123456", AuthorizedAt = new DateTime(2026, 5, 1, 12, 31, 0), QrCodeContent = qr,
            ConsultationUrl = "https://www.homologacao.nfce.fazenda.sp.gov.br/consulta", Environment = 2
        };

        var (text, dots) = SplitQrImage(DanfeNfceBuilder.Build(danfe, columns));
        var lines = EscPosText.Lines(text, PrinterCharset.Cp860);

        AssertWithin(lines, columns);
        Assert.Contains("SEM VALOR FISCAL", lines);
        Assert.Contains(Row("VALOR TOTAL R$", 68m.ToString("N2"), columns), lines);
        Assert.Contains(Row("QTD. TOTAL DE ITENS", "2", columns), lines);
        Assert.Equal("35260512345678000199650010000001231000001234",
            string.Concat(lines.SkipWhile(l => l != "CHAVE DE ACESSO").Skip(1).TakeWhile(l => !l.StartsWith('-'))).Replace(" ", ""));
        Assert.Contains("NFC-e n. 123  Serie 1", lines);

        // The bit image holds the QR code of the content, each module a square of dots.
        Assert.True(dots[0].Length <= (columns >= 48 ? 576 : 384));
        using var generator = new QRCodeGenerator();
        var modules = generator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        var dark = Enumerable.Range(0, modules.Count).SelectMany(r => Enumerable.Range(0, modules.Count).Where(c => modules[r][c]).Select(c => (r, c))).ToList();
        // The bounds come from dark cells only, so any blank border around the symbol on either
        // side does not affect the comparison.
        var (mTop, mLeft, mRight) = (dark.Min(d => d.r), dark.Min(d => d.c), dark.Max(d => d.c));
        var dotRows = Enumerable.Range(0, dots.Count).Where(y => dots[y].Contains(true)).ToList();
        var dLeft = dots.Where(r => r.Contains(true)).Min(r => Array.IndexOf(r, true));
        var dRight = dots.Where(r => r.Contains(true)).Max(r => Array.LastIndexOf(r, true));
        // Module size in dots is the dark width divided by the module span, for example 150 dots
        // over 25 modules gives 6; the next assertion rejects a width that is not a whole
        // multiple.
        var cell = (dRight - dLeft + 1) / (mRight - mLeft + 1);
        Assert.Equal(dRight - dLeft + 1, cell * (mRight - mLeft + 1));
        // Rows are walked over the same span as columns because a QR symbol is square, and each
        // module is compared with the top-left dot of its cell.
        for (var r = mTop; r <= mRight - mLeft + mTop; r++)
            for (var c = mLeft; c <= mRight; c++)
                Assert.Equal(modules[r][c], dots[dotRows[0] + (r - mTop) * cell][dLeft + (c - mLeft) * cell]);
    }

    /// <summary>Takes the ESC * bit-image bands (between ESC 3 and ESC 2) out of the stream, as rows of dots.</summary>
    private static (byte[] Text, List<bool[]> Dots) SplitQrImage(byte[] bytes)
    {
        // ESC 3 24 sets a 24-dot line spacing and marks where the image starts; each band that
        // follows begins with ESC *, then a mode byte, then the width as low and high bytes.
        var start = bytes.AsSpan().IndexOf(new byte[] { 0x1B, 0x33, 24 });
        var i = start + 3;
        var dots = new List<bool[]>();
        while (bytes[i] == 0x1B && bytes[i + 1] == 0x2A)
        {
            // The width is low byte plus 256 times high byte: bytes 0x40 and 0x01 give 64 + 256 =
            // 320 dots.
            var width = bytes[i + 3] + bytes[i + 4] * 256;
            var band = Enumerable.Range(0, 24).Select(_ => new bool[width]).ToList();
            for (var x = 0; x < width; x++)
                for (var k = 0; k < 24; k++)
                    band[k][x] = (bytes[i + 5 + 3 * x + k / 8] & (0x80 >> (k % 8))) != 0;
            dots.AddRange(band);
            // Skips the five header bytes, the column data, and the one byte that follows each
            // band.
            i += 5 + 3 * width + 1;
        }
        // The block must end with ESC 2, which restores the default line spacing.
        Assert.Equal(new byte[] { 0x1B, 0x32 }, bytes[i..(i + 2)]);
        // Returns the stream without the image block, from ESC 3 through ESC 2, so only text is
        // left for EscPosText.Lines.
        return ([.. bytes[..start], .. bytes[(i + 2)..]], dots);
    }
}
