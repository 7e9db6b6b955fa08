using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brilalin.LordaZo.Core.Search;

/// <summary>
/// Search and filter text normalisation: accent-insensitive, case-insensitive, whitespace-tolerant,
/// token-based contains (not prefix) on normalised text.
/// Stays BCL-only so any UI can share it.
/// </summary>
public static class TextSearch
{
    /// <summary>
    /// Lowercases and strips combining diacritics (accents).
    /// Applied identically to the source text and to the user's query, so accents and case in
    /// either one never stop a match.
    /// </summary>
    public static string Normalize(string? value)
    {
        // Null and empty both collapse to empty, so callers never need a null check.
        if (string.IsNullOrEmpty(value)) return string.Empty;

        // FormD splits accented letters into base plus combining mark, e.g. "ç" into "c" and a
        // cedilla, so the mark can be dropped.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);

        foreach (var c in decomposed)
        {
            // Diacritics and other combining marks are dropped; the base letters are kept.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;

            // Invariant lowercasing keeps results the same whatever the machine's culture.
            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Filler words users leave attached to the thing they're really asking about
    /// ("o sal da grossa" vs "sal da grossa"). Portuguese articles and prepositions, each only
    /// ever joining other words, so stripping them can't invert an intentional search.
    /// </summary>
    private static HashSet<string> IgnoredWords { get; } = new(StringComparer.Ordinal)
    {
        "a", "o", "as", "os", "e", "de", "da", "do", "das", "dos", "com", "em", "na", "no", "nas", "nos", "para", "pra",
    };

    /// <summary>
    /// All non-empty tokens of a query, normalised (search + filter). Tokens that are
    /// <see cref="IgnoredWords"/> filler are dropped — unless every token is filler: "de" matching
    /// products is still useful. Returned empty for a blank query, which callers treat as
    /// "no filter, show everything".
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string? query)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var normalized = Normalize(query);

        foreach (var ch in normalized)
        {
            // Any non-letter, non-digit character, punctuation included, separates tokens, so
            // "x-burguer" becomes "x" and "burguer".
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(ch);
                continue;
            }

            if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0) tokens.Add(current.ToString());

        var meaningful = tokens.Where(w => !IgnoredWords.Contains(w)).ToList();
        // If every token is filler the full list is kept, so a query of only "de" still filters.
        return meaningful.Count > 0 ? meaningful : tokens;
    }

    /// <returns>True when <paramref name="query"/> is empty or every one of its tokens is found
    /// (substring, not prefix) in the normalised <paramref name="text"/>.</returns>
    public static bool Matches(string? text, string? query)
        => Matches(text, Tokenize(query));

    /// <returns>True when <paramref name="tokens"/> is empty or every token, as produced by
    /// <see cref="Tokenize"/>, is found in the normalised <paramref name="text"/>.</returns>
    public static bool Matches(string? text, IReadOnlyList<string> tokens)
    {
        // An empty token list matches everything, which is how a blank query shows all items.
        if (tokens.Count == 0) return true;

        var normalized = Normalize(text);
        // Ordinal comparison suffices because both sides are already normalised; tokens match
        // anywhere, so "sal" also matches "salada".
        return tokens.All(token => normalized.Contains(token, StringComparison.Ordinal));
    }
}
