/*
 * Disk cache of product and category images keyed by id. It downloads and stores an image from a
 * URL, returns a cached path or null, and deletes one image or all of them. It also checks whether
 * the cached copy matches a given source URL.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IImageCacheService
{
    Task<string?> DownloadAndCacheImageAsync(Guid productId, string imageUrl, CancellationToken ct = default);
    string? GetCachedImagePath(Guid productId);
    Task DeleteCachedImageAsync(Guid productId);
    Task<string?> DownloadAndCacheCategoryImageAsync(Guid categoryId, string imageUrl, CancellationToken ct = default);
    string? GetCachedCategoryImagePath(Guid categoryId);
    Task DeleteCachedCategoryImageAsync(Guid categoryId);
    bool IsCachedForSource(Guid productId, string imageUrl);
    bool IsCategoryCachedForSource(Guid categoryId, string imageUrl);
    Task ClearAllCachedImagesAsync();
    string GetCacheDirectory();
}
