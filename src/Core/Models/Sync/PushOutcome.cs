/*
 * Result of an event push: how many synced, and a failure flag.
 */
namespace Brilalin.LordaZo.Core.Models.Sync;

public record PushOutcome(int Synced, bool Failed);
