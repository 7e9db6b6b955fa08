/*
 * Drives a point-of-sale dialog that takes one product through a sequence of choices and produces
 * a cart result. The choices are a variation, add-on steps (yes/no, capped multi-select, or free
 * extras), packaging (eat here or takeaway) and a quantity. The constructor turns the product data
 * and its parsed wizard config into an ordered Steps list and wraps each step in a numbered group
 * view model. Selection changes from add-on items, packaging items and variation items all call
 * back into RefreshAll, which recomputes limit flags, group status, the summary, the running total
 * and whether confirming is allowed. LoadFromCartItem may be called after construction to replay
 * an existing cart line in edit mode. Confirm or Cancel then fills Result and invokes the close
 * callback.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Cart;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Wizard;

namespace Brilalin.LordaZo.Features.POS;

public partial class ProductWizardDialogViewModel : ObservableObject
{
    /// <summary>
    /// Source product; its price, addons, packagings, variations and wizard config feed every step
    /// and total.
    /// </summary>
    private readonly ProductDetailDto _product;
    /// <summary>
    /// Invoked by Confirm and Cancel after Result is set, so anything reading Result once the
    /// dialog closes sees the final value.
    /// </summary>
    private readonly Action _closeDialogAction;
    /// <summary>
    /// When false there is no packaging step and ShowQuantity is off.
    /// </summary>
    private readonly bool _includePackaging;
    /// <summary>
    /// Caller-supplied extra plus the chosen variant's price difference over the product price; it
    /// is added to every base price and total.
    /// </summary>
    private readonly decimal _committedExtraPrice;
    /// <summary>
    /// Passed through unchanged to the confirmed result.
    /// </summary>
    private readonly ProductVariantDto? _selectedVariant;
    /// <summary>
    /// Parsed once in the constructor; step order, per-step limits and repeat rules are read from
    /// it.
    /// </summary>
    private readonly WizardConfig _wizardConfig;
    /// <summary>
    /// Becomes true once a variation is picked or locked, including the base option; the variation
    /// group's done and missing state reads it.
    /// </summary>
    private bool _variationAnswered;
    /// <summary>
    /// True when a variation or the base option was fixed by the caller; no variation step is built
    /// and VariationPriceAdjustment becomes zero.
    /// </summary>
    private readonly bool _variationIsLocked;

    /// <summary>
    /// Quantity controls are offered only for standalone products sold with packaging, not for
    /// combos.
    /// </summary>
    public bool ShowQuantity { get; }
    /// <summary>
    /// Set by LoadFromCartItem; switches the confirm label to SALVAR.
    /// </summary>
    public bool IsEditMode { get; private set; }
    /// <summary>
    /// Null both before a choice and when the base option is chosen; _variationAnswered tells those
    /// two cases apart.
    /// </summary>
    public RecipeVariationDto? SelectedVariation { get; private set; }
    /// <summary>
    /// Null until Confirm succeeds or Cancel runs.
    /// </summary>
    public ProductWizardResult? Result { get; private set; }

    [ObservableProperty]
    private string productName = string.Empty;

    [ObservableProperty]
    private string comboContextText = string.Empty;

    [ObservableProperty]
    private string basePriceText = string.Empty;

    [ObservableProperty]
    private string runningTotalText = string.Empty;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    [ObservableProperty]
    private bool canConfirm;

    [ObservableProperty]
    private string blockedText = string.Empty;

    [ObservableProperty]
    private int quantity = 1;

    [ObservableProperty]
    private string confirmButtonText = string.Empty;

    /// <summary>
    /// Mirrors the titles of required groups still unanswered and is rewritten only when that list
    /// actually changes.
    /// </summary>
    public ObservableCollection<string> MissingGroupTitles { get; } = new();

    [ObservableProperty]
    private string selectionCountText = string.Empty;

    /// <summary>
    /// Rebuilt from scratch by RebuildSummary on every refresh.
    /// </summary>
    public ObservableCollection<WizardSummaryGroup> SummaryGroups { get; } = new();

    [ObservableProperty]
    private string packagingTotalText = string.Empty;

    /// <summary>
    /// This flag and the takeaway flag are kept mutually exclusive; both false means the packaging
    /// step is still unanswered.
    /// </summary>
    [ObservableProperty]
    private bool packagingEatHereSelected;

    [ObservableProperty]
    private bool packagingTakeawaySelected;

    /// <summary>
    /// Sets up prices and labels, builds the steps, applies variation-dependent limits, creates one
    /// group per step and fills packagings. The order matters: the config must be parsed before the
    /// steps that read it, limits need the steps, and packagings need the packaging step.
    /// </summary>
    public ProductWizardDialogViewModel(
        ProductDetailDto product,
        Action closeDialogAction,
        bool includePackaging = true,
        decimal committedExtraPrice = 0,
        RecipeVariationDto? lockedVariation = null,
        bool lockedVariationIsBase = false,
        ComboComponentContext? comboContext = null,
        ProductVariantDto? selectedVariant = null)
    {
        _product = product;
        _closeDialogAction = closeDialogAction;
        _includePackaging = includePackaging;
        _selectedVariant = selectedVariant;
        // Example: product 20.00, variant 25.00, committed extra 3.00 gives 3 + (25 - 20) = 8.00.
        _committedExtraPrice = committedExtraPrice + (selectedVariant != null ? selectedVariant.Price - product.Price : 0m);
        // Passing only lockedVariationIsBase locks the choice to the base product, leaving
        // SelectedVariation null.
        _variationIsLocked = lockedVariation != null || lockedVariationIsBase;
        ProductName = selectedVariant != null
            ? product.Name + " - " + selectedVariant.Label
            : product.Name;
        ComboContextText = comboContext?.DisplayText ?? string.Empty;
        ShowQuantity = includePackaging && !product.IsCombo;
        // While a variation is still open, only the product price is shown as a starting price.
        // Otherwise the text uses the committedExtraPrice argument as passed, without the variant
        // difference folded into _committedExtraPrice.
        BasePriceText = (product.HasVariations && !_variationIsLocked)
            ? "a partir de R$ " + product.Price.ToString("N2", new System.Globalization.CultureInfo("pt-BR"))
            : "base R$ " + (product.Price + committedExtraPrice).ToString("N2", new System.Globalization.CultureInfo("pt-BR"));

        // A locked choice counts as answered, so no variation group can block confirmation.
        if (_variationIsLocked)
        {
            SelectedVariation = lockedVariation;
            _variationAnswered = true;
        }

        _wizardConfig = WizardStepRules.Parse(product.WizardConfig);
        BuildSteps();
        // A locked variation supplies its value here; otherwise limits start from the no-variation
        // case.
        UpdateGroupLimitsForVariation(SelectedVariation?.VariationValue);
        // Group numbers are 1-based positions in Steps, and Groups stays index-aligned with Steps.
        for (var i = 0; i < Steps.Count; i++)
            Groups.Add(new ProductWizardGroupViewModel(Steps[i], i + 1, RefreshAll));

        PopulatePackagings();
        RefreshAll();
    }

    /// <summary>
    /// Order here is display order: variation first, then add-on steps, then packaging last.
    /// </summary>
    public List<ProductWizardStep> Steps { get; } = new();
    public ObservableCollection<ProductWizardGroupViewModel> Groups { get; } = new();
    public ObservableCollection<PackagingCheckItem> CurrentPackagings { get; } = new();

    /// <summary>
    /// Appends steps in display order; each of the three parts is optional depending on the product
    /// flags.
    /// </summary>
    private void BuildSteps()
    {
        if (_product.HasVariations && !_variationIsLocked)
        {
            // The step title is the first non-blank VariationType among the variations, falling
            // back to "Variação".
            var variationTitle = _product.RecipeVariations
                .Select(v => v.VariationType).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "Variação";
            Steps.Add(new ProductWizardStep { Title = variationTitle, StepType = ProductWizardStepType.VariationSelection, IsRequired = true });
            // The base-product option is always listed first, priced at the plain product price
            // and followed by the real variations in SortOrder.
            Variations.Add(new VariationItemViewModel(OnVariationSelected, _product.Price, _product.BaseVariationDisplayName));
            foreach (var variation in _product.RecipeVariations.OrderBy(v => v.SortOrder))
                Variations.Add(new VariationItemViewModel(variation, OnVariationSelected, _product.Price));
        }

        // The step-by-step flow takes precedence; HasAddons alone only yields the single combined
        // add-on step.
        if (_product.IsStepByStepFlow)
        {
            BuildStepByStepAddonSteps();
        }
        else if (_product.HasAddons)
        {
            BuildNormalAddonStep();
        }

        if (_includePackaging)
            Steps.Add(new ProductWizardStep { Title = "Embalagem", StepType = ProductWizardStepType.PackagingSelection, IsRequired = true });
    }

    /// <summary>
    /// Tags have the form "type:Title", with type "binary" or "multi". Addons sharing a tag form
    /// one step, and untagged addons fall into an optional Extras step.
    /// </summary>
    private void BuildStepByStepAddonSteps()
    {
        var taggedGroups = _product.ProductAddons
            .Where(a => !string.IsNullOrEmpty(a.WizardStepTag))
            .GroupBy(a => a.WizardStepTag!)
            .ToList();

        var stepOrder = _wizardConfig.StepOrder.ToList();
        // Tags listed in the config's StepOrder come first, in that order; unlisted tags sort
        // after them (int.MaxValue), and ties go by the group's smallest addon SortOrder. Example:
        // StepOrder ["multi:Molhos","binary:Gelo"] puts Molhos, then Gelo, then any other tags by
        // sort order.
        var orderedGroups = stepOrder.Count > 0
            ? taggedGroups.OrderBy(g =>
            {
                var idx = stepOrder.IndexOf(g.Key);
                return idx < 0 ? int.MaxValue : idx;
            }).ThenBy(g => g.Min(a => a.SortOrder)).ToList()
            : taggedGroups.OrderBy(g => g.Min(a => a.SortOrder)).ToList();

        foreach (var taggedGroup in orderedGroups)
        {
            var mode = taggedGroup.Key;
            var colonIdx = mode.IndexOf(':');
            // The type is matched case-insensitively; a tag without a colon uses the whole tag as
            // both type and title.
            var modeType = (colonIdx >= 0 ? mode[..colonIdx] : mode).ToLowerInvariant();
            var modeTitle = colonIdx >= 0 ? mode[(colonIdx + 1)..] : mode;

            // Tagged groups whose type is neither binary nor multi produce no step, so their
            // addons appear nowhere.
            if (modeType == "binary")
            {
                // A yes/no step represents just the first addon of its group in ProductAddons
                // order; required because an answer must be given.
                var addon = taggedGroup.First();
                Steps.Add(new ProductWizardStep
                {
                    Title = modeTitle,
                    StepType = ProductWizardStepType.BinaryChoice,
                    StepTag = mode,
                    BinaryAddon = addon,
                    IsRequired = true
                });
            }
            else if (modeType == "multi")
            {
                // Multi-select steps are optional; their caps come later from
                // UpdateGroupLimitsForVariation, not from here.
                var sorted = taggedGroup.OrderBy(a => a.SortOrder).ToList();
                Steps.Add(new ProductWizardStep
                {
                    Title = modeTitle,
                    StepType = ProductWizardStepType.MultiSelect,
                    StepTag = mode,
                    Addons = sorted.Select(a => new WizardAddonItemViewModel(a, RefreshAll)).ToList(),
                    IsRequired = false
                });
            }
        }

        // Untagged addons are still offered, as a separate optional step after the tagged ones.
        var nonTagged = _product.ProductAddons
            .Where(a => string.IsNullOrEmpty(a.WizardStepTag))
            .OrderBy(a => a.SortOrder).ToList();

        if (nonTagged.Any())
        {
            Steps.Add(new ProductWizardStep
            {
                Title = "Extras",
                StepType = ProductWizardStepType.AddonSelection,
                StepTag = null,
                Addons = nonTagged.Select(a => new WizardAddonItemViewModel(a, RefreshAll)).ToList(),
                IsRequired = false
            });
        }
    }

    /// <summary>
    /// Non-step-by-step products get every addon in one optional step, regardless of any tags.
    /// </summary>
    private void BuildNormalAddonStep()
    {
        var sorted = _product.ProductAddons.OrderBy(a => a.SortOrder).ToList();
        Steps.Add(new ProductWizardStep
        {
            Title = "Adicionais",
            StepType = ProductWizardStepType.AddonSelection,
            StepTag = null,
            Addons = sorted.Select(a => new WizardAddonItemViewModel(a, RefreshAll)).ToList(),
            IsRequired = false
        });
    }

    public ObservableCollection<VariationItemViewModel> Variations { get; } = new();

    /// <summary>
    /// Enforces a single selection across the list, then re-applies everything that depends on the
    /// variation: step limits and compatible packagings, followed by a full refresh.
    /// </summary>
    private void OnVariationSelected(VariationItemViewModel selected)
    {
        foreach (var v in Variations)
            v.IsSelected = v == selected;

        // Choosing the base option clears SelectedVariation yet still marks the step answered.
        SelectedVariation = selected.IsBaseProduct ? null : selected.Variation;
        _variationAnswered = true;
        UpdateGroupLimitsForVariation(SelectedVariation?.VariationValue);
        PopulatePackagings();
        RefreshAll();
    }

    /// <summary>
    /// Recomputes caps and repeat rules for tagged multi-select steps under the given variation and
    /// trims existing selections that no longer fit. A MaxGroupSelections of 0 means the step has
    /// no group cap.
    /// </summary>
    private void UpdateGroupLimitsForVariation(string? variationValue)
    {
        foreach (var step in Steps.Where(s => s.StepType == ProductWizardStepType.MultiSelect && s.StepTag != null))
        {
            step.MaxGroupSelections = WizardStepRules.ResolveStepLimit(_wizardConfig, step.StepTag!, variationValue);
            var stepAllows = WizardStepRules.StepAllowsRepeat(_wizardConfig, step.StepTag!, variationValue);
            if (step.Addons == null) continue;
            foreach (var addon in step.Addons)
            {
                var previous = addon.AllowsRepeat;
                addon.AllowsRepeat = stepAllows;
                // A per-addon unit cap applies only when repeats are allowed and the step has no
                // group cap; otherwise it is cleared.
                addon.RepeatUnitCap = stepAllows && step.MaxGroupSelections == 0
                    ? WizardStepRules.MaxUnitsFor(_wizardConfig, step.StepTag!, variationValue, addon.Addon.MinimumQuantity, addon.Addon.MaximumQuantity)
                    : null;
                // When repeats are turned off, a selected addon drops back to a single portion.
                if (previous && !stepAllows && addon.IsSelected && addon.Quantity > addon.PortionSize)
                    addon.Quantity = addon.PortionSize;
                // Rounds down to a whole number of portions within the cap, but never below one
                // portion. Example: cap 5, portion 2, quantity 8 gives 5 / 2 * 2 = 4; cap 1 with
                // portion 2 gives Max(2, 0) = 2.
                if (addon.RepeatUnitCap is { } repeatCap && addon.IsSelected && addon.Quantity > repeatCap)
                    addon.Quantity = Math.Max(addon.PortionSize, repeatCap / addon.PortionSize * addon.PortionSize);
            }

            // If the selected portions now exceed the new cap, every unlocked addon in the step is
            // deselected rather than partially trimmed.
            if (step.MaxGroupSelections > 0)
            {
                var selectedPortions = step.Addons.Where(a => a.IsSelected).Sum(a => a.Portions);
                if (selectedPortions > step.MaxGroupSelections)
                {
                    foreach (var a in step.Addons.Where(a => !a.Addon.IsLocked))
                        a.IsSelected = false;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the packaging choices for the current variation and does nothing when there is no
    /// packaging step.
    /// </summary>
    private void PopulatePackagings()
    {
        var packagingStep = Steps.FirstOrDefault(s => s.StepType == ProductWizardStepType.PackagingSelection);
        if (packagingStep == null) return;

        CurrentPackagings.Clear();
        // AppliesTo receives the selected variation id, or null for the base or unanswered case.
        var compatible = _product.ProductPackagings
            .Where(pp => pp.AppliesTo(SelectedVariation?.Id))
            .OrderBy(pp => pp.SortOrder).ToList();

        foreach (var p in compatible)
        {
            // New items inherit the takeaway state, so changing the variation after choosing
            // takeaway keeps every compatible packaging selected.
            var item = new PackagingCheckItem { Packaging = p, IsSelected = PackagingTakeawaySelected };
            // Toggling any packaging refreshes totals and the summary.
            item.PropertyChanged += (_, _) => RefreshAll();
            CurrentPackagings.Add(item);
        }

        // Totals and Confirm read the step's list, so it has to be refreshed from
        // CurrentPackagings each time that collection is rebuilt.
        packagingStep.Packagings = CurrentPackagings.ToList();
        UpdatePackagingTotalText();
    }

    private void UpdatePackagingTotalText()
    {
        var total = CurrentPackagings.Where(p => p.IsSelected).Sum(p => p.Packaging.ChargeAmount);
        // A zero total, including when nothing is selected, shows "Sem custo adicional".
        PackagingTotalText = total > 0
            ? "Embalagem: +R$ " + total.ToString("N2", new System.Globalization.CultureInfo("pt-BR"))
            : "Sem custo adicional";
    }

    /// <summary>
    /// Eating in deselects every packaging so it adds no charge, and flips the two flags
    /// exclusively.
    /// </summary>
    [RelayCommand] private void SelectPackagingEatHere()
    {
        foreach (var p in CurrentPackagings) p.IsSelected = false;
        PackagingEatHereSelected = true;
        PackagingTakeawaySelected = false;
        var step = Steps.FirstOrDefault(s => s.StepType == ProductWizardStepType.PackagingSelection);
        if (step != null) step.Packagings = CurrentPackagings.ToList();
        RefreshAll();
    }

    /// <summary>
    /// Takeaway selects every compatible packaging; there is no per-item choice here.
    /// </summary>
    [RelayCommand] private void SelectPackagingTakeaway()
    {
        foreach (var p in CurrentPackagings) p.IsSelected = true;
        PackagingEatHereSelected = false;
        PackagingTakeawaySelected = true;
        var step = Steps.FirstOrDefault(s => s.StepType == ProductWizardStepType.PackagingSelection);
        if (step != null) step.Packagings = CurrentPackagings.ToList();
        RefreshAll();
    }

    [RelayCommand] private void IncrementQuantity()
    {
        Quantity++;
        RefreshAll();
    }

    /// <summary>
    /// Quantity never goes below 1; at 1 the command does nothing, not even a refresh.
    /// </summary>
    [RelayCommand] private void DecrementQuantity()
    {
        if (Quantity > 1)
        {
            Quantity--;
            RefreshAll();
        }
    }

    /// <summary>
    /// Central recompute after any change. Limit flags run before group state, and the running
    /// total runs before blocked state; it also clears any earlier validation error.
    /// </summary>
    private void RefreshAll()
    {
        ValidationMessage = string.Empty;
        UpdateGroupLimitFlags();
        UpdatePackagingTotalText();

        foreach (var group in Groups)
            RefreshGroupState(group);

        RebuildSummary();
        UpdateRunningTotal();
        UpdateBlockedState();
    }

    /// <summary>
    /// Every addon in a capped multi-select step, selected or not, is flagged once the selected
    /// portions reach the cap. Example: cap 3 with portions 2 + 1 marks the whole step as at its
    /// limit.
    /// </summary>
    private void UpdateGroupLimitFlags()
    {
        foreach (var step in Steps.Where(s => s.StepType == ProductWizardStepType.MultiSelect && s.Addons != null))
        {
            var totalPortions = step.Addons!.Where(a => a.IsSelected).Sum(a => a.Portions);
            var atLimit = step.MaxGroupSelections > 0 && totalPortions >= step.MaxGroupSelections;
            foreach (var addon in step.Addons!)
                addon.IsGroupLimitReached = atLimit;
        }
    }

    /// <summary>
    /// Derives done, missing and status text for one group from its step. Only required variation,
    /// yes/no and packaging steps can be missing; add-on steps never block.
    /// </summary>
    private void RefreshGroupState(ProductWizardGroupViewModel group)
    {
        var step = group.Step;

        switch (step.StepType)
        {
            case ProductWizardStepType.VariationSelection:
                group.IsDone = _variationAnswered;
                group.IsMissing = step.IsRequired && !_variationAnswered;
                group.StatusText = !_variationAnswered ? "obrigatório" : SelectedVariation?.VariationValue ?? _product.BaseVariationDisplayName;
                break;

            case ProductWizardStepType.BinaryChoice:
                var answered = step.BinarySelected != null;
                group.IsDone = answered;
                group.IsMissing = step.IsRequired && !answered;
                group.StatusText = answered
                    ? (step.BinarySelected!.Value ? "Sim" : "Não")
                    : "obrigatório";
                break;

            case ProductWizardStepType.MultiSelect:
            case ProductWizardStepType.AddonSelection:
                var selected = step.Addons?.Where(a => a.IsSelected).ToList() ?? new();
                // Multi-select counts portions, while extras count quantities with a floor of 1
                // each. Example: extras with quantities 0 and 3 count 1 + 3 = 4.
                var total = step.StepType == ProductWizardStepType.MultiSelect
                    ? selected.Sum(a => a.Portions)
                    : selected.Sum(a => Math.Max(1, a.Quantity));
                group.IsDone = selected.Count > 0;
                // Required or automatic addons are enforced only at Confirm, by
                // ValidateAddonRequirements.
                group.IsMissing = false;
                group.StatusText = selected.Count > 0 ? string.Join(", ", selected.Select(a => a.Name)) : "nada escolhido";
                // Capped steps show "used/cap", for instance "2/3"; uncapped steps show "N
                // escolhidos".
                group.CountText = step.MaxGroupSelections > 0
                    ? $"{total}/{step.MaxGroupSelections}"
                    : total > 0 ? $"{total} escolhidos" : "0 escolhidos";
                group.CountIsFull = step.MaxGroupSelections > 0 && total >= step.MaxGroupSelections;
                break;

            case ProductWizardStepType.PackagingSelection:
                var packAnswered = PackagingEatHereSelected || PackagingTakeawaySelected;
                group.IsDone = packAnswered;
                group.IsMissing = step.IsRequired && !packAnswered;
                group.StatusText = !packAnswered
                    ? "obrigatório"
                    : PackagingEatHereSelected ? "Comer aqui" : "Levar";
                break;
        }
    }

    /// <summary>
    /// Rebuilds the summary shown beside the steps, using the same price terms as ComputeUnitTotal,
    /// and counts the choices made.
    /// </summary>
    private void RebuildSummary()
    {
        SummaryGroups.Clear();
        var culture = new System.Globalization.CultureInfo("pt-BR");
        string FormatPrice(decimal v) => "R$ " + v.ToString("N2", culture);

        var variationStep = Steps.FirstOrDefault(s => s.StepType == ProductWizardStepType.VariationSelection);
        // Includes the committed extra and any unlocked variation adjustment, so the base line
        // matches the base of the running total.
        var basePrice = _product.Price + _committedExtraPrice + VariationPriceAdjustment;
        // Shows the variation value, the base option's display name if the base was chosen, or the
        // product name when nothing is answered yet.
        var baseName = SelectedVariation != null
            ? SelectedVariation.VariationValue
            : _variationAnswered ? _product.BaseVariationDisplayName : ProductName;
        SummaryGroups.Add(new WizardSummaryGroup
        {
            Title = variationStep?.Title ?? "Produto",
            Lines = new List<WizardSummaryLine>
            {
                new WizardSummaryLine { Name = baseName, PriceText = FormatPrice(basePrice), IsBase = true }
            }
        });

        // Each yes answer, each selected addon (not each unit) and an answered packaging step
        // count as one choice.
        var chosenCount = 0;
        foreach (var step in Steps)
        {
            if (step.StepType == ProductWizardStepType.BinaryChoice)
            {
                if (step.BinarySelected == true && step.BinaryAddon != null)
                {
                    chosenCount++;
                    // A yes answer charges the addon price times its SelectedQuantity; a
                    // non-positive price is shown as "incluso".
                    var addonPrice = step.BinaryAddon.AdditionalPrice * step.BinaryAddon.SelectedQuantity;
                    SummaryGroups.Add(new WizardSummaryGroup
                    {
                        Title = step.Title,
                        Lines = new List<WizardSummaryLine>
                        {
                            new WizardSummaryLine
                            {
                                Name = step.BinaryAddon.AddonProductName,
                                PriceText = addonPrice > 0 ? "+ " + FormatPrice(addonPrice) : "incluso",
                                IsFree = addonPrice <= 0
                            }
                        }
                    });
                }
            }
            else if (step.StepType is ProductWizardStepType.MultiSelect or ProductWizardStepType.AddonSelection)
            {
                if (step.Addons != null)
                {
                    var sel = step.Addons.Where(a => a.IsSelected).ToList();
                    if (sel.Count > 0)
                    {
                        chosenCount += sel.Count;
                        SummaryGroups.Add(new WizardSummaryGroup
                        {
                            Title = step.Title,
                            Lines = sel.Select(a =>
                            {
                                // Line price is unit price times quantity, and the name gets a
                                // "×N" suffix only above one unit.
                                var p = a.Addon.AdditionalPrice * a.Quantity;
                                return new WizardSummaryLine
                                {
                                    Name = a.Quantity > 1 ? $"{a.Name} ×{a.Quantity}" : a.Name,
                                    PriceText = p > 0 ? "+ " + FormatPrice(p) : "incluso",
                                    IsFree = p <= 0
                                };
                            }).ToList()
                        });
                    }
                }
            }
            else if (step.StepType == ProductWizardStepType.PackagingSelection)
            {
                if (PackagingEatHereSelected || PackagingTakeawaySelected)
                {
                    chosenCount++;
                    var lines = new List<WizardSummaryLine>();
                    if (PackagingEatHereSelected)
                    {
                        lines.Add(new WizardSummaryLine { Name = "Comer aqui", PriceText = "—", IsFree = true });
                    }
                    else
                    {
                        var sel = CurrentPackagings?.Where(p => p.IsSelected).ToList() ?? new();
                        // Takeaway with no compatible packaging still gets a "Levar" line so the
                        // step appears as answered.
                        if (sel.Count == 0)
                        {
                            lines.Add(new WizardSummaryLine { Name = "Levar", PriceText = "—", IsFree = true });
                        }
                        else
                        {
                            lines.AddRange(sel.Select(p => new WizardSummaryLine
                            {
                                Name = p.Packaging.SupplyProductName,
                                PriceText = p.Packaging.ChargeAmount > 0 ? "+ " + FormatPrice(p.Packaging.ChargeAmount) : "incluso",
                                IsFree = p.Packaging.ChargeAmount <= 0
                            }));
                        }
                    }
                    SummaryGroups.Add(new WizardSummaryGroup { Title = step.Title, Lines = lines });
                }
            }
        }

        // Singular only for exactly one; zero reads "0 escolhas".
        SelectionCountText = chosenCount switch
        {
            1 => "1 escolha",
            _ => $"{chosenCount} escolhas"
        };
    }

    /// <summary>
    /// Zero for a locked variation and for the base option, so only an unlocked real variation
    /// shifts the price.
    /// </summary>
    private decimal VariationPriceAdjustment =>
        _variationIsLocked ? 0 : (SelectedVariation?.PriceAdjustment ?? 0);

    /// <summary>
    /// Unit price is product price + committed extra + variation adjustment + yes add-ons +
    /// selected addons times quantity + selected packaging charges. Example: 20 + 0 + 5 + 2×1 +
    /// 1.5×2 + 0.5 = 30.50.
    /// </summary>
    private decimal ComputeUnitTotal()
    {
        var total = _product.Price + _committedExtraPrice + VariationPriceAdjustment;
        foreach (var step in Steps)
        {
            if (step.StepType == ProductWizardStepType.BinaryChoice)
            {
                if (step.BinarySelected == true && step.BinaryAddon != null)
                    total += step.BinaryAddon.AdditionalPrice * step.BinaryAddon.SelectedQuantity;
            }
            else if (step.StepType == ProductWizardStepType.MultiSelect || step.StepType == ProductWizardStepType.AddonSelection)
            {
                if (step.Addons != null)
                    total += step.Addons.Where(a => a.IsSelected).Sum(a => a.Addon.AdditionalPrice * a.Quantity);
            }
            else if (step.StepType == ProductWizardStepType.PackagingSelection)
            {
                if (step.Packagings != null)
                    total += step.Packagings.Where(p => p.IsSelected).Sum(p => p.Packaging.ChargeAmount);
            }
        }
        return total;
    }

    private void UpdateRunningTotal()
    {
        // Multiplies the unit total by the quantity, so 30.50 × 2 shows R$ 61,00.
        var lineTotal = ComputeUnitTotal() * Quantity;
        RunningTotalText = "R$ " + lineTotal.ToString("N2", new System.Globalization.CultureInfo("pt-BR"));
        UpdateConfirmButtonText();
    }

    /// <summary>
    /// Reads RunningTotalText, so it must run after that text is updated.
    /// </summary>
    private void UpdateConfirmButtonText()
    {
        var action = IsEditMode ? "SALVAR" : ShowQuantity ? "ADICIONAR" : "CONFIRMAR";
        ConfirmButtonText = $"{action} · {RunningTotalText}";
    }

    /// <summary>
    /// Replays a cart line onto a freshly built wizard; IsEditMode is set first so the refreshes
    /// inside show SALVAR.
    /// </summary>
    public void LoadFromCartItem(CartItemDto item)
    {
        IsEditMode = true;

        if (Variations.Count > 0)
        {
            // A line without VariationId maps to the base option; selecting the variation before
            // restoring addons makes the limits and packagings of that variation apply first.
            var matchingVariation = item.VariationId.HasValue
                ? Variations.FirstOrDefault(v => !v.IsBaseProduct && v.Variation.Id == item.VariationId)
                : Variations.FirstOrDefault(v => v.IsBaseProduct);
            if (matchingVariation != null) OnVariationSelected(matchingVariation);
        }

        foreach (var step in Steps)
        {
            // Yes/no steps are answered through the group's commands: yes when the cart line holds
            // that addon's id, otherwise no.
            if (step.StepType == ProductWizardStepType.BinaryChoice && step.BinaryAddon != null)
            {
                var vm = Groups.First(g => g.Step == step);
                // Addons are matched by id only.
                if (item.SelectedAddons.Any(a => a.Addon.Id == step.BinaryAddon.Id))
                    vm.SelectBinaryYesCommand.Execute(null);
                else
                    vm.SelectBinaryNoCommand.Execute(null);
            }
            else if (step.Addons != null)
            {
                foreach (var addonVm in step.Addons)
                {
                    var existing = item.SelectedAddons
                        .FirstOrDefault(a => a.Addon.Id == addonVm.Addon.Id);
                    if (existing != null)
                    {
                        addonVm.IsSelected = true;
                        // Fixed-quantity addons and stored quantities of 0 or less keep the
                        // quantity the view model already has.
                        if (!addonVm.IsFixedQuantity && existing.Quantity > 0)
                            addonVm.Quantity = existing.Quantity;
                    }
                    else if (addonVm.IsSelected && addonVm.CanDeselect)
                    {
                        // Selected addons missing from the cart line are cleared only if they may
                        // be deselected, such as when they are not locked or automatic.
                        addonVm.IsSelected = false;
                    }
                }
            }
        }

        var hasPackaging = Steps.Any(s => s.StepType == ProductWizardStepType.PackagingSelection);
        // A line that never answered packaging leaves the step unanswered, so it stays required.
        if (hasPackaging && item.PackagingAnswered)
        {
            if (item.IsTakeaway)
                SelectPackagingTakeaway();
            else
                SelectPackagingEatHere();
        }

        // The stored quantity is clamped to at least 1.
        Quantity = Math.Max(1, item.Quantity);
        RefreshAll();
    }

    private void UpdateBlockedState()
    {
        var missing = Groups.Where(g => g.IsMissing).Select(g => g.Title).ToList();
        // Confirmation is allowed only when no group is missing; BlockedText lists the missing
        // group titles.
        CanConfirm = missing.Count == 0;
        BlockedText = missing.Count > 0
            ? "Falta escolher: " + string.Join(", ", missing)
            : string.Empty;

        // Atualiza MissingGroupTitles somente quando a lista mudar de fato
        if (!missing.SequenceEqual(MissingGroupTitles))
        {
            MissingGroupTitles.Clear();
            foreach (var t in missing)
                MissingGroupTitles.Add(t);
        }
    }

    /// <summary>
    /// Returns the message for the first failing addon in step order, or null when all pass.
    /// Automatic and required addons must be selected, and a selected required addon needs at least
    /// MinQuantity units.
    /// </summary>
    private string? ValidateAddonRequirements()
    {
        foreach (var step in Steps)
        {
            if (step.Addons == null) continue;
            foreach (var a in step.Addons)
            {
                var addon = a.Addon;

                if (addon.IsAutomatic && !a.IsSelected)
                    return $"O item \"{addon.AddonProductName}\" é automático e deve estar selecionado.";

                if (addon.IsRequired && !a.IsSelected)
                    return $"O item \"{addon.AddonProductName}\" é obrigatório.";

                if (addon.IsRequired && a.IsSelected && a.Quantity < addon.MinQuantity)
                    return $"O item \"{addon.AddonProductName}\" requer quantidade mínima de {addon.MinQuantity}.";
            }
        }
        return null;
    }

    [RelayCommand]
    private void Confirm()
    {
        // The blocked-state guard comes first; addon rules are checked only once every required
        // group is answered.
        if (!CanConfirm) return;

        var requirementError = ValidateAddonRequirements();
        // A failed rule shows its message and leaves the dialog open, with no Result set.
        if (requirementError != null)
        {
            ValidationMessage = requirementError;
            return;
        }
        ValidationMessage = string.Empty;

        // Collects addons in step order, using SelectedQuantity for yes answers and the item
        // quantity for the other addon steps.
        var addons = new List<SelectedAddonItem>();
        foreach (var step in Steps)
        {
            if (step.StepType == ProductWizardStepType.BinaryChoice)
            {
                if (step.BinarySelected == true && step.BinaryAddon != null)
                    addons.Add(new SelectedAddonItem
                    {
                        Addon = step.BinaryAddon,
                        Quantity = step.BinaryAddon.SelectedQuantity
                    });
            }
            else if (step.StepType == ProductWizardStepType.MultiSelect || step.StepType == ProductWizardStepType.AddonSelection)
            {
                if (step.Addons != null)
                {
                    foreach (var a in step.Addons.Where(x => x.IsSelected))
                        addons.Add(new SelectedAddonItem { Addon = a.Addon, Quantity = a.Quantity });
                }
            }
        }

        // Packagings come from the step's list, so eating in, which deselects them all, yields an
        // empty list.
        var packagings = new List<ProductPackagingDto>();
        var packagingStep = Steps.FirstOrDefault(s => s.StepType == ProductWizardStepType.PackagingSelection);
        if (packagingStep?.Packagings != null)
        {
            packagings = packagingStep.Packagings.Where(p => p.IsSelected).Select(p => p.Packaging).ToList();
        }

        // Quantity is assigned after creation, and the takeaway flag and original variant travel
        // with the result.
        Result = ProductWizardResult.CreateConfirmed(_product, SelectedVariation, addons, packagings, PackagingTakeawaySelected, _selectedVariant);
        Result.Quantity = Quantity;
        _closeDialogAction();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancelling always produces a result, so callers can tell a cancel apart from a dialog
        // that never finished.
        Result = ProductWizardResult.CreateCancelled(_product);
        _closeDialogAction();
    }
}
