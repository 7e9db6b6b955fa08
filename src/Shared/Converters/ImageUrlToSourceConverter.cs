using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Brilalin.LordaZo.Shared.Converters
{
    /// <summary>
    /// Converts local file path to BitmapImage source with optional decoding size hints.
    /// Usa CacheOption.OnLoad para evitar locks de arquivo durante sincronização.
    /// </summary>
    public class ImageUrlToSourceConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            string? imagePath = value as string;

            // Null, empty and whitespace-only paths all yield no image so the XAML can show its
            // placeholder.
            if (imagePath == null || string.IsNullOrWhiteSpace(imagePath))
                return null;

            // Validar se arquivo existe antes de criar BitmapImage
            if (!File.Exists(imagePath))
                return null;

            // Any load failure (corrupt file, path not valid as an absolute URI, file removed
            // after the existence check) returns null instead of breaking the binding.
            try
            {
                var bitmap = new BitmapImage();
                // All properties must be set between BeginInit and EndInit; setting them after
                // EndInit throws.
                bitmap.BeginInit();
                // CacheOption.OnLoad carrega toda a imagem na memória,
                // liberando o file handle imediatamente após o carregamento
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Optional decode width for memory savings in small contexts (receipt, cards)
                if (TryGetDecodeWidth(parameter, out var width))
                    bitmap.DecodePixelWidth = width;
                // Use UriSource with an absolute file URI
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.EndInit();
                // Freezing makes the bitmap shareable across threads and lets WPF skip change
                // tracking.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                // Se falhar ao carregar, retorna null para mostrar placeholder
                return null;
            }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException("ImageUrlToSourceConverter is one-way only");

        /// <summary>
        /// Accepts the ConverterParameter as int, double or invariant-culture string; zero,
        /// negative or unparsable values mean decode at full size.
        /// </summary>
        private static bool TryGetDecodeWidth(object? parameter, out int width)
        {
            width = 0;
            switch (parameter)
            {
                case int i when i > 0:
                    width = i; return true;
                case double d when d > 0:
                    // Truncates toward zero, e.g. 120.9 becomes 120; a value below 1 such as 0.5
                    // gives 0, which WPF treats as no resize.
                    width = (int)d; return true;
                case string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) && w > 0:
                    width = w; return true;
                default:
                    return false;
            }
        }
    }
}
