using System.Runtime.InteropServices;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Envia os bytes ESC/POS crus para uma impressora instalada no Windows, pelo spooler
/// (winspool.drv, tipo de dado RAW). Connection string: o nome da impressora.
/// </summary>
public class WindowsPrinterDriver : IPrinterDriver
{
    private readonly string _printerName;

    public WindowsPrinterDriver(string printerName)
    {
        // Trimming keeps stray spaces in the connection string out of the printer lookup.
        _printerName = printerName.Trim();
    }

    public Task<bool> PrintAsync(byte[] escPosCommands)
    {
        // The spooler calls block, so they run on a worker thread.
        return Task.Run(() =>
        {
            // An unknown or unreachable printer returns false. In that case nothing is opened and
            // nothing needs closing.
            if (!OpenPrinter(_printerName, out var printer, IntPtr.Zero))
                return false;
            try
            {
                // The RAW data type makes the spooler pass the ESC/POS bytes to the printer
                // unchanged instead of rendering them.
                var doc = new DocInfo { DocName = "PDV ESC/POS", DataType = "RAW" };
                // Level 1 tells the spooler the structure has the DocInfo layout of name, output
                // file and data type.
                if (!StartDocPrinter(printer, 1, doc))
                    return false;
                try
                {
                    if (!StartPagePrinter(printer))
                        return false;
                    // WritePrinter takes an unmanaged pointer, so the bytes are copied into memory
                    // allocated here.
                    var buffer = Marshal.AllocCoTaskMem(escPosCommands.Length);
                    try
                    {
                        Marshal.Copy(escPosCommands, 0, buffer, escPosCommands.Length);
                        var ok = WritePrinter(printer, buffer, escPosCommands.Length, out var written);
                        // A write that sends fewer bytes than given counts as a failure.
                        return ok && written == escPosCommands.Length;
                    }
                    finally
                    {
                        // The buffer is freed and the page ended even when the write fails. The
                        // document is ended and the printer closed after that, in the reverse
                        // order of opening.
                        Marshal.FreeCoTaskMem(buffer);
                        EndPagePrinter(printer);
                    }
                }
                finally
                {
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        });
    }

    public bool IsAvailable()
    {
        // Off Windows this returns false before any winspool call.
        if (!OperatingSystem.IsWindows() || !OpenPrinter(_printerName, out var printer, IntPtr.Zero))
            return false;
        ClosePrinter(printer);
        return true;
    }

    /// <summary>
    /// Sequential Unicode layout so the fields marshal in the order and width winspool expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocName = string.Empty;
        /// <summary>
        /// When this is left null, the job goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr printer, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DocInfo docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);
}
