/*
 * Fake network printer for print tests: a loopback listener accepts one connection and keeps every
 * byte sent until the sender closes. EscPosText then turns those ESC/POS bytes into text lines by
 * skipping command bytes and splitting on line feeds, so tests can assert on printed lines.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Tests.Support;

/// <summary>A network printer: a TcpListener on 127.0.0.1 that takes one print job.</summary>
public sealed class TestPrinter : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Settings reads back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Task<byte[]> _job;

    public TestPrinter()
    {
        _listener.Start();
        // Accepting starts at once, so a job sent at any time after construction is captured.
        _job = ReadJobAsync();
    }

    public PrinterSettings Settings => new()
    {
        ConnectionType = "Network",
        ConnectionString = $"127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}",
        KitchenTicketEnabled = true,
        FiscalReceiptEnabled = true
    };

    /// <summary>The text lines of the job it received (Cp860).</summary>
    public async Task<List<string>> ReceivedLinesAsync() =>
        EscPosText.Lines(await _job.WaitAsync(TimeSpan.FromSeconds(10)), PrinterCharset.Cp860);

    private async Task<byte[]> ReadJobAsync()
    {
        using var client = await _listener.AcceptTcpClientAsync();
        using var buffer = new MemoryStream();
        // Copying ends only when the client closes the connection, so the job is complete once
        // this returns.
        await client.GetStream().CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public void Dispose() => _listener.Stop();
}

public static class EscPosText
{
    /// <summary>The printable text of ESC/POS bytes, a string a line, with the commands taken out.</summary>
    public static List<string> Lines(byte[] bytes, PrinterCharset charset)
    {
        // Code pages 850 and 860 are unavailable in .NET Core until this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = charset == PrinterCharset.Cp850Selected ? Encoding.GetEncoding(850)
            : charset == PrinterCharset.Ascii ? Encoding.ASCII : Encoding.GetEncoding(860);
        var lines = new List<string>();
        var line = new List<byte>();
        for (var i = 0; i < bytes.Length; i++)
        {
            switch (bytes[i])
            {
                case 0x1B:
                    var command = i + 1 < bytes.Length ? bytes[i + 1] : (byte)0;
                    // Skip widths: ESC @, ESC m and ESC 2 skip just the command byte, ESC p skips
                    // the command and three parameter bytes, others skip command and one
                    // parameter.
                    i += command is (byte)'@' or (byte)'m' or (byte)'2' ? 1 : command == (byte)'p' ? 4 : 2;
                    break;
                case 0x1C:
                    i += 1;
                    break;
                case 0x0A:
                    lines.Add(encoding.GetString(line.ToArray()));
                    line.Clear();
                    break;
                default:
                    line.Add(bytes[i]);
                    break;
            }
        }
        // Empty lines from consecutive line feeds are dropped, and bytes after the last line feed
        // never form a line.
        return lines.Where(l => l.Length > 0).ToList();
    }
}
