/*
 * Drives a point-of-sale dialog that walks the user through configuring one product: picking a
 * variation, answering yes/no and multi-select addon steps, choosing extras and choosing
 * packaging. The constructor builds an ordered Steps list once from the product and its parsed
 * wizard config. ShowStep then maps the current step onto the observable flags and texts the view
 * binds to. Selection state lives on the step objects and their addon view models, so most choices
 * survive moving back and forth, though packaging is rebuilt each time its step is shown.
 * Callbacks from the item view models recompute group limits and the running total. Confirm
 * validates addons, gathers every step's selections into a ProductWizardResult and closes the
 * dialog; Cancel records a cancelled result and closes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Wizard;

namespace Brilalin.LordaZo.Features.POS;

public partial class LegacyProductWizardDialogViewModel : ObservableObject
{
    private readonly ProductDetailDto _product;
    private readonly Action _closeDialogAction;
    private readonly bool _includePackaging;
    /// <summary>
    /// Extra cost already fixed before the wizard opens, plus the price gap of a chosen product
    /// variant. For example, with a product price of 20, a variant price of 25 and a committed 3,
    /// this holds 3 + 5 = 8, so the running total starts at 28.
    /// </summary>
    private readonly decimal _committedExtraPrice;
    private readonly ProductVariantDto? _selectedVariant;
    private readonly WizardConfig _wizardConfig;

    /// <summary>
    /// Built once in the constructor and never reordered afterwards. CurrentStepIndex indexes into
    /// this list, and every recalculation walks all of it.
    /// </summary>
    public List<ProductWizardStep> Steps { get; } = new();
    public ObservableCollection<VariationItemViewModel> Variations { get; } = new();
    /// <summary>
    /// Holds the same item view models as the current step's Addons list, so selecting an item in
    /// the view changes the step's own state.
    /// </summary>
    public ObservableCollection<WizardAddonItemViewModel> CurrentAddons { get; } = new();
    public ObservableCollection<PackagingCheckItem> CurrentPackagings { get; } = new();

    public RecipeVariationDto? SelectedVariation { get; private set; }
    public ProductWizardResult? Result { get; private set; }

    /// <summary>
    /// True when the caller passed a variation or flagged the base product as locked. No variation
    /// step is built in that case, and its price adjustment is left out of the running total.
    /// </summary>
    private readonly bool _variationIsLocked;

    [ObservableProperty] private int _currentStepIndex;
    [ObservableProperty] private string _productName = string.Empty;
    [ObservableProperty] private string _comboContextText = string.Empty;
    [ObservableProperty] private string _runningTotalText = string.Empty;
    [ObservableProperty] private string _stepTitle = string.Empty;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _stepDescription = string.Empty;
    [ObservableProperty] private string _stepBadgeText = string.Empty;
    [ObservableProperty] private bool _stepBadgeIsRequired;
    [ObservableProperty] private bool _canGoBack;
    [ObservableProperty] private bool _canGoNext = true;
    [ObservableProperty] private bool _isLastStep;
    [ObservableProperty] private bool _showVariationStep;
    [ObservableProperty] private bool _showBinaryStep;
    [ObservableProperty] private bool _showMultiSelectStep;
    [ObservableProperty] private bool _showAddonSelectionStep;
    [ObservableProperty] private bool _showPackagingStep;
    [ObservableProperty] private string _validationMessage = string.Empty;
    [ObservableProperty] private string _groupLimitText = string.Empty;
    [ObservableProperty] private bool _binaryYesSelected;
    [ObservableProperty] private bool _binaryNoSelected;
    [ObservableProperty] private string _packagingTotalText = string.Empty;
    [ObservableProperty] private bool _packagingEatHereSelected;
    [ObservableProperty] private bool _packagingTakeawaySelected;

    public LegacyProductWizardDialogViewModel(ProductDetailDto product, Action closeDialogAction, bool includePackaging = true, decimal committedExtraPrice = 0m, RecipeVariationDto? lockedVariation = null, bool lockedVariationIsBase = false, ComboComponentContext? comboContext = null, ProductVariantDto? selectedVariant = null)
    {
        _product = product;
        _closeDialogAction = closeDialogAction;
        _includePackaging = includePackaging;
        _selectedVariant = selectedVariant;
        // A variant's price difference is folded in here once, so UpdateRunningTotal never needs
        // to look at _selectedVariant.
        _committedExtraPrice = committedExtraPrice + (selectedVariant != null ? selectedVariant.Price - product.Price : 0);
        _variationIsLocked = lockedVariation != null || lockedVariationIsBase;

        ProductName = selectedVariant != null ? $"{product.Name} - {selectedVariant.Label}" : product.Name;
        ComboContextText = comboContext?.DisplayText ?? string.Empty;

        if (_variationIsLocked)
            SelectedVariation = lockedVariation;

        _wizardConfig = WizardStepRules.Parse(product.WizardConfig);

        BuildSteps();
        // Runs after BuildSteps because it sets limits on the multi-select steps, which must exist
        // first. With a locked variation, it applies that variation's limits from the start.
        UpdateGroupLimitsForVariation(SelectedVariation?.VariationValue);
        UpdateRunningTotal();
        ShowStep(0);
    }

    private void BuildSteps()
    {
        if (_product.HasVariations && !_variationIsLocked)
        {
            // The step is titled after the first non-blank VariationType among the recipe
            // variations, and falls back to "Variação" when there is none.
            var stepTitle = _product.RecipeVariations.Select(v => v.VariationType).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "Variação";
            Steps.Add(new ProductWizardStep { Title = stepTitle, StepType = ProductWizardStepType.VariationSelection, IsRequired = true });

            // The base product is always offered as the first choice, ahead of the recipe
            // variations. Picking it leaves SelectedVariation null.
            Variations.Add(new VariationItemViewModel(OnVariationSelected, _product.Price, _product.BaseVariationDisplayName));

            foreach (var v in _product.RecipeVariations.OrderBy(v => v.SortOrder))
                Variations.Add(new VariationItemViewModel(v, OnVariationSelected, _product.Price));
        }

        if (_product.IsStepByStepFlow)
        {
            BuildStepByStepAddonSteps();
        }
        else if (_product.HasAddons)
        {
            BuildNormalAddonStep();
        }

        // Packaging, when included, is always the last step. This is why Confirm can find it with
        // FirstOrDefault.
        if (_includePackaging)
            Steps.Add(new ProductWizardStep { Title = "Embalagem", StepType = ProductWizardStepType.PackagingSelection, IsRequired = false });
    }

    private void BuildStepByStepAddonSteps()
    {
        // Only addons with a WizardStepTag become their own steps. Addons sharing a tag go into
        // one group, and so into one step.
        var groupedAddons = _product.ProductAddons!
            .Where(a => !string.IsNullOrEmpty(a.WizardStepTag))
            .GroupBy(a => a.WizardStepTag!)
            .ToList();

        var stepOrder = _wizardConfig.StepOrder.ToList();
        // Groups whose tag appears in the config's StepOrder come first, in that order. Unlisted
        // tags rank at int.MaxValue and follow them, and ties are broken by each group's lowest
        // addon SortOrder. With StepOrder ["multi:B"], a group "multi:B" comes before "binary:A"
        // even if A has a lower SortOrder.
        var orderedGroups = stepOrder.Count > 0
            ? groupedAddons.OrderBy(g => { var idx = stepOrder.IndexOf(g.Key); return idx >= 0 ? idx : int.MaxValue; })
                           .ThenBy(g => g.Min(a => a.SortOrder)).ToList()
            : groupedAddons.OrderBy(g => g.Min(a => a.SortOrder)).ToList();

        foreach (var group in orderedGroups)
        {
            var tag = group.Key;
            // A tag is split on its first colon only. "multi:Molhos" gives type "multi" and title
            // "Molhos". A tag with no colon becomes both the type and the title.
            var parts = tag.Split(':', 2);
            var type = parts[0].ToLowerInvariant();
            var title = parts.Length > 1 ? parts[1] : tag;

            // Groups whose type is neither binary nor multi add no step. Because their addons
            // carry a tag, they are also kept out of the Extras step below.
            if (type == "binary")
            {
                // A binary step represents one addon: the first in the group's source order. Any
                // other addons sharing the tag are not shown.
                var addon = group.First();
                Steps.Add(new ProductWizardStep
                {
                    Title = title,
                    StepType = ProductWizardStepType.BinaryChoice,
                    StepTag = tag,
                    BinaryAddon = addon,
                    IsRequired = false
                });
            }
            else if (type == "multi")
            {
                var orderedAddons = group.OrderBy(a => a.SortOrder).ToList();
                var step = new ProductWizardStep
                {
                    Title = title,
                    StepType = ProductWizardStepType.MultiSelect,
                    StepTag = tag,
                    Addons = orderedAddons.Select(a => new WizardAddonItemViewModel(a, OnMultiSelectChanged)).ToList(),
                    IsRequired = false
                };
                Steps.Add(step);
            }
        }

        // Untagged addons are collected into one trailing "Extras" step, which is added only when
        // at least one such addon exists.
        var standaloneAddons = _product.ProductAddons!
            .Where(a => string.IsNullOrEmpty(a.WizardStepTag))
            .OrderBy(a => a.SortOrder)
            .ToList();

        if (standaloneAddons.Any())
        {
            Steps.Add(new ProductWizardStep
            {
                Title = "Extras",
                StepType = ProductWizardStepType.AddonSelection,
                StepTag = null,
                Addons = standaloneAddons.Select(a => new WizardAddonItemViewModel(a, OnAddonSelectionChanged)).ToList(),
                IsRequired = false
            });
        }
    }

    private void BuildNormalAddonStep()
    {
        // Used when the product is not in step-by-step mode. Every addon, tagged or not, goes into
        // a single "Adicionais" step.
        var addons = _product.ProductAddons!.OrderBy(a => a.SortOrder).ToList();
        Steps.Add(new ProductWizardStep
        {
            Title = "Adicionais",
            StepType = ProductWizardStepType.AddonSelection,
            StepTag = null,
            Addons = addons.Select(a => new WizardAddonItemViewModel(a, OnAddonSelectionChanged)).ToList(),
            IsRequired = false
        });
    }

    private void OnVariationSelected(VariationItemViewModel selected)
    {
        // Variation choices are exclusive: every item except the one clicked is cleared.
        foreach (var v in Variations)
            v.IsSelected = (v == selected);

        SelectedVariation = selected.IsBaseProduct ? null : selected.Variation;

        CanGoNext = true;
        // A variation can change the group limits and repeat rules of later multi-select steps, so
        // they are recomputed before the total.
        UpdateGroupLimitsForVariation(SelectedVariation?.VariationValue);
        UpdateRunningTotal();

        // Picking a variation advances the wizard automatically unless this is the last step.
        if (!IsLastStep) GoNext();
    }

    private void UpdateGroupLimitsForVariation(string? variationValue)
    {
        // Only tagged multi-select steps have limits. A MaxGroupSelections of 0 means the group
        // has no portion limit.
        foreach (var step in Steps.Where(s => s.StepType == ProductWizardStepType.MultiSelect && s.StepTag != null))
        {
            step.MaxGroupSelections = WizardStepRules.ResolveStepLimit(_wizardConfig, step.StepTag!, variationValue);
            var stepRepeats = WizardStepRules.StepAllowsRepeat(_wizardConfig, step.StepTag!, variationValue);

            if (step.Addons is not null)
            {
                foreach (var vm in step.Addons)
                {
                    var previouslyRepeats = vm.AllowsRepeat;
                    vm.AllowsRepeat = stepRepeats;
                    // A per-item unit cap is computed only when repeats are allowed and the group
                    // itself is unlimited. Otherwise the cap is cleared.
                    vm.RepeatUnitCap = stepRepeats && step.MaxGroupSelections == 0
                        ? WizardStepRules.MaxUnitsFor(_wizardConfig, step.StepTag!, variationValue,
                            vm.Addon.MinimumQuantity, vm.Addon.MaximumQuantity)
                        : null;

                    // When a variation switch turns repeats off, any selected item holding more
                    // than one portion is cut back to a single portion.
                    if (previouslyRepeats && !stepRepeats && vm.IsSelected && vm.Quantity > vm.PortionSize)
                        vm.Quantity = vm.PortionSize;

                    if (vm.RepeatUnitCap is int cap && vm.IsSelected && vm.Quantity > cap)
                        vm.Quantity = Math.Max(vm.PortionSize, cap / vm.PortionSize * vm.PortionSize);
                }

                if (step.MaxGroupSelections > 0)
                {
                    // If the new limit is smaller than the portions already chosen, the whole
                    // group is cleared except locked addons. Selections are not trimmed one by
                    // one.
                    var selectedPortions = step.Addons.Where(a => a.IsSelected).Sum(a => a.Portions);
                    if (selectedPortions > step.MaxGroupSelections)
                        foreach (var a in step.Addons.Where(a => !a.Addon.IsLocked))
                            a.IsSelected = false;
                }
            }
        }
    }

    private void OnMultiSelectChanged()
    {
        UpdateGroupLimitText();
        UpdateRunningTotal();
    }

    private void UpdateGroupLimitText()
    {
        // Works only on the step currently shown, so changes raised from a step that is not on
        // screen leave the text unchanged.
        var step = Steps[CurrentStepIndex];
        if (step.StepType != ProductWizardStepType.MultiSelect || step.Addons is null)
            return;

        // Counts portions, not items, so one item worth two portions uses two slots of the limit.
        var selected = step.Addons.Where(a => a.IsSelected).Sum(a => a.Portions);
        var max = step.MaxGroupSelections;

        if (max > 0)
        {
            GroupLimitText = $"{selected} de {max} selecionados";
            // Once the limit is reached, the flag is set on every item in the group, selected or
            // not. With max 3 and 3 portions chosen, the text reads "3 de 3 selecionados".
            var reached = selected >= max;
            foreach (var a in step.Addons)
                a.IsGroupLimitReached = reached;
        }
        else
        {
            GroupLimitText = selected > 0 ? $"{selected} selecionados" : string.Empty;
            foreach (var a in step.Addons)
                a.IsGroupLimitReached = false;
        }
    }

    private void OnAddonSelectionChanged()
    {
        UpdateRunningTotal();
    }

    private void OnPackagingChanged()
    {
        UpdatePackagingTotalText();
        UpdateRunningTotal();
    }

    private void UpdatePackagingTotalText()
    {
        // Each selected packaging's charge counts once, with no quantity factor.
        var total = CurrentPackagings.Where(p => p.IsSelected).Sum(p => p.Packaging.ChargeAmount);
        PackagingTotalText = total > 0
            ? $"Embalagem: +R$ {total.ToString("N2", new CultureInfo("pt-BR"))}"
            : "Sem custo adicional";
    }

    private void PopulatePackagingStep()
    {
        // The list is rebuilt from scratch each time the step is shown. Returning to this step
        // therefore clears earlier packaging choices and both eat-here and takeaway flags.
        CurrentPackagings.Clear();
        var applicable = _product.ProductPackagings!
            .Where(pp => pp.AppliesTo(SelectedVariation?.Id))
            .OrderBy(pp => pp.SortOrder)
            .ToList();

        foreach (var pp in applicable)
        {
            var item = new PackagingCheckItem { Packaging = pp, IsSelected = false };
            item.PropertyChanged += (_, _) => OnPackagingChanged();
            CurrentPackagings.Add(item);
        }

        PackagingEatHereSelected = false;
        PackagingTakeawaySelected = false;

        // The step keeps a list of the same item objects, so UpdateRunningTotal and Confirm read
        // packaging state from the step, not from CurrentPackagings.
        Steps[CurrentStepIndex].Packagings = CurrentPackagings.ToList();
        UpdatePackagingTotalText();
    }

    private void UpdateRunningTotal()
    {
        // The total is recomputed from the base every time rather than adjusted by increments, so
        // any callback can call this in any order.
        var total = _product.Price + _committedExtraPrice;

        if (SelectedVariation != null && !_variationIsLocked)
            total += SelectedVariation.PriceAdjustment;

        foreach (var step in Steps)
        {
            if (step.StepType == ProductWizardStepType.BinaryChoice && step.BinarySelected == true && step.BinaryAddon != null)
                total += step.BinaryAddon.AdditionalPrice * step.BinaryAddon.SelectedQuantity;

            if ((step.StepType == ProductWizardStepType.MultiSelect || step.StepType == ProductWizardStepType.AddonSelection) && step.Addons != null)
                total += step.Addons.Where(a => a.IsSelected).Sum(a => a.Addon.AdditionalPrice * a.Quantity);

            if (step.StepType == ProductWizardStepType.PackagingSelection && step.Packagings != null)
                total += step.Packagings.Where(p => p.IsSelected).Sum(p => p.Packaging.ChargeAmount);
        }

        // Formatted with pt-BR rules, so 1234.5 shows as "R$ 1.234,50".
        RunningTotalText = "R$ " + total.ToString("N2", new CultureInfo("pt-BR"));
    }

    private void ShowStep(int index)
    {
        // Out-of-range indexes are ignored, so GoNext and GoBack at the ends leave the current
        // step unchanged.
        if (index < 0 || index >= Steps.Count)
            return;

        // A message from an earlier failed Confirm is cleared on every step change.
        ValidationMessage = string.Empty;

        CurrentStepIndex = index;
        var step = Steps[index];

        StepTitle = step.Title;
        ProgressText = $"{index + 1}/{Steps.Count}";
        CanGoBack = index > 0;
        IsLastStep = index == Steps.Count - 1;
        StepBadgeIsRequired = step.IsRequired;
        StepBadgeText = step.IsRequired ? "Obrigatório" : "Opcional";

        ShowVariationStep = step.StepType == ProductWizardStepType.VariationSelection;
        ShowBinaryStep = step.StepType == ProductWizardStepType.BinaryChoice;
        ShowMultiSelectStep = step.StepType == ProductWizardStepType.MultiSelect;
        ShowAddonSelectionStep = step.StepType == ProductWizardStepType.AddonSelection;
        ShowPackagingStep = step.StepType == ProductWizardStepType.PackagingSelection;

        if (step.StepType == ProductWizardStepType.VariationSelection)
        {
            StepDescription = $"Escolha: {step.Title}";
            CanGoNext = true;
        }
        else if (step.StepType == ProductWizardStepType.BinaryChoice)
        {
            StepDescription = $"\"{step.Title}\"";
            BinaryYesSelected = step.BinarySelected == true;
            BinaryNoSelected = step.BinarySelected == false;
            // Next is disabled until the binary question is answered. A step answered earlier
            // re-enables it when revisited.
            CanGoNext = step.BinarySelected != null;
        }
        else if (step.StepType == ProductWizardStepType.MultiSelect)
        {
            StepDescription = "Selecione os itens desejados";
            CurrentAddons.Clear();
            if (step.Addons != null)
                foreach (var a in step.Addons)
                    CurrentAddons.Add(a);
            CanGoNext = true;
            // Runs after CurrentStepIndex is set, because UpdateGroupLimitText reads the current
            // step.
            UpdateGroupLimitText();
        }
        else if (step.StepType == ProductWizardStepType.AddonSelection)
        {
            StepDescription = "Selecione os adicionais desejados";
            CurrentAddons.Clear();
            if (step.Addons != null)
                foreach (var a in step.Addons)
                    CurrentAddons.Add(a);
            CanGoNext = true;
        }
        else if (step.StepType == ProductWizardStepType.PackagingSelection)
        {
            StepDescription = "\"Para comer aqui ou levar?\"";
            PopulatePackagingStep();
            CanGoNext = true;
        }
    }

    [RelayCommand]
    private void SelectBinaryYes()
    {
        var step = Steps[CurrentStepIndex];
        // Guards against the command firing while a non-binary step is shown, since
        // Steps[CurrentStepIndex] would then be the wrong kind.
        if (step.StepType != ProductWizardStepType.BinaryChoice)
            return;

        step.BinarySelected = true;
        BinaryYesSelected = true;
        BinaryNoSelected = false;
        CanGoNext = true;
        UpdateRunningTotal();

        // Answering advances automatically except on the last step, where the user confirms
        // instead.
        if (!IsLastStep)
            GoNext();
    }

    [RelayCommand]
    private void SelectBinaryNo()
    {
        var step = Steps[CurrentStepIndex];
        if (step.StepType != ProductWizardStepType.BinaryChoice)
            return;

        step.BinarySelected = false;
        BinaryYesSelected = false;
        BinaryNoSelected = true;
        CanGoNext = true;
        UpdateRunningTotal();

        if (!IsLastStep)
            GoNext();
    }

    [RelayCommand]
    private void SelectPackagingEatHere()
    {
        // Eating here means no packaging: every applicable packaging is deselected.
        foreach (var p in CurrentPackagings)
            p.IsSelected = false;
        PackagingEatHereSelected = true;
        PackagingTakeawaySelected = false;
        CanGoNext = true;
        UpdatePackagingTotalText();
        UpdateRunningTotal();
        Steps[CurrentStepIndex].Packagings = CurrentPackagings.ToList();

        if (!IsLastStep)
            GoNext();
    }

    [RelayCommand]
    private void SelectPackagingTakeaway()
    {
        // Takeaway selects every packaging that applies to the current variation. Its flag is also
        // passed to the result in Confirm.
        foreach (var p in CurrentPackagings)
            p.IsSelected = true;
        PackagingEatHereSelected = false;
        PackagingTakeawaySelected = true;
        CanGoNext = true;
        UpdatePackagingTotalText();
        UpdateRunningTotal();
        Steps[CurrentStepIndex].Packagings = CurrentPackagings.ToList();

        if (!IsLastStep)
            GoNext();
    }

    [RelayCommand]
    private void GoNext()
    {
        // Navigation moves one step at a time within bounds and does not itself check CanGoNext.
        if (CurrentStepIndex < Steps.Count - 1)
            ShowStep(CurrentStepIndex + 1);
    }

    [RelayCommand]
    private void GoBack()
    {
        if (CurrentStepIndex > 0)
            ShowStep(CurrentStepIndex - 1);
    }

    private string? ValidateAddonRequirements()
    {
        // Checks only steps with an Addons list: multi-select, extras and normal addon steps. It
        // returns the first failure found, checking automatic addons before required ones and
        // presence before minimum quantity. Null means every check passed.
        foreach (var step in Steps)
        {
            if (step.Addons == null) continue;
            foreach (var vm in step.Addons!)
            {
                var addon = vm.Addon;
                if (addon.IsAutomatic && !vm.IsSelected)
                    return $"O item \"{addon.AddonProductName}\" é automático e deve estar selecionado.";
                if (addon.IsRequired)
                {
                    if (!vm.IsSelected)
                        return $"O item \"{addon.AddonProductName}\" é obrigatório.";
                    if (vm.IsSelected && vm.Quantity < addon.MinQuantity)
                        return $"O item \"{addon.AddonProductName}\" requer quantidade mínima de {addon.MinQuantity}.";
                }
            }
        }
        return null;
    }

    [RelayCommand]
    private void Confirm()
    {
        var validationMessage = ValidateAddonRequirements();
        if (validationMessage != null)
        {
            ValidationMessage = validationMessage;
            return;
        }

        ValidationMessage = string.Empty;

        var allSelectedAddons = new List<SelectedAddonItem>();

        // Addons are gathered in step order, so the result lists them as the wizard presented
        // them.
        foreach (var step in Steps)
        {
            if (step.StepType == ProductWizardStepType.BinaryChoice && step.BinarySelected == true && step.BinaryAddon != null)
                allSelectedAddons.Add(new SelectedAddonItem { Addon = step.BinaryAddon, Quantity = step.BinaryAddon.SelectedQuantity });
            else if ((step.StepType == ProductWizardStepType.MultiSelect || step.StepType == ProductWizardStepType.AddonSelection) && step.Addons != null)
            {
                foreach (var a in step.Addons.Where(a => a.IsSelected))
                    allSelectedAddons.Add(new SelectedAddonItem { Addon = a.Addon, Quantity = a.Quantity });
            }
        }

        var selectedPackagings = new List<ProductPackagingDto>();

        // Packagings are read from the step's list, which already reflects eat-here, takeaway or
        // individual toggles.
        var pkgStep = Steps.FirstOrDefault(s => s.StepType == ProductWizardStepType.PackagingSelection);
        if (pkgStep?.Packagings != null)
            selectedPackagings = pkgStep.Packagings.Where(p => p.IsSelected).Select(p => p.Packaging).ToList();

        // Result is assigned before the close action runs, so code triggered by closing can
        // already read it.
        Result = ProductWizardResult.CreateConfirmed(_product, SelectedVariation, allSelectedAddons, selectedPackagings, PackagingTakeawaySelected, _selectedVariant);
        _closeDialogAction();
    }

    [RelayCommand]
    private void Cancel()
    {
        // A cancel result carries only the product. Any selections made so far are discarded.
        Result = ProductWizardResult.CreateCancelled(_product);
        _closeDialogAction();
    }
}
