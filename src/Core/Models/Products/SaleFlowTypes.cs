/*
 * Recognizes step-by-step sale flows, accepting both the current value and the legacy one.
 */
namespace Brilalin.LordaZo.Core.Models.Products;

/// <summary>
/// Valores conhecidos de SaleFlowType.
/// </summary>
public static class SaleFlowTypes
{
    public const string StepByStep = "StepByStep";
    public const string LegacyStepByStep = "AcaiWizard";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so null or "stepbystep" returns false.
    /// </summary>
    public static bool IsStepByStep(string? saleFlowType)
    {
        return string.Equals(saleFlowType, StepByStep, StringComparison.Ordinal)
            || string.Equals(saleFlowType, LegacyStepByStep, StringComparison.Ordinal);
    }
}
