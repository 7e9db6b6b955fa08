namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IImageDerivativeGenerator
{
    /// <summary>
    /// Returns null rather than throwing when no derivative can be made; maxWidth bounds the output
    /// width.
    /// </summary>
    ImageDerivative? TryCreate(byte[] sourceBytes, int maxWidth);
    ImageDerivative? TryCreateFromFile(string sourcePath, int maxWidth);
}
