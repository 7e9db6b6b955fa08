using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Brilalin.LordaZo.Core.Services;

/// <summary>
/// Confere a senha contra a credencial do usuário sincronizado e, se bater, grava uma sessão local
/// que o SyncService troca por tokens quando a rede voltar.
/// </summary>
public class OfflineAuthService : IOfflineAuthService
{
    /// <summary>
    /// How long an offline session lasts before a new sign-in is needed.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    private readonly IDbContextFactory<PosLocalDbContext> _dbFactory;
    private readonly IOfflineCredentialVerifier _verifier;
    private readonly PosTerminalStorage _terminalStorage;

    public OfflineAuthService(
        IDbContextFactory<PosLocalDbContext> dbFactory,
        IOfflineCredentialVerifier verifier,
        PosTerminalStorage terminalStorage)
    {
        _dbFactory = dbFactory;
        _verifier = verifier;
        _terminalStorage = terminalStorage;
    }

    public async Task<OfflineLoginResult?> TryLoginOfflineAsync(string email, string password)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var normalizedEmail = email.ToLower();
        var user = await db.LocalUsers.FirstOrDefaultAsync(u => u.Email.ToLower() == normalizedEmail);

        if (user is null) return Failed(OfflineLoginFailure.UserNotFound);
        if (!user.OfflineLoginEnabled) return Failed(OfflineLoginFailure.OfflineLoginDisabled);
        if (string.IsNullOrWhiteSpace(user.OfflineCredentialHash)) return Failed(OfflineLoginFailure.NoCredentialCached);
        if (!_verifier.Verify(password, user.OfflineCredentialHash)) return Failed(OfflineLoginFailure.InvalidPassword);

        // The session belongs to the store this terminal is bound to; the login flow refuses an
        // offline sign-in on an unbound terminal anyway.
        var binding = _terminalStorage.LoadTerminal();
        var issuedAt = DateTime.UtcNow;
        var session = new LocalSession
        {
            Id = Guid.NewGuid(),
            UserId = user.UserId,
            StoreId = binding?.StoreId.ToString() ?? string.Empty,
            TerminalId = binding?.TerminalId.ToString(),
            IssuedAt = issuedAt,
            ExpiresAt = issuedAt + SessionLifetime,
            IsOffline = true,
            Exchanged = false,
            OfflineCredentialVersion = user.OfflineCredentialVersion ?? 0
        };
        db.LocalSessions.Add(session);
        await db.SaveChangesAsync();

        // No tokens offline: the login flow reads the user id from Id and the role from the cached
        // user, not from the access token.
        var response = new AuthenticationResponse(
            Guid.Parse(user.UserId),
            user.FirstName,
            user.LastName,
            user.Email,
            AccessToken: string.Empty,
            RefreshToken: string.Empty,
            ExpiresIn: (int)SessionLifetime.TotalSeconds);
        return new OfflineLoginResult(true, session, response);
    }

    private static OfflineLoginResult Failed(OfflineLoginFailure failure) => new(false, null, null, failure);
}
