/*
 * Immutable message record with one non-nullable reason string for a forced logout.
 */
namespace Brilalin.LordaZo.Core.Messages;

public sealed record ForceLogoutMessage(string Reason);
