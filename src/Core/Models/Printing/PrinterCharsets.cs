using System.Globalization;
using System.IO;
using System.Text;

namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Conjunto de caracteres usado na impressão. Como os cupons de cozinha e da venda são impressos
/// em hardware ESC/POS genérico, a codificação afeta diretamente os acentos do texto impresso.
/// </summary>
public static class PrinterCharsets
{
    /// <summary>
    /// Padrão histórico: CP860 (português) sem comando extra. É o que as impressoras mais comuns
    /// (Bematech MP-4200 TH, Daruma, Epson com emulação) esperam e imprime os acentos certos.
    /// Máquinas que estejam no modo chinês (impressoras genéricas de 3 polegadas às vezes ficam nele)
    /// imprimem ideograma ou letra trocada no lugar dos acentos; nesse caso use
    /// <see cref="PrinterCharset.Cp860Selected"/>, <see cref="PrinterCharset.Cp850Selected"/> ou <see cref="PrinterCharset.Ascii"/>.
    /// </summary>
    public const PrinterCharset Default = PrinterCharset.Cp860;

    /// <summary>
    /// Todas as opções de conjunto de caracteres disponíveis.
    /// </summary>
    public static IReadOnlyList<PrinterCharset> All { get; } =
    [
        PrinterCharset.Cp860,
        PrinterCharset.Cp860Selected,
        PrinterCharset.Cp850Selected,
        PrinterCharset.Ascii
    ];

    /// <summary>
    /// ESC/POS FS '.' (0x1C 0x2E) cancels Chinese character mode, so the code-table bytes that
    /// follow are read as single-byte characters.
    /// </summary>
    private static readonly byte[] CancelChineseMode = [0x1C, (byte)'.'];

    static PrinterCharsets()
    {
        // Code pages 850 and 860 are not built into .NET. Registering the provider once here makes
        // GetEncoding(850/860) in Encode work.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string Label(PrinterCharset charset) => charset switch
    {
        PrinterCharset.Cp860Selected => "CP860 com seleção de tabela",
        PrinterCharset.Cp850Selected => "CP850 com seleção de tabela",
        PrinterCharset.Ascii => "Sem acentos",
        _ => "Padrão (CP860)",
    };

    public static string Description(PrinterCharset charset) => charset switch
    {
        PrinterCharset.Cp860Selected => "Para impressora genérica que imprime ideograma ou letra trocada no lugar do acento.",
        PrinterCharset.Cp850Selected => "Para impressora genérica sem a tabela CP860.",
        PrinterCharset.Ascii => "Imprime sem acento. Funciona em qualquer impressora.",
        _ => "Bematech MP-4200 TH e impressoras que já imprimem os acentos certos.",
    };

    /// <summary>
    /// Garante que um valor salvo continua dentro da lista de opções atuais.
    /// </summary>
    public static PrinterCharset Normalize(PrinterCharset charset)
    {
        // Values that no longer exist in the enum, such as a removed option saved earlier, fall
        // back to Cp860 and do not break printing.
        return All.Contains(charset) ? charset : Default;
    }

    /// <summary>
    /// Bytes que precedem o texto e configuram a impressora para aceitar os acentos.
    /// </summary>
    public static byte[] Preamble(PrinterCharset charset) => charset switch
    {
        PrinterCharset.Cp860Selected => [.. CancelChineseMode, 0x1B, (byte)'t', 0x03],
        PrinterCharset.Cp850Selected => [.. CancelChineseMode, 0x1B, (byte)'t', 0x02],
        _ => [],
    };

    /// <summary>
    /// Codifica o texto no conjunto escolhido.
    /// </summary>
    public static byte[] Encode(PrinterCharset charset, string text)
    {
        // Any value not in the list, including unknown ones, is encoded as CP860. This matches
        // Normalize and Default.
        return charset switch
        {
            PrinterCharset.Cp850Selected => Encoding.GetEncoding(850).GetBytes(text),
            PrinterCharset.Ascii => Encoding.ASCII.GetBytes(FoldToAscii(text)),
            _ => Encoding.GetEncoding(860).GetBytes(text),
        };
    }

    /// <summary>
    /// Remove acentos e caracteres fora do ASCII. Usado no modo "Sem acentos".
    /// </summary>
    public static string FoldToAscii(string text)
    {
        // FormD splits "ã" into 'a' plus a combining tilde. The mark is then dropped, so the base
        // letter survives.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(text.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // Characters with no decomposition get a visible replacement, and anything unmapped
            // becomes '?'. For example, "Nº 5 – ok" becomes "No 5 - ok".
            builder.Append(character switch
            {
                >= '\u0000' and <= '\u007F' => character,
                'ª' => 'a',
                'º' => 'o',
                '–' or '—' or '·' or '•' => '-',
                '‘' or '’' => '\'',
                '“' or '”' => '"',
                '\u00A0' => ' ',
                _ => '?',
            });
        }
        // After the marks are removed, every character is ASCII, so recomposing to FormC changes
        // nothing. It is kept only for symmetry.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Cupom de teste exibindo os acentos em cada conjunto. Quem escolhe olha a coluna e decide.
    /// </summary>
    public static byte[] BuildDiagnosticPage(int columns)
    {
        using var ms = new MemoryStream();
        // ESC @ resets the printer before the test, so a code table left over from an earlier job
        // does not affect the first sample.
        Raw(ms, [0x1B, (byte)'@']);
        Raw(ms, [0x1B, (byte)'a', 1]);
        // Headings and labels go out as ASCII, so they stay readable whatever table the printer is
        // in. Only the accent samples depend on the charset.
        Line(ms, "TESTE DE ACENTUACAO");
        Raw(ms, [0x1B, (byte)'a', 0]);
        Line(ms, new string('-', columns));
        Line(ms, "Escolha na tela o numero da");
        Line(ms, "opcao com os acentos certos.");
        Line(ms, new string('-', columns));
        foreach (var charset in All)
        {
            // Each option sends its own preamble before its sample. Because nothing is reset
            // between options, the CP860 sample is printed under whatever table the printer had
            // after the reset.
            Raw(ms, Preamble(charset));
            // The printed number is the enum value. The operator picks by that number, so
            // renumbering the enum changes what the page tells them.
            Line(ms, $"{(int)charset}) {FoldToAscii(Label(charset))}");
            Raw(ms, Encode(charset, "ÁÉÍÓÚ ÂÊÔ ÃÕ À Ç\n"));
            Raw(ms, Encode(charset, "áéíóú âêô ãõ à ç\n"));
            Line(ms, string.Empty);
        }
        // This resets again, so the table chosen for the last option does not stay active for the
        // next real print.
        Raw(ms, [0x1B, (byte)'@']);
        // ESC d 3 feeds three lines so the text clears the cutter, and ESC m then cuts the paper.
        Raw(ms, [0x1B, (byte)'d', 3]);
        Raw(ms, [0x1B, (byte)'m']);
        return ms.ToArray();
    }

    private static void Raw(MemoryStream ms, byte[] bytes)
        => ms.Write(bytes, 0, bytes.Length);

    private static void Line(MemoryStream ms, string text)
        => Raw(ms, Encoding.ASCII.GetBytes(text + "\n"));
}
