using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Delivery;

namespace Brilalin.LordaZo.Features.Delivery;

/// <summary>
/// Linha comum da tela de disponibilidade do cardápio — produto ou adicional.
/// </summary>
public abstract partial class MenuAvailabilityItem : ObservableObject
{
    /// <summary>
    /// Setting this raises change notices for IsSoldOut, IsIndefinite and StateLabel too, because
    /// all three are computed from it and are never stored.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSoldOut))]
    [NotifyPropertyChangedFor(nameof(IsIndefinite))]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    private DateTime? _soldOutUntil;

    /// <summary>
    /// Id do produto ou do adicional, conforme o tipo da linha.
    /// </summary>
    public Guid Id { get; }

    public string Name { get; }

    /// <summary>
    /// Computed against the clock on every read, so a pause that expires updates the row only when
    /// some property change makes the binding read it again.
    /// </summary>
    public bool IsSoldOut => MenuPause.IsPaused(SoldOutUntil, DateTime.UtcNow);

    /// <summary>
    /// Checks IsSoldOut first, so a past date never counts as indefinite.
    /// </summary>
    public bool IsIndefinite => IsSoldOut && MenuPause.IsIndefinite(SoldOutUntil);

    public string StateLabel => MenuPause.StateLabel(SoldOutUntil, DateTime.UtcNow);

    /// <summary>
    /// Detalhe extra (ex.: "Em 5 produtos do cardápio"); nulo para produtos.
    /// </summary>
    public virtual string? Detail => null;

    protected MenuAvailabilityItem(Guid id, string name, DateTime? soldOutUntil)
    {
        Id = id;
        Name = name;
        _soldOutUntil = soldOutUntil;
    }
}

public class MenuProductAvailability : MenuAvailabilityItem
{
    public Guid ProductId => Id;

    public MenuProductAvailability(Guid productId, string name, DateTime? soldOutUntil)
        : base(productId, name, soldOutUntil) { }
}

public class MenuAddonAvailability : MenuAvailabilityItem
{
    public Guid AddonId => Id;

    public int ProductCount { get; }

    /// <summary>
    /// Zero or a negative count gives no detail line; one uses the singular, e.g. 5 gives "Em 5
    /// produtos do cardápio".
    /// </summary>
    public override string? Detail => ProductCount switch
    {
        <= 0 => null,
        1 => "Em 1 produto do cardápio",
        _ => $"Em {ProductCount} produtos do cardápio",
    };

    public MenuAddonAvailability(Guid addonId, string name, DateTime? soldOutUntil, int productCount)
        : base(addonId, name, soldOutUntil)
    {
        ProductCount = productCount;
    }
}
