using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Shared.Imaging;

/// <summary>
/// <c>imaging:AsyncImage.Path</c> num Image: a imagem do arquivo em cache entra quando
/// <see cref="Cache"/> termina de decodificá-la, na largura dos cards de produto.
/// </summary>
public static class AsyncImage
{
    /// <summary>Largura em que os cards decodificam (a mesma que a venda pré-carrega).</summary>
    public const int DecodeWidth = 300;

    /// <summary>Posto pelo App na partida, antes de qualquer tela.</summary>
    public static ImageSourceCache Cache { get; set; } = null!;

    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached("Path", typeof(string), typeof(AsyncImage), new PropertyMetadata(null, OnPathChanged));

    public static string? GetPath(Image image) => (string?)image.GetValue(PathProperty);

    public static void SetPath(Image image, string? value) => image.SetValue(PathProperty, value);

    private static async void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image) return;
        image.Source = null;
        if (e.NewValue is not string path || string.IsNullOrWhiteSpace(path)) return;

        var source = await Cache.GetAsync(path, DecodeWidth);
        // Enquanto decodificava, o card pode ter passado a mostrar outro produto.
        if (GetPath(image) == path)
            image.Source = source;
    }
}
