using System;

namespace Brilalin.LordaZo.Core.Messages;

/// <summary>
/// Mensagem disparada quando o fechamento remoto de um caixa é registrado.
/// </summary>
public sealed record CashRegisterClosedRemotelyMessage(
    Guid CashRegisterId,
    DateTime? ClosedAt,
    Guid? ClosedByUserId,
    bool IsAdminOverride
);
