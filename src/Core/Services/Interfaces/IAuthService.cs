/*
 * Contract for signing in and out, checking authentication, and reading the user context online
 * or, by user id, offline, with LastLoginFailure beside the nullable login result.
 */
using System;
using System.Threading.Tasks;
using Brilalin.LordaZo.Core.Models.Auth;

namespace Brilalin.LordaZo.Core.Services.Interfaces;

public interface IAuthService
{
    Task<AuthenticationResponse?> LoginAsync(string email, string password);
    LoginFailure LastLoginFailure { get; }
    Task LogoutAsync();
    bool IsAuthenticated();
    Task<UserContextResponse?> GetUserContextAsync();
    Task<OfflineUserContext?> GetOfflineUserContextAsync(Guid userId);
}
