/*
 * Sends prepared ESC/POS bytes to a printer over a raw TCP socket, opening a new connection for
 * each job. The constructor parses the host and port once, PrintAsync writes a whole job, and
 * IsAvailable probes whether a connection can be made.
 */
using System.Net.Sockets;

namespace Brilalin.LordaZo.Core.Services.Printing;

/// <summary>
/// Sends ESC/POS commands to a thermal printer over TCP (typically port 9100).
/// Connection string format: "192.168.1.100" or "192.168.1.100:9100"
/// </summary>
public class NetworkPrinterDriver : IPrinterDriver
{
    private readonly string _ipAddress;
    private readonly int _port;

    public NetworkPrinterDriver(string connectionString)
    {
        var parts = connectionString.Split(':');
        _ipAddress = parts[0];
        // A missing or non-numeric port falls back to 9100, e.g. "host:abc".
        _port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 9100;
    }

    public async Task<bool> PrintAsync(byte[] escPosCommands)
    {
        // Connect and write exceptions are not caught here; PrintService turns them into false.
        using var client = new TcpClient();
        client.SendTimeout = 5000;
        client.ReceiveTimeout = 5000;
        await client.ConnectAsync(_ipAddress, _port);
        using var stream = client.GetStream();
        await stream.WriteAsync(escPosCommands);
        await stream.FlushAsync();
        return true;
    }

    public bool IsAvailable()
    {
        try
        {
            using var client = new TcpClient();
            var result = client.BeginConnect(_ipAddress, _port, null, null);
            // Waits at most two seconds for the connection; any exception reports the printer as
            // unavailable.
            var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2));
            if (success)
            {
                client.EndConnect(result);
            }

            return success;
        }
        catch
        {
            return false;
        }
    }
}
