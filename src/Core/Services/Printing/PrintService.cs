/*
 * Routes each print request to the configured printer. Every call reads PrinterSettings from the
 * session service, returns false when the settings are missing or not configured, gets a driver
 * from PrinterDriverFactory, builds the ESC/POS bytes with the matching builder and sends them.
 * Only kitchen tickets and sales receipts are also gated by an enable flag, which
 * bypassEnabledCheck skips. Any exception from building or sending is caught and reported as
 * false, so callers see only a bool.
 */
using Brilalin.LordaZo.Core.Models.Printing;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services.Printing;

public class PrintService : IPrintService
{
    private readonly ISessionService _sessionService;

    public PrintService(ISessionService sessionService)
    {
        _sessionService = sessionService;
    }

    /// <summary>
    /// Read from the session and normalized on every access, so a charset change applies to the
    /// next job without rebuilding the service.
    /// </summary>
    private PrinterCharset Charset => PrinterCharsets.Normalize(_sessionService.PrinterCharset);

    public async Task<bool> PrintKitchenTicketAsync(KitchenTicketData data, bool bypassEnabledCheck = false)
    {
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            return false;
        }

        // With bypassEnabledCheck set, a ticket prints even when KitchenTicketEnabled is off.
        if (!bypassEnabledCheck && !settings.KitchenTicketEnabled)
        {
            return false;
        }

        // The factory returns null for a blank connection string or an unrecognized connection
        // type, which ends the call with false.
        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            return false;
        }

        try
        {
            // ColumnCount is the paper width that the builder uses for every truncation and wrap.
            var escPosData = KitchenTicketBuilder.Build(data, settings.ColumnCount, Charset);
            return await driver.PrintAsync(escPosData);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Receipt for a non-fiscal order. Gated by FiscalReceiptEnabled unless
    /// bypassEnabledCheck is set.
    /// </summary>
    public async Task<bool> PrintSalesReceiptAsync(SalesReceiptData data, bool bypassEnabledCheck = false)
    {
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            return false;
        }

        if (!bypassEnabledCheck && !settings.FiscalReceiptEnabled)
        {
            return false;
        }

        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            return false;
        }

        try
        {
            var escPosData = SalesReceiptBuilder.Build(data, settings.ColumnCount, Charset);
            return await driver.PrintAsync(escPosData);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// These public entry points just delegate to the private Core methods below, which repeat the
    /// settings and driver checks without any enable flag.
    /// </summary>
    public Task<bool> PrintDanfeNfceAsync(DanfeNfceData data)
    {
        return PrintDanfeNfceCoreAsync(data);
    }

    public Task<bool> PrintCashRegisterReportAsync(CashRegisterReportData data)
    {
        return PrintCashRegisterReportCoreAsync(data);
    }

    public Task<bool> PrintCashMovementReceiptAsync(CashMovementReceiptData data)
    {
        return PrintCashMovementReceiptCoreAsync(data);
    }

    private async Task<bool> PrintDanfeNfceCoreAsync(DanfeNfceData data)
    {
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            return false;
        }

        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            return false;
        }

        try
        {
            var escPosData = DanfeNfceBuilder.Build(data, settings.ColumnCount, Charset);
            return await driver.PrintAsync(escPosData);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<bool> PrintCashRegisterReportCoreAsync(CashRegisterReportData data)
    {
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            return false;
        }

        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            return false;
        }

        try
        {
            var escPosData = CashRegisterReportBuilder.Build(data, settings.ColumnCount, Charset);
            return await driver.PrintAsync(escPosData);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<bool> PrintCashMovementReceiptCoreAsync(CashMovementReceiptData data)
    {
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            return false;
        }

        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            return false;
        }

        try
        {
            var escPosData = CashMovementReceiptBuilder.Build(data, settings.ColumnCount, Charset);
            return await driver.PrintAsync(escPosData);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ESC/POS: pulse pin 2 (cash drawer kick pin)
    // 27 118 200 = drawer kick command, 27 112 0 = open drawer, 25 250 = timing
    private static readonly byte[] OpenDrawerCommand = { 0x1B, 0x76, 0xC8, 0x1B, 0x70, 0x00, 0x19, 0xFA };

    /// <summary>
    /// Sends the fixed drawer-kick byte sequence through the same driver path, with no builder and
    /// no enable-flag gate.
    /// </summary>
    public async Task<bool> OpenCashDrawerAsync()
    {
        var settings = _sessionService.PrinterSettings;
        if (settings == null || !settings.IsConfigured)
        {
            return false;
        }

        var driver = PrinterDriverFactory.Create(settings);
        if (driver == null)
        {
            return false;
        }

        try
        {
            return await driver.PrintAsync(OpenDrawerCommand);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only the IsConfigured flag; it does not test the connection string or whether the
    /// printer can be reached.
    /// </summary>
    public bool IsPrinterConfigured()
    {
        var settings = _sessionService.PrinterSettings;
        return settings is { IsConfigured: true };
    }
}
