/*
 * A payment row control that shows one PaymentEntryDto and offers a remove command, both held as
 * dependency properties that default to null. A parent, such as a list item template, binds the
 * entry and the command, and the control keeps no state beyond them.
 */
using System.Windows;
using System.Windows.Input;
using Brilalin.LordaZo.Core.Models.Payment;

namespace Brilalin.LordaZo.Shared.Controls
{
    public partial class PaymentEntryItem
    {
        public static readonly DependencyProperty PaymentEntryProperty =
            DependencyProperty.Register(
                nameof(PaymentEntry),
                typeof(PaymentEntryDto),
                typeof(PaymentEntryItem),
                new PropertyMetadata(null));

        /// <summary>
        /// Stays null until bound, so removal has no effect on an entry whose parent supplies no
        /// command.
        /// </summary>
        public static readonly DependencyProperty RemoveCommandProperty =
            DependencyProperty.Register(
                nameof(RemoveCommand),
                typeof(ICommand),
                typeof(PaymentEntryItem),
                new PropertyMetadata(null));

        public PaymentEntryItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Entrada de pagamento a exibir
        /// </summary>
        public PaymentEntryDto PaymentEntry
        {
            // While nothing is bound, this getter returns the null default.
            get => (PaymentEntryDto)GetValue(PaymentEntryProperty);
            set => SetValue(PaymentEntryProperty, value);
        }

        /// <summary>
        /// Comando para remover pagamento
        /// </summary>
        public ICommand RemoveCommand
        {
            get => (ICommand)GetValue(RemoveCommandProperty);
            set => SetValue(RemoveCommandProperty, value);
        }
    }
}
