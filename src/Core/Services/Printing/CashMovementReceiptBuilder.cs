/*
 * Builds one ESC/POS byte array for a cash withdrawal or supply receipt. Build writes every
 * command and text line into a single MemoryStream through local functions: Raw appends command
 * bytes, and Txt encodes a line with the chosen charset and adds a newline. Sep, TwoCols,
 * WrappedLine and Signature lay text out against the columns width. The output runs in a fixed
 * order: reset and charset preamble, then header, operation details, the highlighted amount, two
 * signature blocks, feed and cut. Wrap is the static helper that splits long text at spaces.
 */
using System.IO;
using System.Text;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Monta o recibo ESC/POS de sangria/suprimento, com valor em destaque e
/// espaco para assinatura dupla.
/// </summary>
public static class CashMovementReceiptBuilder
{
    // --- Comandos ESC/POS ---
    private static readonly byte[] INIT = { 0x1B, 0x40 };          // ESC @ — reset
    private static readonly byte[] CENTER = { 0x1B, 0x61, 0x01 };  // ESC a 1
    private static readonly byte[] LEFT = { 0x1B, 0x61, 0x00 };    // ESC a 0
    private static readonly byte[] BOLD_ON = { 0x1B, 0x45, 0x01 }; // ESC E 1
    private static readonly byte[] BOLD_OFF = { 0x1B, 0x45, 0x00 };// ESC E 0
    private static readonly byte[] DOUBLE_ON = { 0x1B, 0x21, 0x38 };// ESC ! 0x38
    private static readonly byte[] DOUBLE_OFF = { 0x1B, 0x21, 0x00 };
    private static readonly byte[] CUT = { 0x1B, 0x6D };           // ESC m (parcial)
    private static readonly byte[] FEED_3 = { 0x1B, 0x64, 0x03 };  // ESC d 3

    /// <summary>
    /// Runs once before the first Build call. Registering the provider makes non-Unicode code pages
    /// available through Encoding on .NET.
    /// </summary>
    static CashMovementReceiptBuilder()
    {
        // Registra o encoding provider de code pages
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static byte[] Build(CashMovementReceiptData data, int columns = 48, PrinterCharset charset = PrinterCharset.Cp860)
    {
        using var ms = new MemoryStream();
        var isWithdrawal = data.Type == CashMovementType.Withdrawal;

        // The reset is sent before the charset preamble, since a reset sent later would undo the
        // charset settings.
        Raw(INIT);
        Raw(PrinterCharsets.Preamble(charset));

        // --- Cabecalho: nome da loja + titulo em letra grande ---
        Raw(CENTER);
        Raw(BOLD_ON);
        Raw(DOUBLE_ON);
        // Double-size text takes two columns per character, so the store name is cut to half the
        // width: 48 columns allows 24 characters.
        Txt(Truncate(data.StoreName, columns / 2));
        Txt(isWithdrawal ? "SANGRIA" : "SUPRIMENTO");
        Raw(DOUBLE_OFF);
        Raw(BOLD_OFF);
        Sep('=');

        // --- Dados da operacao ---
        Raw(LEFT);
        Txt($"Data: {data.OccurredAt:dd/MM/yyyy HH:mm}");
        if (!string.IsNullOrEmpty(data.TerminalId))
        {
            // With 48 columns, a 45-character id gives a 55-character line, so the label and the
            // id go on separate lines and the id is cut to fit.
            var terminal = "Terminal: " + data.TerminalId;
            if (terminal.Length <= columns) Txt(terminal);
            else
            {
                Txt("Terminal:");
                Txt(Truncate(data.TerminalId, columns));
            }
        }
        if (!string.IsNullOrEmpty(data.OperatorName)) WrappedLine("Operador: " + data.OperatorName);
        if (data.AuthorizedByLeaderPin) Txt("Autorizado com PIN do líder");
        Sep('-');
        WrappedLine("Motivo: " + CashMovementRules.Label(data.Reason));
        // A note that is only whitespace prints nothing; otherwise it is trimmed and wrapped.
        if (!string.IsNullOrWhiteSpace(data.Note)) WrappedLine("Obs: " + data.Note.Trim());
        Sep('-');

        // --- Valor, em destaque ---
        Raw(BOLD_ON);
        // TwoCols pushes the amount against the right edge on the same line.
        TwoCols("VALOR:", FormatCurrency(data.Amount));
        Raw(BOLD_OFF);
        Sep('=');

        // --- Lugar para assinatura dupla ---
        Raw(CENTER);
        Signature(isWithdrawal ? "Quem retirou" : "Quem entregou");
        Signature("Responsável");

        Raw(FEED_3);
        Raw(CUT);

        // The local functions declared below capture ms, columns and charset, so they write to
        // this same stream.
        return ms.ToArray();

        void Raw(byte[] bytes) => ms.Write(bytes, 0, bytes.Length);
        void Txt(string text) => Raw(PrinterCharsets.Encode(charset, text + "\n"));
        void Sep(char c = '-') => Txt(new string(c, columns));

        void TwoCols(string left, string right)
        {
            // For 48 columns, "VALOR:" (6) and an 11-character amount leave 31 spaces between
            // them. At zero or less, the right text moves to its own right-aligned line.
            var space = columns - left.Length - right.Length;
            if (space > 0) Txt(left + new string(' ', space) + right);
            else
            {
                Txt(left);
                Txt(right.PadLeft(columns));
            }
        }

        void WrappedLine(string text)
        {
            // Line breaks become spaces so that Wrap, which splits only on spaces, sees a single
            // run of text.
            foreach (var line in Wrap(text.Replace("\r", " ").Replace("\n", " "), columns))
                Txt(line);
        }

        void Signature(string label)
        {
            // The two blank lines leave room to sign above the underline, which is capped at 40
            // characters on wide paper.
            Txt("");
            Txt("");
            Txt(new string('_', Math.Min(columns, 40)));
            Txt(label);
        }
    }

    /// <summary>
    /// Strings at or under max are returned as they are; longer ones are cut by a range slice.
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Quebra uma linha de texto em largura <paramref name="columns"/> sem cortar
    /// palavras. O que nao cabe continua na linha seguinte.
    /// </summary>
    internal static IEnumerable<string> Wrap(string text, int columns)
    {
        var line = new StringBuilder();
        // RemoveEmptyEntries drops the empty words that repeated spaces would produce.
        foreach (var raw in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = raw;
            // palavra maior que uma linha inteira: quebra no meio, do contrario nunca caberia
            while (word.Length > columns)
            {
                // With columns 10, a 23-character word first flushes the pending line, then yields
                // 10 and 10, and the last 3 characters continue as a normal word.
                if (line.Length > 0)
                {
                    yield return line.ToString();
                    line.Clear();
                }
                yield return word[..columns];
                word = word[columns..];
            }

            // The +1 counts the joining space. The line is flushed whenever the next word would
            // push it past columns.
            if (line.Length > 0 && line.Length + 1 + word.Length > columns)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }

        // Text that is empty or only spaces yields no lines at all.
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>
    /// N2 gives two decimals, with separators taken from the current culture.
    /// </summary>
    private static string FormatCurrency(decimal value) => $"R$ {value:N2}";
}
