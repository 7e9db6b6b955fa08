using System.Text.Json;

namespace Brilalin.LordaZo.Core.Wizard;

/// <summary>
/// As regras do guiado por etapa, tiradas do item (produto ou pacote) e da
/// variação que o vendedor escolheu, no formato que o backend já monta.
/// </summary>
public sealed class WizardConfig
{
    public WizardConfig(
        IReadOnlyList<string> stepOrder,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> limits,
        IReadOnlySet<string> repeatSteps)
    {
        StepOrder = stepOrder;
        Limits = limits;
        RepeatSteps = repeatSteps;
    }

    public IReadOnlyList<string> StepOrder { get; }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> Limits { get; }

    public IReadOnlySet<string> RepeatSteps { get; }

    public static readonly WizardConfig Empty = new(
        Array.Empty<string>(),
        new Dictionary<string, IReadOnlyDictionary<string, int>>(),
        new HashSet<string>());
}

public static class WizardStepRules
{
    /// <summary>A variação curinga que vale quando a etapa não é especificada por
    /// variação (mesmo valor que o backend usa: `*`).</summary>
    public const string BaseRecipeKey = "*";

    private const string StepOrderKey = "stepOrder";
    private const string RepeatStepsKey = "repeatSteps";
    private const string MultiPrefix = "multi:";

    /// <summary>
    /// Lê o JSON do produto/pacote (mesmo formato do contrato:
    /// <c>{"multi:pizzas":{"P":2,"M":4},"stepOrder":[...],"repeatSteps":[...]}</c>).
    /// JSON inválido nunca derruba a venda; devolve configuração vazia.
    /// </summary>
    public static WizardConfig Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return WizardConfig.Empty;

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return WizardConfig.Empty;

            var stepOrder = new List<string>();
            var repeatSteps = new HashSet<string>(StringComparer.Ordinal);
            var limits = new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.Ordinal);

            foreach (var property in root.EnumerateObject())
            {
                // stepOrder and repeatSteps are reserved names; every other key that holds an
                // object is read as a step's limits by variation.
                if (property.Name == StepOrderKey || property.Name == RepeatStepsKey)
                {
                    if (property.Value.ValueKind != JsonValueKind.Array)
                        continue;

                    // stepOrder is a list and keeps order and duplicates; repeatSteps is an
                    // ordinal set, so duplicates collapse.
                    var target = property.Name == StepOrderKey ? (ICollection<string>)stepOrder : repeatSteps;
                    foreach (var element in property.Value.EnumerateArray())
                    {
                        if (element.ValueKind == JsonValueKind.String && element.GetString() is { } value)
                            target.Add(value);
                    }
                    continue;
                }

                if (property.Value.ValueKind != JsonValueKind.Object)
                    continue;

                var byVariation = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var variation in property.Value.EnumerateObject())
                {
                    // Only positive whole numbers that fit in an int count; zero, negatives,
                    // decimals and strings are dropped, so a missing limit and 0 mean the same.
                    if (variation.Value.ValueKind == JsonValueKind.Number
                        && variation.Value.TryGetInt32(out var max)
                        && max > 0)
                    {
                        byVariation[variation.Name] = max;
                    }
                }

                // A step with no valid limit is left out, so ResolveStepLimit returns 0 for it.
                if (byVariation.Count > 0)
                    limits[property.Name] = byVariation;
            }

            return new WizardConfig(stepOrder, limits, repeatSteps);
        }
        catch (JsonException)
        {
            return WizardConfig.Empty;
        }
    }

    /// <summary>
    /// Máximo de unidades da etapa para esta variação (o produto sempre usa um
    /// valor por variação; a base é a chave curinga <c>*</c>). `0` quando a
    /// etapa não tem limite configurado.
    /// </summary>
    public static int ResolveStepLimit(WizardConfig config, string? tag, string? variationValue)
    {
        // The prefix check ignores case, but dictionary lookups are ordinal, so "MULTI:pizzas"
        // passes here yet misses a key stored as "multi:pizzas".
        if (tag is null || !tag.StartsWith(MultiPrefix, StringComparison.OrdinalIgnoreCase))
            return 0;

        if (!config.Limits.TryGetValue(tag, out var byVariation))
            return 0;

        // With a null variation the "*" base key is used; a variation that is not listed does not
        // fall back to "*" and gives 0.
        return byVariation.TryGetValue(variationValue ?? BaseRecipeKey, out var limit) ? limit : 0;
    }

    public static bool StepAllowsRepeat(WizardConfig config, string? tag, string? variationValue)
        => tag is not null
           && tag.StartsWith(MultiPrefix, StringComparison.OrdinalIgnoreCase)
           && config.RepeatSteps.Contains(tag);

    /// <summary>
    /// Quantas unidades o item vendido pode ter enquanto o carrinho está aberto:
    /// com etapa repetível e limite configurado, é o limite da etapa
    /// multiplicado pela porção mínima (ex.: limite 4 pizzas de um item que
    /// serve 2 → a linha pode chegar a 8). Fora disso vale o teto próprio de
    /// venda do item, ou <c>null</c> (sem limite) quando ele não existe.
    /// O backend continua validando o orçamento exato.
    /// </summary>
    public static int? MaxUnitsFor(
        WizardConfig config,
        string? tag,
        string? variationValue,
        int? minimumQuantity,
        int? maximumQuantity)
    {
        var stepLimit = ResolveStepLimit(config, tag, variationValue);
        // Both conditions are needed: a repeatable step with no limit, or a limited step that is
        // not repeatable, falls through to the item's own maximum.
        if (stepLimit > 0 && StepAllowsRepeat(config, tag, variationValue))
            return PortionSize(minimumQuantity) * stepLimit;

        // A maximum of 0 or less means no limit and becomes null.
        return maximumQuantity is > 0 ? maximumQuantity : null;
    }

    /// <summary>Quantas unidades uma porção do item serve (quantidade mínima,
    /// nunca menos que 1).</summary>
    public static int PortionSize(int? minimumQuantity)
        => Math.Max(1, minimumQuantity ?? 1);

    /// <summary>Porções para servir <paramref name="units"/> de um item, cada uma
    /// com <see cref="PortionSize"/> unidades. `0` para 0 unidades.</summary>
    public static int PortionsOf(int units, int? minimumQuantity)
    {
        if (units <= 0)
            return 0;

        var portion = PortionSize(minimumQuantity);
        // Division rounded up: 5 units with portion 2 gives (5+1)/2 = 3 portions.
        return (units + portion - 1) / portion;
    }
}
