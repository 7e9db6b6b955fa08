using System.Globalization;
using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Core.Exchanges;

/// <summary>
/// Pure rules for store credit that the desktop applies before talking to the
/// server. The server remains the authority; these helpers only explain the
/// user's intent and keep the POS responsive.
/// </summary>
public static class StoreCreditRules
{
    /// <summary>Unambiguous alphabet: no 0/O or 1/I.</summary>
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// DisplayCode splits at 4 and relies on this length being 8.
    /// </summary>
    public const int CodeLength = 8;

    public const string OfflineNotice = "Vale-troca precisa de internet para conferir o saldo.";
    public const string CheckingNotice = "Conferindo a conexão para aceitar vale-troca.";
    public const string InvalidCodeMessage =
        "Código inválido. São 8 letras e números, sem 0, O, 1 e I.";
    public const string AlreadyInSaleMessage =
        "Este vale-troca já está nesta venda. Remova o pagamento para usar outro valor.";
    public const string NoAvailableBalanceMessage =
        "Este vale-troca não tem saldo disponível.";

    /// <summary>Cancelling a sale with a return is blocked.</summary>
    public const string ReturnedSaleCancelMessage =
        "Esta venda tem devolução registrada e não pode ser cancelada.";

    /// <summary>
    /// Accepts <c>ABCD-2345</c>, <c>ABCD 2345</c> and <c>ABCD2345</c> for
    /// manual typing, trimming, case and missing-dash cases.
    /// </summary>
    public static string? NormalizeCode(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var compact = new string(
            input
                .Where(c => c != '-' && !char.IsWhiteSpace(c))
                .Select(char.ToUpperInvariant)
                .ToArray());

        // Runs after dashes and whitespace are stripped, so "abcd-2345" passes as ABCD2345.
        if (compact.Length != CodeLength || compact.Any(c => !Alphabet.Contains(c)))
            return null;

        return compact;
    }

    /// <summary>Formats <c>ABCD2345</c> as friendly <c>ABCD-2345</c>.</summary>
    public static string DisplayCode(string? code)
    {
        var normalized = NormalizeCode(code);
        // Unparseable input is shown as typed, and null as an empty string, rather than throwing.
        return normalized is null
            ? code ?? string.Empty
            : normalized[..4] + "-" + normalized[4..];
    }

    /// <summary>
    /// The largest amount a credit can pay for: never more than the available
    /// balance nor the sale balance.
    /// </summary>
    public static decimal MaxApplicable(decimal available, decimal remaining)
        => Math.Max(decimal.Zero, Math.Min(available, remaining));

    /// <summary>Returns why an amount is not valid, or null when it is.</summary>
    public static string? ValidateAmount(decimal amount, decimal available, decimal remaining)
    {
        if (amount <= decimal.Zero)
            return "Informe um valor maior que zero.";

        // Rejects fractions of a centavo: 10.005 fails, 10.50 passes.
        if (decimal.Round(amount, 2) != amount)
            return "O valor aceita no máximo duas casas decimais.";

        var max = MaxApplicable(available, remaining);
        if (amount > max)
            return $"O vale pode pagar no máximo R$ {max.ToString("N2", PtBr)} nesta venda.";

        return null;
    }

