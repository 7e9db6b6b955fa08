/*
 * Records a cash movement and returns either the recorded movement or an error message.
 */
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.CashRegister;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface ICashMovementService
{
    Task<(RecordedCashMovement? Movement, string? Error)> RecordAsync(CashMovementRequest request);
}
