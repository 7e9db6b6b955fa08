/*
 * Keeps a disk cache of product and category images, with categories in a subfolder of the same
 * directory. A download first asks the server's thumbnail route. If that gives nothing, it fetches
 * the original and downsizes it locally under a shared concurrency limit. It then writes one file
 * named from the id, a source key and an extension, and deletes the id's other files. Lookups
 * search by the id and check the extension. A 404 from the thumbnail route clears a flag that
 * disables that route for the rest of the instance's life. Every public operation swallows
 * failures into null, false or no-op.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using Brilalin.LordaZo.Core.Services.Imaging;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Implementação do serviço de cache de imagens
/// </summary>
public class ImageCacheService : IImageCacheService
{
    private readonly ApiClient _apiClient;
    private readonly string _cacheDirectory;
    private readonly IImageDerivativeGenerator _derivativeGenerator;
    /// <summary>
    /// Optional; when null, ClearAllCachedImagesAsync clears only the disk files.
    /// </summary>
    private readonly IImageMemoryCache? _memoryCache;

    /// <summary>
    /// Uses the app's image cache directory.
    /// </summary>
    public ImageCacheService(ApiClient apiClient, IImageDerivativeGenerator derivativeGenerator, IImageMemoryCache? memoryCache)
        : this(apiClient, DefaultCacheDirectory(), derivativeGenerator, memoryCache)
    {
    }

    // Verdadeiro até o primeiro 404: servidor antigo sem o endpoint de miniatura cai direto pro
    // derivado local, em vez de bater no fallback a cada imagem.
    private volatile bool _serverServesDerivatives = true;

    public ImageCacheService(ApiClient apiClient, string cacheDirectory, IImageDerivativeGenerator derivativeGenerator, IImageMemoryCache? memoryCache = null)
    {
        _apiClient = apiClient;
        _cacheDirectory = cacheDirectory;
        _derivativeGenerator = derivativeGenerator;
        _memoryCache = memoryCache;

        // A failure here is ignored; each download calls CreateDirectory again and returns null if
        // it still fails.
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
        }
        catch (Exception)
        {
        }
    }

    private static string DefaultCacheDirectory()
    {
        return AppPaths.ImageCacheDirectory;
    }

    private string CategoryDirectory => Path.Combine(_cacheDirectory, "categories");

    public async Task<string?> DownloadAndCacheImageAsync(Guid productId, string imageUrl, CancellationToken ct = default)
    {
        return await DownloadAndCacheAsync(productId, imageUrl, _cacheDirectory, "product", ct);
    }

    public string? GetCachedImagePath(Guid productId) => FindCachedFile(productId, _cacheDirectory);

    public async Task DeleteCachedImageAsync(Guid productId)
    {
        await DeleteCachedAsync(productId, _cacheDirectory, "product");
    }

    public async Task<string?> DownloadAndCacheCategoryImageAsync(Guid categoryId, string imageUrl, CancellationToken ct = default)
    {
        return await DownloadAndCacheAsync(categoryId, imageUrl, CategoryDirectory, "category", ct);
    }

    public string? GetCachedCategoryImagePath(Guid categoryId) => FindCachedFile(categoryId, CategoryDirectory);

    public async Task DeleteCachedCategoryImageAsync(Guid categoryId)
    {
        await DeleteCachedAsync(categoryId, CategoryDirectory, "category");
    }

    /// <summary>
    /// True only when a cached file exists and the source key read back from it matches this URL's
    /// key, so a changed URL counts as not cached.
    /// </summary>
    public bool IsCachedForSource(Guid id, string imageUrl) => IsCachedForSourceIn(id, imageUrl, _cacheDirectory);

    public bool IsCategoryCachedForSource(Guid categoryId, string imageUrl) => IsCachedForSourceIn(categoryId, imageUrl, CategoryDirectory);

    public async Task ClearAllCachedImagesAsync()
    {
        try
        {
            // If the main directory is missing, nothing is deleted and the memory cache is left
            // untouched.
            if (!Directory.Exists(_cacheDirectory)) return;

            await Task.Run(() =>
            {
                // Files only: both folders themselves remain.
                DeleteFilesIn(_cacheDirectory);
                DeleteFilesIn(CategoryDirectory);
            });

            // Reached only when the file pass did not throw.
            _memoryCache?.Clear();
        }
        catch (Exception)
        {
        }
    }

    public string GetCacheDirectory() => _cacheDirectory;

    private async Task<string?> DownloadAndCacheAsync(Guid id, string imageUrl, string directory, string kind, CancellationToken ct)
    {
        // Any failure, including cancellation, returns null instead of throwing.
        try
        {
            if (string.IsNullOrWhiteSpace(imageUrl)) return null;

            Directory.CreateDirectory(directory);

            byte[]? imageBytes = null;
            var cameFromServerDerivative = false;

            // Miniaturas geradas pelo servidor, quando disponíveis.
            if (_serverServesDerivatives)
            {
                // A 404 disables the thumbnail route for this instance. Other failures keep it on,
                // and only this image falls back to the original.
                var thumbResponse = await _apiClient.GetRawAsync(ThumbnailUrl(imageUrl), ct);
                if (thumbResponse.IsSuccessStatusCode)
                {
                    imageBytes = await thumbResponse.Content.ReadAsByteArrayAsync(ct);
                    cameFromServerDerivative = true;
                }
                else if (thumbResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    _serverServesDerivatives = false;
                }
                thumbResponse.Dispose();
            }

            // The original is downloaded only when the thumbnail yielded no bytes.
            imageBytes ??= await _apiClient.DownloadBytesAsync(imageUrl, ct);
            if (imageBytes == null || imageBytes.Length == 0) return null;

            ImageDerivative? derivative = null;
            if (!cameFromServerDerivative)
            {
                // Thumbnail de grid não precisa da imagem original — downsize na hora do download,
                // com limite de gerações simultâneas pra não saturar a CPU.
                await DerivativeCpuLimit.WaitAsync(ct);
                // The wait happens before this try, so a cancelled wait never releases a slot it
                // did not take. The limit is the processor count clamped to 1..4 (8 cores give 4,
                // 2 give 2) and is static, shared by every instance.
                try
                {
                    // Images are downsized toward ImageCacheLayout.MaxWidth; a null result keeps the original bytes and
                    // the URL's extension.
                    derivative = await Task.Run(() => _derivativeGenerator.TryCreate(imageBytes, ImageCacheLayout.MaxWidth), ct);
                }
                finally
                {
                    DerivativeCpuLimit.Release();
                }
            }

            // Server thumbnails are stored unchanged. A local derivative supplies its own
            // extension, otherwise the URL's extension is used.
            var bytesToCache = derivative?.Bytes ?? imageBytes;
            var extension = derivative?.Extension
                            ?? (cameFromServerDerivative ? ServerDerivativeExtension(imageUrl) : ImageCacheLayout.FallbackExtension(imageUrl));

            var sourceKey = ImageCacheLayout.SourceKey(imageUrl);
            // IsCachedForSourceIn later reads the source key back from this file to compare
            // against a URL.
            var cacheFilePath = Path.Combine(directory, ImageCacheLayout.FileName(id, sourceKey, extension));

            // Writing the new file before removing the rest keeps at least one file for the id on
            // disk throughout.
            await File.WriteAllBytesAsync(cacheFilePath, bytesToCache, ct);
            RemoveStaleVariants(id, directory, keep: cacheFilePath);

            return cacheFilePath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Serve sempre derivado: /images/products/abc.jpg -> /images/thumb/products/abc.jpg.
    /// Query strings (cache-bust) carregam pra rota.
    /// </summary>
    private static string ThumbnailUrl(string imageUrl)
        => "/images/thumb/" + (imageUrl.StartsWith("/images/") ? imageUrl["/images/".Length..] : imageUrl.TrimStart('/'));

    /// <summary>Extensão do derivado do servidor: a mesma da URL original.</summary>
    private static string ServerDerivativeExtension(string imageUrl)
        => ImageCacheLayout.FallbackExtension(imageUrl);

    /// <summary>Arquivo de cache do id, em qualquer extensão de imagem conhecida.</summary>
    private static string? FindCachedFile(Guid id, string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return null;

            // Returns the first match with a known image extension, compared case-insensitively.
            // With several matches, which comes first depends on the file system's enumeration
            // order.
            foreach (var file in Directory.EnumerateFiles(directory, ImageCacheLayout.SearchPattern(id)))
            {
                var extension = Path.GetExtension(file);
                if (ImageCacheLayout.ImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    return file;
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsCachedForSourceIn(Guid id, string imageUrl, string directory)
    {
        if (string.IsNullOrWhiteSpace(imageUrl)) return false;

        var cachedFile = FindCachedFile(id, directory);
        if (cachedFile == null) return false;

        var cachedSourceKey = ImageCacheLayout.ReadSourceKey(cachedFile);
        // A file whose key cannot be read counts as not cached, so callers will download again.
        return cachedSourceKey != null && cachedSourceKey == ImageCacheLayout.SourceKey(imageUrl);
    }

    private static async Task DeleteCachedAsync(Guid id, string directory, string kind)
    {
        try
        {
            // Passing no file to keep removes every file for the id.
            await Task.Run(() => RemoveStaleVariants(id, directory, null));
        }
        catch (Exception)
        {
        }
    }

    private static void RemoveStaleVariants(Guid id, string directory, string? keep)
    {
        try
        {
            if (!Directory.Exists(directory)) return;

            // ToList takes a snapshot so deletions do not disturb the enumeration. A single failed
            // delete, such as a locked file, is skipped and the rest continue.
            foreach (var file in Directory.EnumerateFiles(directory, ImageCacheLayout.SearchPattern(id)).ToList())
            {
                if (keep != null && string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private static void DeleteFilesIn(string directory)
    {
        if (!Directory.Exists(directory)) return;

        // GetFiles does not recurse, so ClearAllCachedImagesAsync calls this for the categories
        // folder separately.
        foreach (var file in Directory.GetFiles(directory))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception)
            {
            }
        }
    }

    // Limite de gerações de miniatura simultâneas (no máximo 4).
    private static readonly SemaphoreSlim DerivativeCpuLimit =
        new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount, 1, 4));
}
