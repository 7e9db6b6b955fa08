using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Wizard;

namespace Brilalin.LordaZo.Features.POS
{
    public partial class WizardAddonItemViewModel : ObservableObject
    {
        public ProductAddonDto Addon { get; }
        private readonly Action _onChanged;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private int _quantity = 1;

        // Indicates whether the addon's group cap is already filled
        [ObservableProperty]
        private bool _isGroupLimitReached;

        // The addon repeats its units in whole portions of a base unit.
        [ObservableProperty]
        private bool _allowsRepeat;

        // Remaining unit headroom for a repeating addon (null = uncapped).
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanIncrement))]
        private int? _repeatUnitCap;

        public WizardAddonItemViewModel(ProductAddonDto addon, Action onChanged)
        {
            Addon = addon;
            _onChanged = onChanged;

            if (addon.IsLocked)
            {
                // A locked addon starts selected with its default quantity.
                _isSelected = true;
                // The start quantity is the largest of the default, the minimum and 1; for
                // example, default null and minimum 0 give 1.
                _quantity = Math.Max(Math.Max(addon.DefaultQuantity ?? 0, addon.MinQuantity), 1);
            }
            else if (addon.HasDefault)
            {
                // A default addon starts selected with its default quantity,
                // but stays freely removable.
                _isSelected = true;
                _quantity = Math.Max(Math.Max(addon.DefaultQuantity!.Value, addon.MinQuantity), 1);
            }
            else
            {
                // An optional addon starts unselected at quantity 0, which the stepper treats as
                // "not added".
                _isSelected = false;
                _quantity = 0;
            }
        }

        // Fixed-quantity steps: the customer toggles the addon in/out but the
        // Stepper never moves.
        public bool IsFixedQuantity => !string.IsNullOrEmpty(Addon.WizardStepTag) && !AllowsRepeat;

        // Repeating-addon display: Quantity stays the real count of units; the
        // Stepper shows the number of whole portions of the base unit.
        public int PortionSize => WizardStepRules.PortionSize(Addon.MinimumQuantity);

        public int Portions => WizardStepRules.PortionsOf(Quantity, Addon.MinimumQuantity);

        /// <summary>
        /// For a repeating addon the stepper shows portions while Quantity keeps units; for
        /// example, with a portion size of 2 and 6 units the stepper reads 3.
        /// </summary>
        public int StepperValue => AllowsRepeat ? Portions : Quantity;

        public bool CanIncrement
        {
            get
            {
                if (AllowsRepeat)
                {
                    if (IsGroupLimitReached) return false;
                    // A full portion has to fit in the remaining headroom; for example, 4 units,
                    // portion 2 and cap 5 give 6 > 5, so it is blocked.
                    return RepeatUnitCap == null || Quantity + PortionSize <= RepeatUnitCap.Value;
                }

                return !IsFixedQuantity && !IsGroupLimitReached && Quantity < Addon.MaxQuantity;
            }
        }

        /// <summary>
        /// The floor is never below 1; going under it deselects the addon instead of reaching 0.
        /// </summary>
        public bool CanDecrement =>
            !IsFixedQuantity && Quantity > EffectiveMinQuantity;

        private int EffectiveMinQuantity => Math.Max(1, Addon.MinQuantity);

        // Block toggling ON when the group cap is already filled.
        public bool CanSelect => !IsGroupLimitReached || IsSelected;

        // Locked addons cannot be deselected.
        public bool CanDeselect => !Addon.IsLocked;

        public string Name => Addon.AddonProductName;
        public string PriceText => Addon.AdditionalPrice > 0
            ? $"+R$ {Addon.AdditionalPrice:N2}"
            : "Incluso";

        [RelayCommand]
        private void Increment()
        {
            if (!CanIncrement) return;

            // The first press only selects, and the selection handler raises the quantity to the
            // floor.
            if (!IsSelected)
            {
                IsSelected = true;
            }
            else
            {
                Quantity = Quantity + (AllowsRepeat ? PortionSize : 1);
            }
        }

        [RelayCommand]
        private void Decrement()
        {
            if (Quantity > EffectiveMinQuantity)
            {
                // Stepping down stops at the floor, even when a portion would overshoot it.
                Quantity = Math.Max(EffectiveMinQuantity, Quantity - (AllowsRepeat ? PortionSize : 1));
            }
            else if (CanDeselect)
            {
                // At the floor, decrementing removes the selection entirely.
                IsSelected = false;
            }
        }

        [RelayCommand]
        private void ToggleSelect()
        {
            if (IsSelected && CanDeselect)
                IsSelected = false;
            else if (!IsSelected && CanSelect)
                IsSelected = true;
        }

        partial void OnIsSelectedChanged(bool value)
        {
            if (value)
            {
                // Selecting raises the quantity to at least 1 and the minimum but keeps a higher
                // preset quantity.
                var floor = Math.Max(1, Addon.MinQuantity);
                if (Quantity < floor) Quantity = floor;
            }
            else
            {
                // A deselected addon always holds quantity 0.
                Quantity = 0;
            }
            OnPropertyChanged(nameof(CanSelect));
            // The owner is notified on every toggle, and also through OnQuantityChanged when the
            // quantity moves.
            _onChanged();
        }

        partial void OnQuantityChanged(int value)
        {
            OnPropertyChanged(nameof(Portions));
            OnPropertyChanged(nameof(StepperValue));
            OnPropertyChanged(nameof(CanIncrement));
            OnPropertyChanged(nameof(CanDecrement));
            OnPropertyChanged(nameof(CanDeselect));
            _onChanged();
        }

        partial void OnIsGroupLimitReachedChanged(bool value)
        {
            OnPropertyChanged(nameof(CanIncrement));
            OnPropertyChanged(nameof(CanSelect));
        }

        partial void OnAllowsRepeatChanged(bool value)
        {
            OnPropertyChanged(nameof(IsFixedQuantity));
            OnPropertyChanged(nameof(StepperValue));
            OnPropertyChanged(nameof(CanIncrement));
            OnPropertyChanged(nameof(CanDecrement));
        }
    }
}
