using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Brilalin.LordaZo.Core.Models.Recipes;

namespace Backend;

public static class CatalogRoutes
{
    public static void MapCatalog(this WebApplication app)
    {
        app.MapGet("/{storeId:guid}/products/recipes", (State s) =>
            s.Products.Values.Where(p => p.IsActive && p.ProductType == "Finished").OrderBy(p => p.Name).Select(p => new RecipeSummaryDto
            {
                Id = p.Id, Name = p.Name, ProductType = p.ProductType, ImagePath = p.ImagePath, CategoryName = p.Categories.FirstOrDefault()?.CategoryName,
                VariationCount = p.RecipeVariations.Count, ComponentCount = p.RecipeComponents.Count, HasPreparation = !string.IsNullOrWhiteSpace(p.PreparationInstructions)
            }));

        app.MapGet("/{storeId:guid}/products/{id:guid}/complete", (Guid id, State s) => s.Products.TryGetValue(id, out var p)
            ? Results.Ok(new RecipeProductResponse
            {
                Id = p.Id, Name = p.Name, Sku = p.Sku, PriceAmount = p.Price, PriceCurrency = p.Currency, ProductType = p.ProductType, ImagePath = p.ImagePath,
                PreparationInstructions = p.PreparationInstructions, RecipeComponents = p.RecipeComponents, RecipeVariations = p.RecipeVariations,
                ProductAddons = p.ProductAddons, Categories = [.. p.Categories.Select(c => new RecipeProductCategory { Id = c.CategoryId, Name = c.CategoryName })]
            })
            : Http.Problem(404, "Produto não encontrado."));

        app.MapGet("/images/thumb/{**path}", (string path, State s) => Image(s, path, 24));
        app.MapGet("/images/{**path}", (string path, State s) => Image(s, path, 96));
    }

    /// <summary>A small PNG of one colour, taken from the path, for each image the catalogue names.</summary>
    static IResult Image(State s, string path, int size)
    {
        var url = "/images/" + path;
        if (!s.Products.Values.Select(p => p.ImagePath).Concat(s.Categories.Select(c => c.ImagePath)).Any(i => i?.Split('?')[0] == url)) return Results.NotFound();
        var rgb = SHA256.HashData(Encoding.UTF8.GetBytes(url))[..3];
        var raw = new byte[size * (size * 3 + 1)];
        for (var i = 0; i < size * size; i++) rgb.CopyTo(raw, i / size * (size * 3 + 1) + 1 + i % size * 3);
        using var zipped = new MemoryStream();
        using (var z = new ZLibStream(zipped, CompressionLevel.Optimal, true)) z.Write(raw);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
        (header[8], header[9]) = (8, 2);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", zipped.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), Crc32(chunk.AsSpan(4, data.Length + 4)));
            png.Write(chunk);
        }
        return Results.File(png.ToArray(), "image/png");
    }

    static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
