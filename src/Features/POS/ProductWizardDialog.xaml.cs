/*
 * Hosts a WPF product-configuration wizard whose groups (variation, yes/no choice, add-on and
 * packaging steps) are laid out in one scrolling list. The window code sizes itself to the screen,
 * rounds the root border, maps Escape to the view model's cancel command and scrolls to a group
 * when its rail row is clicked. ProductWizardStep carries one step's definition and current
 * choices. ProductWizardGroupViewModel wraps a step for binding and writes yes/no picks back into
 * it before calling the owner's change callback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Features.POS;

public partial class ProductWizardDialog : Window
{
    public ProductWizardDialog()
    {
        InitializeComponent();
        var wa = SystemParameters.WorkArea;
        // Caps the size at 1560x920 but shrinks to 92% of the work area on smaller screens; a
        // 1366-wide work area gives a width of about 1256.7.
        Width = Math.Min(1560, wa.Width * 0.92);
        Height = Math.Min(920, wa.Height * 0.92);
    }

    private void RootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip is rebuilt at each new size so content is cut to a rounded rectangle with a
        // radius of 16.
        if (sender is Border b)
            b.Clip = new RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                16, 16);
    }

    private void OnQuantityButtonClick(object sender, RoutedEventArgs e)
    {
        // Marking the click handled stops it from bubbling on to ancestor elements.
        e.Handled = true;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape is consumed only when the view model allows cancelling; otherwise the key passes
        // on.
        if (e.Key == System.Windows.Input.Key.Escape && DataContext is ProductWizardDialogViewModel vm
            && vm.CancelCommand.CanExecute(null))
        {
            vm.CancelCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void RailRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not ProductWizardGroupViewModel vm) return;

        // A null container, such as for an item not yet generated, leaves the scroll position
        // unchanged.
        var container = GroupsList.ItemContainerGenerator.ContainerFromItem(vm) as FrameworkElement;
        if (container == null) return;

        // Offset is the container's top measured against GroupsList; 4 pixels stay visible above
        // it, and the result is clamped so a group at y=2 scrolls to 0.
        double y = container.TranslatePoint(new Point(0, 0), GroupsList).Y;
        GroupsScroll.ScrollToVerticalOffset(Math.Max(0, y - 4));
    }
}

public class ProductWizardStep
{
    public string Title { get; set; } = string.Empty;
    public ProductWizardStepType StepType { get; set; }
    public string StepTag { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public List<WizardAddonItemViewModel>? Addons { get; set; }
    public ProductAddonDto? BinaryAddon { get; set; }
    /// <summary>
    /// Stays null until one of the yes/no commands sets it.
    /// </summary>
    public bool? BinarySelected { get; set; }
    public int MaxGroupSelections { get; set; }
    public List<PackagingCheckItem>? Packagings { get; set; }
}

public class WizardSummaryLine
{
    public string Name { get; set; } = string.Empty;
    public string PriceText { get; set; } = string.Empty;
    public bool IsFree { get; set; }
    public bool IsBase { get; set; }
}

public class WizardSummaryGroup
{
    public string Title { get; set; } = string.Empty;
    public List<WizardSummaryLine> Lines { get; set; } = new();
}

public partial class ProductWizardGroupViewModel : ObservableObject
{
    /// <summary>
    /// Called after each yes/no pick so the owner can refresh its overall state.
    /// </summary>
    private readonly Action _onChanged;

    public ProductWizardStep Step { get; }
    public int Number { get; }

    public ProductWizardGroupViewModel(ProductWizardStep step, int number, Action onChanged)
    {
        Step = step;
        Number = number;
        _onChanged = onChanged;
    }

    public string Title => Step.Title;
    public bool IsVariationGroup => Step.StepType == ProductWizardStepType.VariationSelection;
    public bool IsBinaryGroup => Step.StepType == ProductWizardStepType.BinaryChoice;
    public bool IsAddonGroup => Step.StepType is ProductWizardStepType.OptionalGroup or ProductWizardStepType.MinimumGroup;
    public bool IsPackagingGroup => Step.StepType == ProductWizardStepType.PackagingSelection;

    public bool BadgeIsRequired => Step.IsRequired;
    public string BadgeText => Step.IsRequired ? "Obrigatório" : "Opcional";

    public string HintText => IsPackagingGroup ? "A cozinha lê esta informação na comanda." : string.Empty;
    public bool HasHint => !string.IsNullOrEmpty(HintText);

    /// <summary>
    /// The null-forgiving read returns null for steps built without Addons.
    /// </summary>
    public List<WizardAddonItemViewModel> AddonItems => Step.Addons!;

    [ObservableProperty]
    private string _countText = string.Empty;

    /// <summary>
    /// An AdditionalPrice of 3.5 renders as "+ R$ 3,50" in pt-BR format; a zero price or a missing
    /// addon gives an empty string, which hides the price.
    /// </summary>
    public string BinaryYesPriceText =>
        Step.BinaryAddon is { AdditionalPrice: > 0 } a
            ? "+ R$ " + a.AdditionalPrice.ToString("N2", new CultureInfo("pt-BR"))
            : string.Empty;
    public bool HasBinaryYesPrice => !string.IsNullOrEmpty(BinaryYesPriceText);

    [ObservableProperty]
    private bool _binaryYesSelected;

    [ObservableProperty]
    private bool _binaryNoSelected;

    public bool HasCount => IsAddonGroup;

    [ObservableProperty]
    private bool _countIsFull;

    [ObservableProperty]
    private bool _isDone;

    [ObservableProperty]
    private bool _isMissing;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SelectBinaryYes()
    {
        // The step is updated first and the two flags are set as opposites, so yes and no are
        // never both shown as selected.
        Step.BinarySelected = true;
        BinaryYesSelected = true;
        BinaryNoSelected = false;
        _onChanged();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SelectBinaryNo()
    {
        Step.BinarySelected = false;
        BinaryYesSelected = false;
        BinaryNoSelected = true;
        _onChanged();
    }
}