    /// <summary>
    /// Parses a money string in pt-BR, e.g. <c>50</c>, <c>50,10</c>, <c>R$ 50,00</c>.
    /// </summary>
    public static decimal? ParseAmount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Thousands dots and comma decimals follow pt-BR: "R$ 1.234,50" parses as 1234.50.
        var cleaned = text.Replace("R$", string.Empty).Trim();
        return decimal.TryParse(cleaned, NumberStyles.Number, PtBr, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Both sides are normalized, so "abcd 2345" matches ABCD-2345. Two invalid codes both
    /// normalize to null and so count as equal.
    /// </summary>
    public static bool IsAlreadyInSale(string code, IEnumerable<string> codesInSale)
        => codesInSale.Any(c => string.Equals(NormalizeCode(c), NormalizeCode(code), StringComparison.Ordinal));

    /// <summary>
    /// Whether the store-credit category is enabled for the sale screen: on
    /// only when the client is reachable right now. When unreachable, or when
    /// connectivity is still unknown (null), the category is disabled.
    /// </summary>
    public static bool IsCategoryEnabled(bool? serverReachable) => serverReachable == true;

    /// <summary>
    /// The notice explaining a disabled store-credit category, or null when no
    /// notice is needed (no store-credit method, or the client is reachable).
    ///
    /// A plainly offline client gets <see cref="OfflineNotice"/>; an unknown
    /// connectivity state (null) gets <see cref="CheckingNotice"/>.
    /// </summary>
    public static string? CategoryNotice(bool hasStoreCreditMethod, bool? serverReachable)
    {
        // A reachable client, or a screen without a store-credit method, needs no notice.
        if (!hasStoreCreditMethod || serverReachable == true)
            return null;

        return serverReachable == false ? OfflineNotice : CheckingNotice;
    }

    /// <summary>
    /// Store-credit payments are not drawn from the cash drawer, so a credit
    /// payment must not add to the drawer count at session close.
    ///
    /// The desktop only sees the per-method type as an integer, so it keys off
    /// the store-credit type's value (<c>6</c>).
    /// </summary>
    public static bool IsCountedAtClose(int paymentMethodType) =>
        paymentMethodType != StoreCreditPaymentMethodType;

    /// <summary>
    /// Same rule, keyed off the method's machine key.
    /// </summary>
    public static bool IsCountedAtClose(string paymentMethodKey) =>
        !string.Equals(paymentMethodKey, StoreCreditPaymentMethodKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when a sale may not be cancelled: a sale that carries any returned
    /// amount (full or partial) blocks cancelling. A null or zero
    /// <c>returnedAmount</c> does not block.
    /// </summary>
    public static bool BlocksCancel(decimal? returnedAmount) =>
        returnedAmount is > decimal.Zero;

    /// <summary>
    /// Used by IsCountedAtClose and must stay in step with the store-credit type's value.
    /// </summary>
    private const int StoreCreditPaymentMethodType = (int)PaymentMethodType.StoreCredit;
    private const string StoreCreditPaymentMethodKey = "StoreCredit";

    /// <summary>
    /// The receipt lines for a store-credit payment, fitted to a column
    /// width. Method, code and amount share a line when they fit. When
    /// <paramref name="balanceAfter"/> is known a line carries the
    /// remaining balance and, when it is above zero and an expiry is known,
    /// the validity line follows.
    /// </summary>
    public static IReadOnlyList<string> ReceiptLines(
        string methodName,
        string code,
        decimal amount,
        decimal? balanceAfter,
        DateTime? expiresAt,
        int columns)
    {
        var lines = new List<string>();
        // The method and code part is cut to the column width before the amount is placed.
        var left = Fit("  " + methodName + " " + DisplayCode(code), columns);
        var right = Money(amount);

        // The 1 reserves at least one space between the left part and the amount.
        if (left.Length + 1 + right.Length <= columns)
        {
            lines.Add(Aligned(left, right, columns));
        }
        else
        {
            // Method and code are too wide for one column: put the amount on
            // its own aligned line rather than squashing it.
            lines.Add(left);
            lines.Add(Aligned(string.Empty, right, columns));
        }

        if (balanceAfter is { } balance)
        {
            lines.Add(Aligned("  Saldo do vale:", Money(balance), columns));

            // Validity is printed only while balance remains; a zero balance drops the expiry
            // line.
            if (balance > decimal.Zero && expiresAt is { } expires)
                lines.Add(Fit($"  Válido até {expires.ToLocalTime():dd/MM/yyyy}", columns));
        }

        return lines;
    }

    private static string Money(decimal value) => "R$ " + value.ToString("N2", PtBr);

    /// <summary>
    /// Cuts off extra characters with no ellipsis; a negative width would throw.
    /// </summary>
    private static string Fit(string text, int columns)
        => text.Length <= columns ? text : text[..columns];

    private static string Aligned(string left, string right, int columns)
    {
        var gap = columns - left.Length - right.Length;
        // When both parts do not fit, they are joined with one space and cut, which can drop the
        // end of the amount.
        return gap <= 0 ? Fit(left + " " + right, columns) : left + new string(' ', gap) + right;
    }

    private static readonly CultureInfo PtBr = new("pt-BR");
}
