/*
 * Pairs a cached user context response with the user's role.
 */
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Models.Sync;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public record OfflineUserContext(UserContextResponse Context, UserRole Role);
