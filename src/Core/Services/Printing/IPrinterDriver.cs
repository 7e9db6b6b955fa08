/*
 * Sends raw ESC/POS command bytes to a printer and reports whether it is available.
 */
using System.Threading.Tasks;

namespace Brilalin.LordaZo.Core.Services.Printing;

public interface IPrinterDriver
{
    Task<bool> PrintAsync(byte[] escPosCommands);
    bool IsAvailable();
}
