/*
 * Exposes only clearing of an in-memory image cache.
 */
namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IImageMemoryCache
{
    void Clear();
}
