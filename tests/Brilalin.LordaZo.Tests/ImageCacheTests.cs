/*
 * Exercises the image cache against a fake backend: each test registers canned HTTP responses,
 * resolves a service from a TestDatabase, then inspects the files in its image folder and the
 * requests the fake handler recorded. The cache first asks for a server thumbnail, whose path puts
 * thumb/ after /images/, and only when that fails downloads the original and asks the derivative
 * maker to shrink it. The last test reaches the cache through the sync service, so a pulled
 * product's image is fetched once and its path ends up on the cached product row.
 */
using System.Net;
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Repositories;
using Brilalin.LordaZo.Core.Models.Products;
using Brilalin.LordaZo.Core.Models.Sync;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Tests.Support;

namespace Brilalin.LordaZo.Tests;

public class ImageCacheTests
{
    [Fact]
    public async Task TheServersThumbnailIsCachedAsIs_WithoutFetchingTheOriginal()
    {
        using var db = new TestDatabase();
        var id = Guid.NewGuid();
        // Only the thumbnail path is answered; a request for the original would show up in
        // RequestsTo below.
        db.Backend.Handler.On(HttpMethod.Get, "/images/thumb/products/suco.png", HttpStatusCode.OK, new byte[] { 1, 2, 3 });
        var images = db.Get<IImageCacheService>();

        var path = await images.DownloadAndCacheImageAsync(id, "/images/products/suco.png");

        Assert.Equal(db.ImageFolder, Path.GetDirectoryName(path));
        Assert.Equal(".png", Path.GetExtension(path));
        Assert.Equal(new byte[] { 1, 2, 3 }, await File.ReadAllBytesAsync(path!));
        Assert.Empty(db.Backend.Handler.RequestsTo("/images/products/suco.png"));
        Assert.Equal(0, db.Derivatives.Calls);
        Assert.Equal(path, images.GetCachedImagePath(id));
        Assert.True(images.IsCachedForSource(id, "/images/products/suco.png"));
        // The source comparison uses the whole string, so adding a query makes it a different
        // source.
        Assert.False(images.IsCachedForSource(id, "/images/products/suco.png?v=2"));
        // A versioned link keeps the file's own extension.
        Assert.Equal(".png", Path.GetExtension(await images.DownloadAndCacheImageAsync(id, "/images/products/suco.png?v=2")));
    }

    [Fact]
    public async Task WithoutAThumbnail_TheOriginalIsDownsizedHere_AndANewSourceReplacesTheOldFile()
    {
        using var db = new TestDatabase();
        var id = Guid.NewGuid();
        db.Backend.Handler
            .On(HttpMethod.Get, "/images/products/a.png", HttpStatusCode.OK, new byte[] { 7, 7, 7, 7 })
            .On(HttpMethod.Get, "/images/products/b.png", HttpStatusCode.OK, new byte[] { 8, 8 });
        // Derivatives succeed only for inputs over two bytes: a.png (four bytes) yields two bytes
        // saved as .jpg, while b.png (two bytes) yields null.
        db.Derivatives.Create = bytes => bytes.Length > 2 ? new(bytes[..2], ".jpg", 480, 480) : null;
        var images = db.Get<IImageCacheService>();

        var first = await images.DownloadAndCacheImageAsync(id, "/images/products/a.png");
        var second = await images.DownloadAndCacheImageAsync(id, "/images/products/b.png");

        Assert.Equal(".jpg", Path.GetExtension(first));
        // Caching b.png for the same id removed the .jpg written for a.png.
        Assert.False(File.Exists(first));
        // No derivative could be made: the original bytes stay, with the URL's extension.
        Assert.Equal(".png", Path.GetExtension(second));
        Assert.Equal(new byte[] { 8, 8 }, await File.ReadAllBytesAsync(second!));
        Assert.Equal(second, images.GetCachedImagePath(id));
        // After the first 404 the server is not asked for thumbnails again.
        Assert.Single(db.Backend.Handler.Requests, r => r.Path.StartsWith("/images/thumb/"));
    }

    [Fact]
    public async Task APulledProductsImageIsDownloadedOnce_AndServedFromTheCacheAfter()
    {
        using var db = new TestDatabase();
        var storeId = Guid.NewGuid();
        var product = new ProductDetailDto { Id = Guid.NewGuid(), StoreId = storeId, Name = "Suco", ImagePath = "/images/products/suco.png" };
        // The product's full data travels as serialized JSON inside the sync row, and that JSON is
        // where ImagePath is set.
        var update = new SyncUpdatesResponse
        {
            SyncTimestamp = DateTime.UtcNow,
            Products = [new() { ProductId = product.Id, Name = "Suco", Sku = "SC", IsActive = true, UpdatedAt = DateTime.UtcNow, FullProductData = JsonSerializer.Serialize(product) }]
        };
        db.Backend.Handler
            .On(HttpMethod.Get, "/sync/updates", HttpStatusCode.OK, update)
            .On(HttpMethod.Get, "/images/thumb/products/suco.png", HttpStatusCode.OK, new byte[] { 5, 5 });
        var sync = db.Get<ISyncService>();

        await sync.FetchReferenceDataFromBackendAsync(storeId);
        // The second pull finds the image already cached for the same source, so the single
        // request asserted below covers both pulls.
        await sync.FetchReferenceDataFromBackendAsync(storeId);

        Assert.Single(db.Backend.Handler.RequestsTo("/images/thumb/products/suco.png"));
        var cached = await db.Scoped<IProductCacheRepository>().GetProductByIdAsync(product.Id.ToString());
        Assert.Equal(db.Get<IImageCacheService>().GetCachedImagePath(product.Id), cached!.ImageCachePath);
        Assert.Equal(new byte[] { 5, 5 }, await File.ReadAllBytesAsync(cached.ImageCachePath!));
    }
}
