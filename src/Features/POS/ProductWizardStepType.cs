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
    PackagingSelection
}
