/*
 * Tests the API client against a scripted fake backend. Invalid backslash escapes in JSON bodies
 * are repaired before deserializing. A 401 leads to one token refresh and a retry with the new
 * bearer. A refused refresh raises AuthenticationFailed and clears the stored refresh token, while
 * a server error on refresh keeps the tokens. Each test builds its own FakeBackend, whose handler
 * answers a route with its registered responses in registration order and records each request's
 * path, body and bearer for the assertions.
 */
using System.Net;
using Brilalin.LordaZo.Tests.Support;

namespace Brilalin.LordaZo.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task GetAsync_RepairsInvalidEscapesAndKeepsValidOnes()
    {
        using var backend = new FakeBackend();
        // \d and \S are not JSON escapes; \n, \" and \u00e9 are.
        backend.Handler.On(HttpMethod.Get, "/products", HttpStatusCode.OK,
            """{"name":"Caf\u00e9 \"Top\"\n","note":"bolo \d fatia \S"}""");

        var result = await backend.Client.GetAsync<Dictionary<string, string>>("/products");

        Assert.Equal("Café \"Top\"\n", result!["name"]);
        Assert.Equal("bolo d fatia S", result["note"]);
    }

    [Fact]
    public async Task A401_RefreshesTheTokenAndRetriesWithTheNewOne()
    {
        using var backend = new FakeBackend();
        // The stored pair starts as old-access/old-refresh, so the refresh request can be checked
        // for the old refresh token and the store for its replacement.
        backend.Tokens.SaveTokens("old-access", "old-refresh", DateTime.UtcNow.AddMinutes(1));
        backend.Client.SetAuthToken("old-access");
        // Both /me responses sit on one route: the first call gets the 401 and the retry gets the
        // 200.
        backend.Handler
            .On(HttpMethod.Get, "/me", HttpStatusCode.Unauthorized)
            .On(HttpMethod.Get, "/me", HttpStatusCode.OK, new { name = "Ana" })
            .On(HttpMethod.Post, "/auth/refresh", HttpStatusCode.OK, new
            {
                id = Guid.NewGuid(), firstName = "Ana", lastName = "B", email = "ana@loja.test",
                accessToken = "new-access", refreshToken = "new-refresh", expiresIn = 3600
            });

        var result = await backend.Client.GetAsync<Dictionary<string, string>>("/me");

        Assert.Equal("Ana", result!["name"]);
        var calls = backend.Handler.Requests;
        // The order proves the refresh runs between the failed call and its single retry, with no
        // second refresh.
        Assert.Equal(["/me", "/auth/refresh", "/me"], calls.Select(r => r.Path));
        Assert.Contains("old-refresh", calls[1].Body);
        Assert.Equal("new-access", calls[2].Bearer);
        var (access, refresh, expires) = backend.Tokens.LoadTokens();
        Assert.Equal(("new-access", "new-refresh"), (access, refresh));
        // expiresIn 3600 read as seconds puts the expiry about 60 minutes out, and the 59-minute
        // bound leaves slack for time spent in the test.
        Assert.True(expires > DateTime.UtcNow.AddMinutes(59));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, true)]
    [InlineData(HttpStatusCode.ServiceUnavailable, false)]
    public async Task ARefusedRefresh_EndsTheSession_ButAServerErrorKeepsTheTokens(HttpStatusCode refreshStatus, bool sessionEnds)
    {
        using var backend = new FakeBackend();
        backend.Tokens.SaveTokens("old-access", "old-refresh", DateTime.UtcNow.AddMinutes(1));
        backend.Client.SetAuthToken("old-access");
        backend.Handler
            .On(HttpMethod.Get, "/me", HttpStatusCode.Unauthorized)
            .On(HttpMethod.Post, "/auth/refresh", refreshStatus);
        var failures = 0;
        backend.Client.AuthenticationFailed += (_, _) => failures++;

        var result = await backend.Client.GetAsync<Dictionary<string, string>>("/me");
        // The second call shows that, even after the session ended, AuthenticationFailed is raised
        // only once over two requests.
        await backend.Client.GetAsync<Dictionary<string, string>>("/me");

        Assert.Null(result);
        Assert.Equal(sessionEnds ? 1 : 0, failures);
        Assert.Equal(sessionEnds ? null : "old-refresh", backend.Tokens.LoadTokens().RefreshToken);
        // The request is not retried after a failed refresh.
        Assert.Equal(2, backend.Handler.RequestsTo("/me").Count);
    }
}
