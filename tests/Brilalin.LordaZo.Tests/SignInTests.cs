/*
 * Tests sign-in against a fake backend and a temporary SQLite database: the online login path,
 * where tokens and the offline credential are stored, and the offline fallback. They also cover
 * JWT claim reading, Argon2id credential checks, the stored-register decision table and the
 * encrypted terminal and register files. Each test gets its own TestDatabase with the auth
 * services added and a terminal binding already saved. The static ids and the credential string
 * are created once per run and shared by every test, so seeded rows and expected values agree.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Core.Data.Entities;
using Brilalin.LordaZo.Core.Models.Auth;
using Brilalin.LordaZo.Core.Services;
using Brilalin.LordaZo.Core.Services.Interfaces;
using Brilalin.LordaZo.Infrastructure;
using Brilalin.LordaZo.Tests.Support;
using Konscious.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Brilalin.LordaZo.Tests;

public class SignInTests : IDisposable
{
    /// <summary>
    /// The only password whose hash the cached credential holds; any other string must fail
    /// verification.
    /// </summary>
    private const string Password = "senha-certa";
    private static readonly Guid UserId = Guid.NewGuid();
    private static readonly Guid StoreId = Guid.NewGuid();
    private static readonly Guid TerminalId = Guid.NewGuid();
    /// <summary>
    /// Computed once for the whole class because hashing runs on every verification and the seeded
    /// users all share it.
    /// </summary>
    private static readonly string Phc = ComputePhc(Password);

    private readonly TestDatabase _db;

    public SignInTests()
    {
        // The configure callback adds the auth services the shared TestDatabase does not register.
        _db = new TestDatabase(services =>
        {
            // The factory lambda reads _db only when the storage is first resolved, which happens
            // after the constructor has assigned it.
            services.AddSingleton(_ => new PosTerminalStorage(Path.Combine(_db!.Backend.Folder, "terminal.dat")));
            services.AddSingleton<IOfflineCredentialVerifier, OfflineCredentialVerifier>();
            services.AddSingleton<IOfflineAuthService, OfflineAuthService>();
            services.AddSingleton<IAuthService, AuthService>();
        });
        // Offline sessions take their store and terminal ids from this binding, so it must exist
        // before any sign-in.
        _db.Get<PosTerminalStorage>().SaveTerminal(new TerminalBinding(TerminalId, StoreId, "Loja Centro"));
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task Online_sign_in_saves_the_tokens_and_the_jwt_gives_the_user_and_highest_role()
    {
        // Two roles are sent so the test checks that the higher one, Manager, wins over Operator.
        var accessToken = Jwt(new { sub = UserId.ToString(), role = new[] { "Operator", "Manager" } });
        _db.Backend.Handler.On(HttpMethod.Post, "/auth/login", HttpStatusCode.OK, new AuthenticationResponse(
            UserId, "Ana", "Souza", "ana@loja.test", accessToken, "refresh-1", 3600,
            new OfflineCredentialContract(Phc, 2, DateTime.UtcNow)));

        var response = await _db.Get<IAuthService>().LoginAsync("ana@loja.test", Password);

        Assert.NotNull(response);
        var (access, refresh, expires) = _db.Backend.Tokens.LoadTokens();
        Assert.Equal((accessToken, "refresh-1"), (access, refresh));
        // The login answered 3600 seconds, so expiry should be about an hour ahead; 59 minutes
        // leaves slack for elapsed time.
        Assert.True(expires > DateTime.UtcNow.AddMinutes(59));
        Assert.Equal(UserId, JwtHelper.ExtractUserId(response.AccessToken));
        Assert.Equal(UserRole.Manager, JwtHelper.ExtractHighestRole(response.AccessToken));
        Assert.False(_db.Get<ISessionService>().IsOffline);
        // The credential that came with the login is cached for a later offline sign-in.
        await using var context = await _db.Factory.CreateDbContextAsync();
        Assert.Equal(Phc, (await context.LocalUsers.SingleAsync()).OfflineCredentialHash);
    }

    /// <summary>
    /// The three payloads use three different user-id claim names and two role claim names; an
    /// unrecognised role name such as Supervisor maps to Unknown.
    /// </summary>
    [Theory]
    [InlineData("""{"nameid":"{0}","http://schemas.microsoft.com/ws/2008/06/identity/claims/role":"Leader"}""", UserRole.Leader)]
    [InlineData("""{"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier":"{0}","role":["ADMIN","Operator"]}""", UserRole.Admin)]
    [InlineData("""{"sub":"{0}","role":"Supervisor"}""", UserRole.Unknown)]
    public void Jwt_claims_are_read_under_each_name_the_backend_may_use(string payload, UserRole expectedRole)
    {
        // The id is inserted with Replace rather than string.Format, because the JSON braces would
        // break format parsing.
        var token = Jwt(JsonDocument.Parse(payload.Replace("{0}", UserId.ToString())).RootElement);

        Assert.Equal((UserId, expectedRole), (JwtHelper.ExtractUserId(token), JwtHelper.ExtractHighestRole(token)));
    }

    [Theory]
    [InlineData("not-a-jwt")]
    [InlineData("a.!!!.c")]
    [InlineData("a.WzFd.c")] // "[1]": JSON, but not an object
    public void A_malformed_token_gives_no_user_and_no_role(string token)
    {
        // A token that fails to split, decode or parse as an object yields Guid.Empty and Unknown
        // instead of throwing.
        Assert.Equal((Guid.Empty, UserRole.Unknown), (JwtHelper.ExtractUserId(token), JwtHelper.ExtractHighestRole(token)));
    }

    [Theory]
    [InlineData(true, Password, true)]
    [InlineData(true, "senha-errada", false)]
    [InlineData(false, Password, false)] // the server answered 401: a refused login never tries offline
    public async Task Only_an_unreachable_server_falls_back_to_the_cached_credential(bool serverUnreachable, string password, bool signsIn)
    {
        // The user is cached with a valid credential in every case, so only the server's answer
        // decides the outcome.
        await SeedUserAsync("ana@loja.test", enabled: true, Phc);
        if (serverUnreachable)
            _db.Backend.Handler.On(HttpMethod.Post, "/auth/login", _ => throw new HttpRequestException("sem rede"));
        else
            _db.Backend.Handler.On(HttpMethod.Post, "/auth/login", HttpStatusCode.Unauthorized);

        var response = await _db.Get<IAuthService>().LoginAsync("ana@loja.test", password);

        var session = _db.Get<ISessionService>();
        await using var context = await _db.Factory.CreateDbContextAsync();
        var saved = await context.LocalSessions.ToListAsync();
        Assert.Equal(signsIn, response is not null);
        // IsOffline is set only when the cached credential was used; a successful case here never
        // reached the server.
        Assert.Equal(signsIn, session.IsOffline);
        Assert.Equal(signsIn ? 1 : 0, saved.Count);
        if (signsIn)
        {
            Assert.Equal((UserId, "Ana"), (response!.Id, response.FirstName));
            var local = saved.Single();
            Assert.Equal(local.Id, session.LocalSessionId);
            // Store and terminal come from the binding saved in the constructor; version 3 comes
            // from SeedUserAsync.
            Assert.Equal((UserId.ToString(), StoreId.ToString(), TerminalId.ToString(), true, false, 3),
                (local.UserId, local.StoreId, local.TerminalId, local.IsOffline, local.Exchanged, local.OfflineCredentialVersion));
            Assert.True(local.ExpiresAt > local.IssuedAt);
        }
    }

    /// <summary>
    /// Emails match case-insensitively (the mixed-case address succeeds); outra is never seeded,
    /// bia has offline login disabled and caio has no cached hash.
    /// </summary>
    [Theory]
    [InlineData("ANA@Loja.Test", Password, OfflineLoginFailure.None)]
    [InlineData("outra@loja.test", Password, OfflineLoginFailure.UserNotFound)]
    [InlineData("bia@loja.test", Password, OfflineLoginFailure.OfflineLoginDisabled)]
    [InlineData("caio@loja.test", Password, OfflineLoginFailure.NoCredentialCached)]
    [InlineData("ana@loja.test", "senha-errada", OfflineLoginFailure.InvalidPassword)]
    public async Task Offline_sign_in_refuses_with_the_reason(string email, string password, OfflineLoginFailure expected)
    {
        await SeedUserAsync("ana@loja.test", enabled: true, Phc);
        await SeedUserAsync("bia@loja.test", enabled: false, Phc);
        await SeedUserAsync("caio@loja.test", enabled: true, hash: null);

        var result = await _db.Get<IOfflineAuthService>().TryLoginOfflineAsync(email, password);

        // Succeeded must be true exactly when the failure reason is None.
        Assert.Equal((expected == OfflineLoginFailure.None, expected), (result!.Succeeded, result.Failure));
        // A success carries both a session and a response; a failure carries neither.
        Assert.Equal(result.Succeeded, result.Session is not null && result.Response is not null);
    }

    /// <summary>
    /// Each find/replace pair alters one part of the PHC string, so verification must fail even
    /// with the right password.
    /// </summary>
    [Theory]
    [InlineData(Password, true)]
    [InlineData("senha-errada", false)]
    [InlineData(Password, false, "$argon2id$", "$argon2i$")] // another algorithm
    [InlineData(Password, false, "t=1,", "")] // a parameter missing
    [InlineData(Password, false, "m=1024", "m=x")]
    [InlineData(Password, false, "m=1024", "m=1")] // memory Argon2 refuses
    [InlineData(Password, false, "$argon2id$", "")] // truncated
    public void The_verifier_rederives_with_the_strings_own_parameters(string password, bool expected, string? find = null, string? replace = null)
    {
        // A null find leaves the valid string unchanged.
        var hash = find is null ? Phc : Phc.Replace(find, replace);

        Assert.Equal(expected, new OfflineCredentialVerifier().Verify(password, hash));
    }

    /// <summary>
    /// Release happens only when the server reports the register closed, or reports it unknown and
    /// no open event is waiting to be sent.
    /// </summary>
    [Theory]
    [InlineData("Open", false, StoredRegisterDecision.Keep)]
    [InlineData("Closed", true, StoredRegisterDecision.Release)]
    [InlineData("NotFound", true, StoredRegisterDecision.Keep)] // its open event has not reached the server yet
    [InlineData("NotFound", false, StoredRegisterDecision.Release)]
    public void A_stored_register_is_kept_while_open_or_not_yet_known_to_the_server(string state, bool hasUnsentOpen, StoredRegisterDecision expected)
    {
        Assert.Equal(expected, StoredRegisterRestore.Decide(state, hasUnsentOpen));
    }

    [Fact]
    public void Terminal_and_register_storages_save_encrypted_load_and_clear()
    {
        var terminalFile = Path.Combine(_db.Backend.Folder, "terminal.dat");
        var terminals = _db.Get<PosTerminalStorage>();
        // The sub folder is never created by the test, so the save must create it for the later
        // loads to succeed.
        var registers = new CashRegisterStorage(Path.Combine(_db.Backend.Folder, "sub", "cashregister.dat"));
        var registerId = Guid.NewGuid();

        registers.SaveCashRegisterId(registerId, false, UserId);

        Assert.Equal(new TerminalBinding(TerminalId, StoreId, "Loja Centro"), terminals.LoadTerminal());
        // The store name must not appear as plain UTF-8 in the file written by SaveTerminal.
        Assert.DoesNotContain("Loja Centro", Encoding.UTF8.GetString(File.ReadAllBytes(terminalFile)));
        Assert.Equal((true, registerId, false, UserId),
            (registers.HasCashRegisterId(), registers.LoadCashRegisterId(), registers.LoadIsOwner(), registers.LoadOwnerUserId()));
        terminals.Clear();
        registers.Clear();
        Assert.Null(terminals.LoadTerminal());
        Assert.Equal((false, (Guid?)null), (registers.HasCashRegisterId(), registers.LoadCashRegisterId()));
    }

    /// <summary>
    /// Emails starting with "ana" get the shared UserId so a sign-in can be matched against it; any
    /// other user gets a fresh id.
    /// </summary>
    private async Task SeedUserAsync(string email, bool enabled, string? hash)
    {
        await using var context = await _db.Factory.CreateDbContextAsync();
        context.LocalUsers.Add(new LocalUser
        {
            UserId = email.StartsWith("ana") ? UserId.ToString() : Guid.NewGuid().ToString(),
            FirstName = "Ana", LastName = "Souza", Email = email, Role = "Operator", UpdatedAt = DateTime.UtcNow,
            OfflineLoginEnabled = enabled, OfflineCredentialHash = hash, OfflineCredentialVersion = 3
        });
        await context.SaveChangesAsync();
    }

    /// <summary>Argon2id PHC string with small parameters, as the backend would cache it.</summary>
    private static string ComputePhc(string password)
    {
        // A fixed salt makes the PHC string the same on every run.
        var salt = Encoding.UTF8.GetBytes("salt-de-teste-16");
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password)) { Salt = salt, MemorySize = 1024, Iterations = 1, DegreeOfParallelism = 1 };
        // PHC layout: algorithm, version, memory, iterations and parallelism, then salt and hash
        // as unpadded base64, which the verifier parses to rederive.
        return $"$argon2id$v=19$m=1024,t=1,p=1${B64(salt)}${B64(argon.GetBytes(32))}";
    }

    /// <summary>
    /// Standard base64 with the trailing '=' padding removed; the token helper also swaps '+' and
    /// '/' for the url alphabet.
    /// </summary>
    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    /// <summary>An unsigned JWT-shaped token: the payload is base64url without padding.</summary>
    private static string Jwt(object payload)
        => $"e30.{B64(JsonSerializer.SerializeToUtf8Bytes(payload)).Replace('+', '-').Replace('/', '_')}.sig";
}
