/*
 * Kitchen display board per store; status changes pass both the from and to status, and results
 * carry a ticket or an error.
 */
using System;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Kitchen;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IKitchenDisplayService
{
    Task<KitchenBoardDto?> GetBoardAsync(Guid storeId);
    Task<(KitchenTicketDto? Ticket, string? Error)> ChangeStatusAsync(Guid storeId, Guid ticketId, string from, string to);
    Task<(KitchenTicketDto? Ticket, string? Error)> DismissAsync(Guid storeId, Guid ticketId);
    void ReportCounterSale(Guid storeId, CounterKitchenTicketRequest ticket);
}
