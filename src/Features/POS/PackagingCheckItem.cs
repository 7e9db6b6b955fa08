/*
 * Wraps a packaging record with an observable IsSelected flag, checked by default, for binding in
 * a selectable list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Products;

namespace Brilalin.LordaZo.Features.POS
{
    public partial class PackagingCheckItem : ObservableObject
    {
        public ProductPackagingDto Packaging { get; set; } = null!;
        [ObservableProperty] private bool _isSelected = true;
    }
}
