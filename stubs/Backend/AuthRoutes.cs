using System.Security.Cryptography;
using System.Text;
using Brilalin.LordaZo.Core.Models.Auth;

namespace Backend;

public static class AuthRoutes
{
    public sealed record RefreshRequest(string? RefreshToken);

    public static void MapAuth(this WebApplication app)
    {
        app.MapPost("/auth/login", (LoginRequest req, State s) =>
            s.Users.Values.FirstOrDefault(u => string.Equals(u.Email, req.Email?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } user && user.Password == req.Password
                ? Results.Ok(Tokens(s, user))
                : Http.Problem(401, "E-mail ou senha inválidos.", "Auth.InvalidCredentials"));

        app.MapPost("/auth/refresh", (RefreshRequest req, State s) =>
            req.RefreshToken is { } token && s.RefreshTokens.Remove(token, out var userId) && s.Users.TryGetValue(userId, out var user)
                ? Results.Ok(Tokens(s, user))
                : Http.Problem(401, "Sessão expirada. Faça login novamente."));

        app.MapPost("/auth/logout", (HttpContext ctx, State s) =>
        {
            foreach (var token in s.RefreshTokens.Where(t => t.Value == ctx.CurrentUser().Id).Select(t => t.Key).ToList()) s.RefreshTokens.Remove(token);
            s.RevokedTokens.Add((string)ctx.Items["jti"]!);
            return new { };
        });

        app.MapGet("/auth/me", (HttpContext ctx, State s) =>
        {
            var user = ctx.CurrentUser();
            return new UserContextResponse(user.Id, user.FirstName, user.LastName, user.Email, s.Store.OrganizationId,
                [new StoreInfoDto(s.Store.StoreId, s.Store.Name, s.Store.Cnpj)], s.Store.EnabledModules.Contains("delivery"), s.Store.EnabledModules);
        });

        // A session opened offline becomes a real one when its proof (HMAC keyed with the cached credential) checks.
        app.MapPost("/auth/exchange-local-session", (ExchangeLocalSessionRequest req, State s) =>
        {
            if (!s.Users.TryGetValue(req.UserId, out var user) || req.StoreId != s.Store.StoreId)
                return Http.Problem(401, "Sessão offline rejeitada: usuário ou loja desconhecidos.");
            if (req.OfflineCredentialVersion != user.CredentialVersion)
                return Http.Problem(401, "Sessão offline rejeitada: a senha mudou desde a última sincronização.");
            var issuedAt = req.IssuedAt.ToUniversalTime();
            if (issuedAt > DateTime.UtcNow.AddMinutes(5) || issuedAt < DateTime.UtcNow.AddDays(-7))
                return Http.Problem(401, "Sessão offline rejeitada: sessão expirada.");
            var message = FormattableString.Invariant(
                $"{req.LocalSessionId:D}|{req.UserId:D}|{req.StoreId:D}|{new DateTimeOffset(issuedAt).ToUnixTimeSeconds()}|{req.OfflineCredentialVersion}");
            var proof = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(user.Phc), Encoding.UTF8.GetBytes(message)));
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(proof), Encoding.ASCII.GetBytes(req.CredentialProof ?? ""))
                ? Results.Ok(Tokens(s, user))
                : Http.Problem(401, "Sessão offline rejeitada: a prova da credencial não confere.");
        });
    }

    static AuthenticationResponse Tokens(State s, User user) =>
        new(user.Id, user.FirstName, user.LastName, user.Email, s.IssueAccessToken(user), s.IssueRefreshToken(user), State.AccessSeconds,
            new OfflineCredentialContract(user.Phc, user.CredentialVersion, user.UpdatedAt));
}
