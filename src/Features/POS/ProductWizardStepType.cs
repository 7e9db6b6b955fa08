using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Features.POS;

public enum ProductWizardStepType
{
    /// <summary>
    /// Order here is the order of wizard steps shown.
    /// </summary>
    VariationSelection,
    BinaryChoice,
    MultiSelect,
    AddonSelection,
    PackagingSelection,

    /// <summary>
    /// Read by the wizard dialog's groups (IsAddonGroup): the same values as the two add-on steps.
    /// </summary>
    OptionalGroup = MultiSelect,
    MinimumGroup = AddonSelection
}
