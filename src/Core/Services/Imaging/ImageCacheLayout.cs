using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brilalin.LordaZo.Core.Services.Imaging;

/// <summary>
/// File-naming contract shared by every service that stores or looks up cached images.
/// Kept deliberately free of WPF and IO behaviour so both the cache service and the migration
/// service — and their tests — encode the same rules.
/// </summary>
public static class ImageCacheLayout
{
    /// Extensions the cache is allowed to own. Only files matching this set are ever touched, so
    /// stray files a user dropped into the folder are never deleted or rewritten.
    public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".gif" };

    /// <summary>
    /// Upper bound in pixels for a cached image's width; narrower images are never upscaled.
    /// </summary>
    public const int MaxWidth = 480;
    /// <summary>
    /// JPEG encoder quality on the 1–100 scale, used for every non-transparent derivative.
    /// </summary>
    public const int JpegQuality = 88;

    /// Six bytes of the source URL's SHA-256. Encodes the source into the *filename* so the cache can
    /// tell whether a file still matches the URL its owner points at — which is what makes replacing an
    /// image visible without relying on how fast the cached file's timestamp moves.
    public static string SourceKey(string imageUrl)
    {
        // Null and surrounding whitespace are normalised first, so a null URL and an untrimmed
        // copy of the same URL produce the same key.
        var source = (imageUrl ?? string.Empty).Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // Six bytes become twelve lowercase hex characters, short enough for a filename yet
        // distinct across one item's URL changes.
        return Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
    }

    /// <summary>
    /// Produces `&lt;id&gt;.&lt;key&gt;&lt;ext&gt;`; the extension must include its leading dot or
    /// ReadSourceKey will no longer see three segments.
    /// </summary>
    public static string FileName(Guid id, string sourceKey, string extension)
        => $"{id}.{sourceKey}{extension}";

    /// <summary>
    /// Matches both the legacy `&lt;id&gt;.&lt;ext&gt;` and the keyed
    /// `&lt;id&gt;.&lt;key&gt;.&lt;ext&gt;` files for one id.
    /// </summary>
    public static string SearchPattern(Guid id) => $"{id}.*";

    /// The source key a cache file was minted from, or null for a file in the legacy `<id>.<ext>` layout.
    /// `<id>.<key>.jpg` splits into exactly three segments; `<id>.jpg` and `<id>.jpeg` into two.
    public static string? ReadSourceKey(string filePath)
    {
        var segments = Path.GetFileName(filePath).Split('.');
        // Any other segment count, such as a name with extra dots, is reported as legacy.
        return segments.Length == 3 ? segments[1] : null;
    }

    public static string FallbackExtension(string imageUrl)
    {
        // Path.GetExtension keeps any query string after the extension, so the query and fragment
        // are cut off first and a URL ending in "?v=2" still yields just the dotted extension.
        var end = imageUrl.IndexOfAny(['?', '#']);
        var extension = Path.GetExtension(end >= 0 ? imageUrl[..end] : imageUrl);
        return string.IsNullOrWhiteSpace(extension) ? ".jpg" : extension;
    }
}
