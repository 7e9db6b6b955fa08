using System.Windows;
using System.Windows.Markup;

namespace Brilalin.LordaZo.Features.Setup;

/// <summary>
/// Diálogo de primeiro lançamento: cadastra um novo terminal ou religa um existente.
/// </summary>
public partial class FirstLaunchSetupDialog : Window
{
    private readonly FirstLaunchSetupViewModel _viewModel;

    public FirstLaunchSetupDialog(FirstLaunchSetupViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// async void: an exception from the load is not observed by any caller.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Carrega os terminais existentes ao abrir a janela
        await _viewModel.LoadExistingTerminalsAsync();
    }

    private async void PrimaryButton_Click(object? sender, RoutedEventArgs e)
    {
        // The mode chosen in the dialog decides whether an existing terminal is relinked or a new
        // one created; on failure the dialog stays open.
        var success = _viewModel.IsRelinkMode
            ? await _viewModel.ClaimTerminal()
            : await _viewModel.CreateTerminal();

        if (success)
        {
            DialogResult = true;
            Close();
        }
    }

    private async void JoinCashRegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog closes only when the view model sets ShouldClose; otherwise it stays open
        // after the join.
        await _viewModel.JoinCashRegister();

        // Abriu um caixa: agora sim pode fechar o setup.
        if (_viewModel.ShouldClose)
        {
            DialogResult = true;
            Close();
        }
    }

    private void SkipCashRegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        // Pula o caixa: o terminal já está inscrito, então o setup está concluído.
        _viewModel.SkipCashRegister();
        DialogResult = true;
        Close();
    }

    private void SwitchToCreateMode_Click(object? sender, RoutedEventArgs e) => _viewModel.SwitchToCreateMode();

    private void SwitchToRelinkMode_Click(object? sender, RoutedEventArgs e) => _viewModel.SwitchToRelinkMode();

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
