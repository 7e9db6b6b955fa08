namespace Brilalin.LordaZo.Core.Auth;

/// <summary>
/// Resolve o conjunto efetivo de módulos que o terminal deve tratar como liberado.
/// Carregado uma vez antes de qualquer montagem de view + reresolvido no switch de filial.
/// Fonte: lista explícita da API (<c>Store.EnabledModules</c>) com fallback codificado
/// de delivery durante o rollout — assim um cliente sem nada na API perde tudo
/// (principal: "fora por padrão"; delivery só perde depois do fallback deixar de existir).
/// O domínio interno é tratado como "tudo liberado" na checagem final, independente do conjunto.
/// </summary>
public static class ModuleAccess
{
    /// <summary>
    /// Email suffix that grants every module no matter which modules are enabled.
    /// </summary>
    private const string InternalEmailDomain = "@internal.example";

    public static IReadOnlySet<string> Resolve(IEnumerable<string>? enabledModules, bool deliveryReleased)
    {
        // A non-null list always wins, even when empty, and then deliveryReleased is ignored;
        // blanks are dropped and keys trimmed, e.g. [" Delivery ", ""] gives {"Delivery"}.
        if (enabledModules is not null)
            return new HashSet<string>(enabledModules.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                                       StringComparer.OrdinalIgnoreCase);

        // Fallback legado (API sem EnabledModules): Delivery segue o flag do usuário/loja; o resto
        // fica desligado.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Legacy path: at most the delivery module, and only when the flag is set.
        if (deliveryReleased) set.Add(ModuleKeys.Delivery);
        return set;
    }

    public static bool IsEnabled(string moduleKey, string? userEmail, IReadOnlySet<string>? enabledModules)
    {
        // Internal users pass even when the set is null.
        if (IsInternal(userEmail)) return true;

        // A null set means no module is enabled.
        return enabledModules?.Contains(moduleKey) == true;
    }

    /// <summary>
    /// Trims the email and matches the suffix ignoring case.
    /// </summary>
    private static bool IsInternal(string? email)
        => !string.IsNullOrWhiteSpace(email)
           && email.Trim().EndsWith(InternalEmailDomain, StringComparison.OrdinalIgnoreCase);
}
