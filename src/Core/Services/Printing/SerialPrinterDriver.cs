/*
 * Sends prebuilt printer bytes over a serial port named in a "port:baud" string. Each attempt
 * opens a fresh SerialPort on a worker thread, writes, flushes and closes it; only access-denied
 * errors are retried.
 */
using System.IO.Ports;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Printing;

public class SerialPrinterDriver : IPrinterDriver
{
    private const int MaxRetries = 2;
    private const int RetryDelayMs = 1000;
    private readonly string _portName;
    private readonly int _baudRate;

    public SerialPrinterDriver(string connectionString)
    {
        // Format: "COM3:9600"
        var parts = connectionString.Split(':');
        _portName = parts[0].Trim();
        // "COM3:9600" gives port COM3 at 9600 baud; without a colon or with a non-numeric baud,
        // 115200 is used.
        _baudRate = parts.Length > 1 && int.TryParse(parts[1], out var baud) ? baud : 115200;
    }

    public async Task<bool> PrintAsync(byte[] escPosCommands)
    {
        for (int attempt = 0; attempt <= MaxRetries; attempt++)
        {
            try
            {
                await Task.Run(() =>
                {
                    using var port = new SerialPort(_portName, _baudRate)
                    {
                        WriteTimeout = 5000,
                        ReadTimeout = 5000,
                        Handshake = Handshake.None,
                        DtrEnable = true,
                        RtsEnable = true
                    };

                    port.Open();
                    port.Write(escPosCommands, 0, escPosCommands.Length);
                    port.BaseStream.Flush();
                    port.Close();
                });
                return true;
            }
            catch (UnauthorizedAccessException) when (attempt < MaxRetries)
            {
                // Porta ocupada ou access denied — tenta novamente
                await Task.Delay(RetryDelayMs);
            }
        }
        return false;
    }

    public bool IsAvailable()
    {
        try
        {
            // Only checks the system port list, case-insensitively; the port is not opened, so a
            // busy port still counts.
            return SerialPort.GetPortNames().Any(p => p.Equals(_portName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }
}
