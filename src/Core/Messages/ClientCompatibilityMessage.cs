/*
 * Immutable message record with one optional notice string, which may be null.
 */
namespace Brilalin.LordaZo.Core.Messages;

public sealed record ClientCompatibilityMessage(string? Notice);
