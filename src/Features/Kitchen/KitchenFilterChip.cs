using CommunityToolkit.Mvvm.ComponentModel;

namespace Brilalin.LordaZo.Features.Kitchen;

/// <summary>One source-filter toggle above the board. <see cref="Count"/> reflects how many tickets carry that origin.</summary>
public partial class KitchenFilterChip : ObservableObject
{
    public KitchenFilterChip(string key, string label)
    {
        Key = key;
        Label = label;
    }

    /// <summary>
    /// The key is compared with the view model's Filter and used to look up source counts. "all" is
    /// the chip selected at startup.
    /// </summary>
    public string Key { get; }

    public string Label { get; }

    /// <summary>
    /// Set on every render, including to zero when the source has no tickets.
    /// </summary>
    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _isSelected;
}
