using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Shared.Imaging;

/// <summary>
/// Imagens já decodificadas dos arquivos que o ImageCacheService guarda em disco, por caminho e
/// largura de decodificação. Clear esvazia só a memória (o cache em disco foi limpo).
/// </summary>
public class ImageSourceCache : IImageMemoryCache
{
    private readonly ConcurrentDictionary<(string Path, int Width), Task<ImageSource?>> _entries = new();

    /// <summary>
    /// A imagem do arquivo, decodificada fora da thread de UI uma vez por caminho e largura;
    /// null quando o arquivo falta ou não abre, e essa falha não fica guardada.
    /// </summary>
    public async Task<ImageSource?> GetAsync(string path, int decodeWidth)
    {
        var key = (path, decodeWidth);
        var source = await _entries.GetOrAdd(key, k => Task.Run(() => Decode(k.Path, k.Width)));
        if (source == null)
            _entries.TryRemove(key, out _);
        return source;
    }

    /// <summary>Começa a decodificar os arquivos, sem esperar.</summary>
    public void Prefetch(IEnumerable<string> paths, int decodeWidth)
    {
        foreach (var path in paths)
            _ = GetAsync(path, decodeWidth);
    }

    public void Clear() => _entries.Clear();

    /// <summary>OnLoad lê o arquivo inteiro e solta o arquivo; congelada, serve a qualquer thread.</summary>
    private static ImageSource? Decode(string path, int decodeWidth)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (decodeWidth > 0)
                bitmap.DecodePixelWidth = decodeWidth;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
