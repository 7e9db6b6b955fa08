using System.IO;
using System.Text;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Monta o relatório de conferência de fechamento de caixa em ESC/POS.
///
/// Quando o caixa fecha offline não há valores esperados do servidor: o
/// relatório sai mesmo assim, só com os valores contados e um aviso para
/// contatar o gerente.
/// </summary>
public static class CashRegisterReportBuilder
{
    // --- Comandos ESC/POS ---
    private static readonly byte[] INIT = { 0x1B, 0x40 };          // ESC @ — reset
    private static readonly byte[] CENTER = { 0x1B, 0x61, 0x01 };  // ESC a 1
    private static readonly byte[] LEFT = { 0x1B, 0x61, 0x00 };    // ESC a 0
    private static readonly byte[] BOLD_ON = { 0x1B, 0x45, 0x01 }; // ESC E 1
    private static readonly byte[] BOLD_OFF = { 0x1B, 0x45, 0x00 };// ESC E 0
    private static readonly byte[] DOUBLE_ON = { 0x1B, 0x21, 0x38 };// ESC ! 0x38 (width+height)
    private static readonly byte[] DOUBLE_OFF = { 0x1B, 0x21, 0x00 };
    private static readonly byte[] CUT = { 0x1B, 0x6D };          // ESC m (corte parcial)
    private static readonly byte[] FEED_3 = { 0x1B, 0x64, 0x03 };  // ESC d 3

    /// <summary>
    /// Code page encodings must be registered before Build encodes any text.
    /// </summary>
    static CashRegisterReportBuilder()
    {
        // Registra o encoding provider uma vez na carga do builder
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static byte[] Build(CashRegisterReportData data, int columns = 48, PrinterCharset charset = PrinterCharset.Cp860)
    {
        using var ms = new MemoryStream();

        // Inicializa + preamble do charset
        Raw(INIT);
        Raw(PrinterCharsets.Preamble(charset));

        // --- CABECALHO ---
        Raw(CENTER);
        Raw(BOLD_ON);
        Raw(DOUBLE_ON);
        // Nome da loja — trunca pra caber (DOUBLE_ON dobra as colunas)
        var storeName = data.StoreName;
        // DOUBLE_ON doubles the width of each character, so a 48-column line holds only 24
        // characters of the name.
        var doubleColumns = columns / 2;
        if (storeName.Length > doubleColumns) storeName = storeName[..doubleColumns];
        Txt(storeName);
        Raw(DOUBLE_OFF);
        Raw(BOLD_OFF);

        Sep('=');
        Raw(BOLD_ON);
        Txt("RELATORIO DE CONFERENCIA");
        Raw(BOLD_OFF);
        Sep('=');
        Raw(LEFT);

        // --- DADOS DO CAIXA ---
        if (!string.IsNullOrEmpty(data.CashRegisterId))
        {
            var idLine = "Caixa: " + data.CashRegisterId;
            if (idLine.Length <= columns) Txt(idLine);
            else
            {
                Txt("Caixa:");
                Txt(data.CashRegisterId);
            }
        }

        if (!string.IsNullOrEmpty(data.OwnerName))
            Txt($"Operador: {data.OwnerName}");
        Txt($"Abertura: {data.OpenedAt:dd/MM/yyyy HH:mm}");
        Txt($"Fechamento: {data.ClosedAt:dd/MM/yyyy HH:mm}");

        // Offline não calcula esperado nem diferença — não inventa zero num
        // documento impresso que o gerente compara com o caixa.
        Sep('-');
        // Offline prints only the counted amounts; expected and difference values are not printed,
        // not even as zero.
        if (data.IsOffline)
        {
            Txt("VALORES CONTADOS");
            Txt("");
            foreach (var entry in data.Entries)
                TwoCols(entry.DisplayName, FormatCurrency(entry.ActualAmount));
        }
        else
        {
            // --- VALORES POR MEIO DE PAGAMENTO ---
            Txt("FORMAS DE PAGAMENTO");
            foreach (var entry in data.Entries)
            {
                Txt("");
                Raw(BOLD_ON);
                Txt(entry.DisplayName);
                Raw(BOLD_OFF);
                TwoCols("  Esperado", FormatCurrency(entry.ExpectedAmount));
                TwoCols("  Contado", FormatCurrency(entry.ActualAmount));
                TwoCols("  Diferenca", FormatCurrency(entry.Difference));
            }

            // --- TOTAL ---
            Sep('-');
            Raw(BOLD_ON);
            // The total is the sum of the per-entry differences, e.g. -5,00 and +2,00 print -3,00.
            TwoCols("DIFERENCA TOTAL:", FormatCurrency(data.Entries.Sum(e => e.Difference)));
            Raw(BOLD_OFF);
        }

        // --- FUNDO DE CAIXA (abertura / sangrias / suprimentos / esperado / declarado) ---
        if (data.CashFloat is { } cashFloat)
        {
            Sep('-');
            Txt("FUNDO DE CAIXA");
            // Each float value prints only when present, so a missing value leaves out its line
            // instead of printing zero.
            if (cashFloat.Opening is { } opening)
                TwoCols("Abertura", FormatSignedCurrency(opening));
            var movements = cashFloat.Movements;
            // Withdrawal and supply totals always print with a fixed sign, with the count of each
            // in the label.
            TwoCols($"Sangrias ({movements.WithdrawalCount})", "-" + FormatCurrency(movements.WithdrawalTotal));
            TwoCols($"Suprimentos ({movements.SupplyCount})", "+" + FormatCurrency(movements.SupplyTotal));
            if (cashFloat.Expected is { } expected)
            {
                Raw(BOLD_ON);
                TwoCols("Esperado ao fechar", FormatSignedCurrency(expected));
                Raw(BOLD_OFF);
            }
            if (cashFloat.Declared is { } declared)
                TwoCols("Declarado", FormatSignedCurrency(declared));
            if (cashFloat.Difference is { } difference)
                TwoCols("Diferenca", FormatSignedCurrency(difference));
        }

        Sep('=');
        if (data.IsOffline)
        {
            Raw(CENTER);
            Raw(BOLD_ON);
            Txt("SEM CONEXAO COM O SERVIDOR");
            Raw(BOLD_OFF);
            Txt("Sem dados para validar o fechamento.");
            Txt("Contate o gerente.");
            Sep('=');
        }
        Raw(FEED_3);

        // --- Corte parcial ---
        Raw(CUT);

        return ms.ToArray();

        void Raw(byte[] bytes) => ms.Write(bytes, 0, bytes.Length);

        void Txt(string text) => Raw(PrinterCharsets.Encode(charset, text + "\n"));

        void Sep(char c = '-') => Txt(new string(c, columns));

        void TwoCols(string left, string right)
        {
            // When left and right together fill the line or more, the right value moves to the
            // next line, right aligned.
            var space = columns - left.Length - right.Length;
            if (space > 0) Txt(left + new string(' ', space) + right);
            else
            {
                Txt(left);
                Txt(right.PadLeft(columns));
            }
        }
    }

    private static string FormatCurrency(decimal value) => $"R$ {value:N2}";
    /// <summary>
    /// The minus goes in front of "R$", e.g. -12,50 prints "-R$ 12,50" instead of "R$ -12,50".
    /// </summary>
    private static string FormatSignedCurrency(decimal value) =>
        value < 0 ? "-" + FormatCurrency(-value) : FormatCurrency(value);
}
