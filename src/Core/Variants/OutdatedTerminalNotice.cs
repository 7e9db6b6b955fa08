using Brilalin.LordaZo.Core.Models.Sync;

namespace Brilalin.LordaZo.Core.Variants;

/// <summary>
/// O aviso de terminais desatualizados: terminal que ainda não sabe da grade
/// de variantes fecha a venda sem baixar o estoque dela, em silêncio — esse
/// texto é o que evita descobrir isso depois.
/// </summary>
public static class OutdatedTerminalNotice
{
    public const string UnknownVersion = "versão desconhecida";

    /// <summary>
    /// O texto do aviso, ou <c>null</c> quando todos os terminais registraram a
    /// grade de variantes.
    /// </summary>
    public static string? Build(ClientCompatibilityDto? compatibility)
    {
        // Null compatibility, a null list and an empty list all mean no notice.
        var outdated = compatibility?.OutdatedTerminals;
        if (outdated is null || outdated.Count <= 0)
        {
            return null;
        }

        // Blank names and versions get placeholder text so every terminal still shows in the
        // message as "name (version)".
        var terminals = outdated
            .Select(t => $"{(string.IsNullOrWhiteSpace(t.Name) ? "sem nome" : t.Name.Trim())} " +
                         $"({(string.IsNullOrWhiteSpace(t.Version) ? UnknownVersion : t.Version.Trim())})")
            .ToList();

        // One terminal gets singular wording; two or more get plural wording with the names joined
        // by commas.
        return terminals.Count == 1
            ? $"O terminal {terminals[0]} não registra a grade de variantes. Vendas de produto com grade feitas nele não baixam estoque. Atualize o terminal."
            : $"Os terminais {string.Join(", ", terminals)} não registram a grade de variantes. Vendas de produto com grade feitas neles não baixam estoque. Atualize os terminais.";
    }
}
