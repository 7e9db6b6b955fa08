using System.Text.RegularExpressions;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Printing;

public static class PrinterDriverFactory
{
    public static IPrinterDriver? Create(PrinterSettings settings)
    {
        // Null means "no printer" and callers treat it as a failed print.
        if (!settings.IsConfigured || string.IsNullOrWhiteSpace(settings.ConnectionString))
        {
            return null;
        }

        // The type names are matched case-sensitively; any other value yields null. Bluetooth goes
        // through the serial driver.
        return settings.ConnectionType switch
        {
            "Network" => new NetworkPrinterDriver(settings.ConnectionString),
            "Usb" => CreateUsbDriver(settings.ConnectionString),
            "Serial" => new SerialPrinterDriver(settings.ConnectionString),
            "Bluetooth" => new SerialPrinterDriver(settings.ConnectionString),
            _ => null
        };
    }

    /// <summary>
    /// USB printers that enumerate as virtual COM ports (very common with thermal printers)
    /// are opened as serial ports. When the connection string resolves to a COM port,
    /// route it through the serial driver. Handles both a pasted port name ("COM4") and
    /// the display format ("USB Serial Device (COM4)").
    /// </summary>
    private static IPrinterDriver CreateUsbDriver(string connectionString)
    {
        var comPort = ExtractComPort(connectionString);
        return comPort != null
            ? new SerialPrinterDriver(comPort)
            : new WindowsPrinterDriver(connectionString);
    }

    private static string? ExtractComPort(string connectionString)
    {
        // A bare port name such as "com4" is trimmed and upper-cased.
        if (Regex.IsMatch(connectionString.Trim(), @"^COM\d+$", RegexOptions.IgnoreCase))
        {
            return connectionString.Trim().ToUpper();
        }

        // Otherwise the first "(COMn)" in a display name is taken, for example "USB Serial Device
        // (COM4)" gives "COM4".
        var match = Regex.Match(connectionString, @"\((COM\d+)\)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpper() : null;
    }
}
