using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Variants;

namespace Brilalin.LordaZo.Features.POS;

/// <summary>Um valor de eixo no seletor de variante.</summary>
public partial class VariantOptionItemViewModel : ObservableObject
{
    public VariantOptionItemViewModel(VariantOption option)
    {
        Option = option;
    }

    public VariantOption Option { get; }

    /// <summary>
    /// This is read from Option on each access, so it follows the option given to the constructor.
    /// </summary>
    public string Value => Option.Value;

    /// <summary>
    /// The generated IsSelected property raises change notifications for the picker.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
