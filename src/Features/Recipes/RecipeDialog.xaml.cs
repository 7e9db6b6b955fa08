using System.Windows;
using System.Windows.Input;
using Brilalin.LordaZo.Core.Models.Recipes;
using Brilalin.LordaZo.Shared.Helpers;

namespace Brilalin.LordaZo.Features.Recipes;

/// <summary>Modal com a ficha técnica completa.</summary>
public partial class RecipeDialog : Window
{
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.Register(
        nameof(IsCompact),
        typeof(bool),
        typeof(RecipeDialog),
        new PropertyMetadata(false));

    /// <summary>
    /// Fills the work area rather than the whole screen, so the taskbar stays visible; the dark
    /// scrim covers everything else.
    /// </summary>
    public RecipeDialog()
    {
        InitializeComponent();

        // Cobre a área de trabalho, sem sobrepor a taskbar do Windows.
        var area = SystemParameters.WorkArea;
        Width = area.Width;
        Height = area.Height;
        Left = area.Left;
        Top = area.Top;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // The compact flag is taken once from the work area at construction; resizing or moving
        // the dialog later does not recompute it.
        IsCompact = ResponsiveBreakpoints.IsCompact(area.Width, area.Height);
        // The sheet gets its own copy of the flag because nothing binds it to the dialog's
        // property.
        Sheet.IsCompact = IsCompact;
    }

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    /// <summary>true quando o usuário tocou em "Abrir no livro".</summary>
    public bool OpenInBookRequested { get; private set; }

    /// <summary>Carrega a ficha — o próprio <see cref="RecipeDetailDto"/> já transporta os dados.</summary>
    /// <param name="recipe">Ficha carregada.</param>
    /// <param name="subtitle">Linha de contexto abaixo do título.</param>
    /// <param name="canOpenInBook">Exibe ou oculta o botão "Abrir no livro".</param>
    public void Load(RecipeDetailDto recipe, string subtitle, bool canOpenInBook)
    {
        TitleText.Text = recipe.ProductName;
        SubtitleText.Text = subtitle;
        Sheet.DataContext = recipe;

        OpenInBookButton.Visibility = canOpenInBook ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Setting DialogResult closes a modal dialog, so no explicit Close is needed; every other way
    /// out leaves the flag false.
    /// </summary>
    private void OpenInBookButton_Click(object sender, RoutedEventArgs e)
    {
        OpenInBookRequested = true;
        DialogResult = true;
    }

    /// <summary>
    /// A click inside the modal is marked handled first and then bubbles up to here, so only clicks
    /// on the dark backdrop close the dialog.
    /// </summary>
    private void Scrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!e.Handled)
        {
            Close();
        }
    }

    // O clique dentro do modal não chega ao scrim.
    private void Modal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Preview runs before focused controls see the key, so Escape closes the dialog even while the
    /// scroll area has focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
