/*
 * Signs a user in through the server's /auth/login endpoint, and falls back to a local offline
 * login only when that request fails with a network error or is cancelled. After an online login
 * it stores the tokens with their expiry, gives the access token to the API client and marks the
 * session online. When the server also sends an offline credential, it inserts or updates the
 * local user record that later offline logins are checked against. LogoutAsync, IsAuthenticated
 * and the user-context lookups read and reset the same token and session state.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Brilalin.LordaZo.Infrastructure;
using Brilalin.LordaZo.Core.Data;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Brilalin.LordaZo.Core.Services;

public class AuthService : IAuthService
{
    /// <summary>
    /// Compared only with the first entry of the errorCodes array in a failed login response.
    /// </summary>
    private const string EmailNotVerifiedCode = "Auth.EmailNotVerified";

    /// <summary>
    /// Lets JSON property names match the response type's properties whatever their case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ApiClient _apiClient;
    private readonly TokenStorage _tokenStorage;
    private readonly IOfflineAuthService _offlineAuthService;
    private readonly ISessionService _sessionService;
    private readonly IDbContextFactory<PosLocalDbContext> _dbFactory;

    public AuthService(
        ApiClient apiClient,
        TokenStorage tokenStorage,
        IOfflineAuthService offlineAuthService,
        ISessionService sessionService,
        IDbContextFactory<PosLocalDbContext> dbFactory)
    {
        _apiClient = apiClient;
        _tokenStorage = tokenStorage;
        _offlineAuthService = offlineAuthService;
        _sessionService = sessionService;
        _dbFactory = dbFactory;
    }

    public LoginFailure LastLoginFailure { get; private set; }

    public async Task<AuthenticationResponse?> LoginAsync(string email, string password)
    {
        AuthenticationResponse? response = null;
        bool shouldTryOffline = false;
        // Set first so that every failure that does not set a more specific reason reports
        // InvalidCredentials, including an error status with another code and a failed offline
        // attempt.
        LastLoginFailure = LoginFailure.InvalidCredentials;

        try
        {
            var request = new LoginRequest(email, password);
            // Le o body direto para obter o campo errorCodes da resposta de falha.
            using var httpResponse = await _apiClient.PostRawAsync<LoginRequest>("/auth/login", request);
            if (httpResponse.IsSuccessStatusCode)
            {
                response = await httpResponse.Content
                    .ReadFromJsonAsync<AuthenticationResponse>(JsonOptions);
            }
            else if (await ReadFirstErrorCodeAsync(httpResponse) == EmailNotVerifiedCode)
            {
                LastLoginFailure = LoginFailure.EmailNotVerified;
            }
        }
        catch (HttpRequestException)
        {
            // Only transport errors and cancellation lead to the offline attempt. An HTTP error
            // status never does, and any other exception goes to the caller.
            shouldTryOffline = true;
        }
        catch (TaskCanceledException)
        {
            // Timeout treated as offline approach
            shouldTryOffline = true;
        }

        if (response is not null)
        {
            // Save tokens
            var expiresAt = DateTime.UtcNow.AddSeconds(response.ExpiresIn);
            // The expiry counts from when the response arrived, so ExpiresIn = 3600 gives the
            // current UTC time plus one hour.
            _tokenStorage.SaveTokens(response.AccessToken, response.RefreshToken, expiresAt);
            _apiClient.SetAuthToken(response.AccessToken);

            // Clears state left by an earlier offline login, so the session is online again.
            _sessionService.IsOffline = false;
            _sessionService.LocalSessionId = null;

            if (response.OfflineCredential is not null)
            {
                await UpsertOfflineCredentialAsync(response);
            }
            // The tokens are already saved before this point, so if the database upsert throws,
            // they stay stored while the exception reaches the caller.
            LastLoginFailure = LoginFailure.None;
            return response;
        }

        if (shouldTryOffline)
        {
            var offlineLoginResult = await _offlineAuthService.TryLoginOfflineAsync(email, password);
            // A success flag without both a response and a session counts as a failure, and the
            // method returns null.
            if (offlineLoginResult.Succeeded && offlineLoginResult.Response is not null && offlineLoginResult.Session is not null)
            {
                _sessionService.IsOffline = true;
                _sessionService.LocalSessionId = offlineLoginResult.Session.Id;
                _apiClient.SetLocalSessionHeader(offlineLoginResult.Session.Id);
                LastLoginFailure = LoginFailure.None;
                return offlineLoginResult.Response;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first element of the body's "errorCodes" array when it is a string, e.g.
    /// {"errorCodes":["Auth.EmailNotVerified","X"]} yields "Auth.EmailNotVerified". Returns null
    /// for a blank body, a root that is not an object, a missing or empty array, a first element
    /// that is not a string, or JSON that cannot be parsed.
    /// </summary>
    private static async Task<string?> ReadFirstErrorCodeAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("errorCodes", out var codes) &&
                codes.ValueKind == JsonValueKind.Array &&
                codes.GetArrayLength() > 0 &&
                codes[0].ValueKind == JsonValueKind.String)
            {
                return codes[0].GetString();
            }
        }
        catch (JsonException)
        {
            // Corpo opaco - trata como nao-e-a-denial de email.
        }

        return null;
    }

    public async Task LogoutAsync()
    {
        try
        {
            // The server is called only for online sessions. The finally block clears local auth
            // state even if that call throws, and the exception still reaches the caller.
            if (!_sessionService.IsOffline)
            {
                await _apiClient.PostAsync<object, object>("/auth/logout", new { });
            }
        }
        finally
        {
            _apiClient.StopTokenRefreshTimer();
            _tokenStorage.Clear();
            _apiClient.ClearAuthToken();
            _sessionService.IsOffline = false;
            _sessionService.LocalSessionId = null;
        }
    }

    public bool IsAuthenticated()
    {
        // An offline session counts as authenticated without any stored token.
        return _tokenStorage.HasValidToken() || _sessionService.IsOffline;
    }

    /// <summary>
    /// Finds the local user by the server id in string form. A new record gets UpdatedAt from the
    /// credential; an existing record keeps the UpdatedAt it has.
    /// </summary>
    private async Task UpsertOfflineCredentialAsync(AuthenticationResponse response)
    {
        if (response.OfflineCredential is null)
        {
            return;
        }

        // Each call uses its own context, which is disposed when the method ends.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var userId = response.Id.ToString();
        var user = await db.LocalUsers.FirstOrDefaultAsync(u => u.UserId == userId);
        if (user is null)
        {
            db.LocalUsers.Add(new LocalUser
            {
                UserId = userId,
                FirstName = response.FirstName,
                LastName = response.LastName,
                Email = response.Email,
                UpdatedAt = response.OfflineCredential.UpdatedAt,
                OfflineLoginEnabled = true,
                OfflineCredentialHash = response.OfflineCredential.Hash,
                OfflineCredentialVersion = response.OfflineCredential.Version,
                OfflinePasswordUpdatedAt = response.OfflineCredential.UpdatedAt
            });
        }
        else
        {
            user.FirstName = response.FirstName;
            user.LastName = response.LastName;
            user.Email = response.Email;
            user.OfflineLoginEnabled = true;
            user.OfflineCredentialHash = response.OfflineCredential.Hash;
            user.OfflineCredentialVersion = response.OfflineCredential.Version;
            user.OfflinePasswordUpdatedAt = response.OfflineCredential.UpdatedAt;
        }

        await db.SaveChangesAsync();
    }

    public async Task<UserContextResponse?> GetUserContextAsync()
    {
        // Null means either an offline session, which skips the network entirely, or a request
        // that failed with any exception.
        if (_sessionService.IsOffline)
        {
            return null;
        }

        try
        {
            return await _apiClient.GetAsync<UserContextResponse>("/auth/me");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the user context from local data only. It lists every local store, uses Guid.Empty
    /// and false for the remaining fields, and returns null when the user has no local record.
    /// </summary>
    public async Task<OfflineUserContext?> GetOfflineUserContextAsync(Guid userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var userIdStr = userId.ToString();

        var localUser = await db.LocalUsers.FirstOrDefaultAsync(u => u.UserId == userIdStr);
        if (localUser is null)
        {
            return null;
        }

        var localStores = await db.LocalStores.ToListAsync();
        // Guid.Parse throws if a stored StoreId is not a valid GUID.
        var storesInfo = localStores.Select(s => new StoreInfoDto(Guid.Parse(s.StoreId), s.Name, s.Cnpj)).ToList();

        var response = new UserContextResponse(
            userId,
            localUser.FirstName,
            localUser.LastName,
            localUser.Email,
            Guid.Empty,
            storesInfo,
            false
        );

        // A blank role becomes Unknown; otherwise the single stored role goes through
        // ParseHighestRole.
        var parsedRole = string.IsNullOrWhiteSpace(localUser.Role)
            ? UserRole.Unknown
            : UserRoleExtensions.ParseHighestRole(new[] { localUser.Role });

        return new OfflineUserContext(response, parsedRole);
    }
}
