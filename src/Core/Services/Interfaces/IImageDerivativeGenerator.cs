namespace Brilalin.LordaZo.Core.Services.Interfaces;

/// Result of resizing an image: the bytes plus the extension that truthfully describes their format.
/// The extension can differ from the source's, since a PNG with transparency cannot be re-encoded
/// as JPEG, so the caller must be able to learn the format that was actually kept.
public sealed record ImageDerivative(byte[] Bytes, string Extension, int Width, int Height);

/// Resizes an image to a bounded width. Kept apart from <see cref="Interfaces.IImageCacheService"/> so
/// the migration service is testable without downloading or caching anything.
public interface IImageDerivativeGenerator
{
    /// <summary>
    /// Returns null rather than throwing when no derivative can be made; maxWidth bounds the output
    /// width.
    /// Returns null when the bytes are empty or cannot be decoded; a non-null result is already
    /// bounded to maxWidth.
    /// </summary>
    ImageDerivative? TryCreate(byte[] sourceBytes, int maxWidth);
    /// <summary>
    /// Same contract as TryCreate, but a missing or unreadable file also yields null instead of
    /// throwing.
    /// </summary>
    ImageDerivative? TryCreateFromFile(string sourcePath, int maxWidth);
}
