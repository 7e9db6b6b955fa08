/*
 * High-level printing of kitchen tickets, sales receipts, NFC-e DANFE, register reports and cash
 * movement receipts, plus opening the drawer; only the first two accept bypassEnabledCheck.
 */
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Printing;

namespace Brilalin.LordaZo.Core.Services.Printing;

public interface IPrintService
{
    Task<bool> PrintKitchenTicketAsync(KitchenTicketData data, bool bypassEnabledCheck = false);
    Task<bool> PrintSalesReceiptAsync(SalesReceiptData data, bool bypassEnabledCheck = false);
    Task<bool> PrintDanfeNfceAsync(DanfeNfceData data);
    Task<bool> PrintCashRegisterReportAsync(CashRegisterReportData data);
    Task<bool> PrintCashMovementReceiptAsync(CashMovementReceiptData data);
    Task<bool> OpenCashDrawerAsync();
    bool IsPrinterConfigured();
}
