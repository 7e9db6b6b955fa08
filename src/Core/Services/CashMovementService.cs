/*
 * Records a cash movement on the terminal's open register and publishes it as a
 * CashMovementRecorded event for the CashRegister aggregate. RecordAsync needs the store, register
 * and user ids from the session, validates the request, and requires a leader PIN for roles below
 * Leader. The movement is returned only after publishing succeeds; every failure comes back as a
 * message in the Error slot instead of an exception.
 */
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.CashRegister;
using Brilalin.LordaZo.Core.Models.Sync.EventPayloads;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services;

public class CashMovementService : ICashMovementService
{
    private readonly ISessionService _sessionService;
    private readonly IEventPublisher _eventPublisher;

    public CashMovementService(ISessionService sessionService, IEventPublisher eventPublisher)
    {
        _sessionService = sessionService;
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// Depends on enum order: any role whose value is below Leader needs a PIN, while Leader and
    /// higher roles do not.
    /// </summary>
    public static bool RequiresLeaderPin(UserRole role) => role < UserRole.Leader;

    public async Task<(RecordedCashMovement? Movement, string? Error)> RecordAsync(CashMovementRequest request)
    {
        // Each `is not { } x` pattern both checks for null and unwraps the value, so one missing
        // id ends the call.
        if (_sessionService.StoreId is not { } storeId
            || _sessionService.CashRegisterId is not { } cashRegisterId
            || _sessionService.UserId is not { } performedBy)
        {
            return (null, "Nenhum caixa aberto neste terminal.");
        }

        var validationError = CashMovementRules.Validate(request.Type, request.Reason, request.Amount, request.Note);
        if (validationError is not null) return (null, validationError);

        // An empty PIN counts the same as no PIN.
        var leaderPin = string.IsNullOrEmpty(request.LeaderPin) ? null : request.LeaderPin;
        if (RequiresLeaderPin(_sessionService.CurrentRole) && leaderPin is null)
        {
            return (null, "Digite o PIN do líder da loja para registrar.");
        }
        // For Leader and higher roles any typed PIN is dropped, so it is not forwarded and
        // AuthorizedByLeaderPin stays false.
        if (!RequiresLeaderPin(_sessionService.CurrentRole))
        {
            leaderPin = null;
        }

        var movement = new RecordedCashMovement(
            Guid.NewGuid(),
            cashRegisterId,
            _sessionService.PosTerminalId,
            request.Type,
            request.Reason,
            request.Amount,
            CashMovementRules.NormalizeNote(request.Note),
            leaderPin is not null,
            DateTime.UtcNow);

        // The payload carries ids as strings; PosTerminalId is null when the session has no
        // terminal.
        var payload = new CashMovementRecordedEventPayload
        {
            CashMovementId = movement.Id.ToString(),
            CashRegisterId = cashRegisterId.ToString(),
            PosTerminalId = movement.PosTerminalId?.ToString(),
            Type = movement.Type.ToString(),
            Reason = movement.Reason.ToString(),
            Amount = movement.Amount,
            Note = movement.Note,
            PerformedByUserId = performedBy.ToString(),
            AuthorizedByLeaderPin = movement.AuthorizedByLeaderPin,
            OccurredAt = movement.OccurredAtUtc
        };

        try
        {
            // The register id is used both as the aggregate id and as a later argument, and the
            // leader PIN goes along with the event.
            await _eventPublisher.PublishAsync(
                cashRegisterId.ToString(),
                "CashRegister",
                "CashMovementRecorded",
                payload,
                storeId.ToString(),
                cashRegisterId.ToString(),
                leaderPin);
        }
        catch (Exception)
        {
            // Any publishing exception is turned into a retry message, and no movement is
            // returned, so the caller never treats it as recorded.
            return (null, "Não foi possível registrar. Tente de novo.");
        }

        return (movement, null);
    }
}
