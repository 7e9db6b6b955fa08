/*
 * A keypad user control with no amount logic of its own: it exposes the display text and four
 * commands as dependency properties, so a parent view binds its own commands and amount string
 * into them. The control only holds these values in the WPF property system for its XAML to read,
 * which leaves digit handling, clearing and formatting to whatever supplies the commands.
 */
using System.Windows;
using System.Windows.Input;

namespace Brilalin.LordaZo.Shared.Controls
{
    public partial class NumericKeypad
    {
        /// <summary>
        /// Until a binding or setter supplies a value, the keypad shows this default, so an unbound
        /// keypad still displays a zero amount.
        /// </summary>
        public static readonly DependencyProperty AmountDisplayProperty =
            DependencyProperty.Register(
                nameof(AmountDisplay),
                typeof(string),
                typeof(NumericKeypad),
                new PropertyMetadata("R$ 0,00"));

        /// <summary>
        /// All four commands default to null, so a key tied to an unbound command does nothing
        /// until the parent provides one.
        /// </summary>
        public static readonly DependencyProperty AddDigitCommandProperty =
            DependencyProperty.Register(
                nameof(AddDigitCommand),
                typeof(ICommand),
                typeof(NumericKeypad),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ClearCommandProperty =
            DependencyProperty.Register(
                nameof(ClearCommand),
                typeof(ICommand),
                typeof(NumericKeypad),
                new PropertyMetadata(null));

        public static readonly DependencyProperty BackspaceCommandProperty =
            DependencyProperty.Register(
                nameof(BackspaceCommand),
                typeof(ICommand),
                typeof(NumericKeypad),
                new PropertyMetadata(null));

        public static readonly DependencyProperty QuickAddCommandProperty =
            DependencyProperty.Register(
                nameof(QuickAddCommand),
                typeof(ICommand),
                typeof(NumericKeypad),
                new PropertyMetadata(null));

        public NumericKeypad()
        {
            // Loads the control's XAML; named elements and bindings declared there exist only
            // after this call.
            InitializeComponent();
        }

        /// <summary>
        /// Texto exibido do valor atual (mostrado em cima do teclado)
        /// </summary>
        public string AmountDisplay
        {
            // WPF bindings set the value through the property system without calling this wrapper,
            // so logic added to these accessors would not run for bound values.
            get => (string)GetValue(AmountDisplayProperty);
            set => SetValue(AmountDisplayProperty, value);
        }

        /// <summary>
        /// Comando para adicionar dígito (passa o dígito como parâmetro)
        /// </summary>
        public ICommand AddDigitCommand
        {
            get => (ICommand)GetValue(AddDigitCommandProperty);
            set => SetValue(AddDigitCommandProperty, value);
        }

        /// <summary>
        /// Comando para limpar (zera o valor)
        /// </summary>
        public ICommand ClearCommand
        {
            get => (ICommand)GetValue(ClearCommandProperty);
            set => SetValue(ClearCommandProperty, value);
        }

        /// <summary>
        /// Comando para backspace
        /// </summary>
        public ICommand BackspaceCommand
        {
            get => (ICommand)GetValue(BackspaceCommandProperty);
            set => SetValue(BackspaceCommandProperty, value);
        }

        /// <summary>
        /// Comando para adicionar valor rápido
        /// </summary>
        public ICommand QuickAddCommand
        {
            get => (ICommand)GetValue(QuickAddCommandProperty);
            set => SetValue(QuickAddCommandProperty, value);
        }
    }
}
