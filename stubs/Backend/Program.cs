// Stand-in for the backend API that the point-of-sale program talks to: sign-in, sync, terminals, cash
// registers, delivery, table tabs, kitchen display, store credit, catalogue and images. State lives in
// memory, seeded from seed.json beside it; it listens on BrandInfo.Current.DevApiBaseUrl, the address a
// Debug build of the program uses. Start it with: dotnet run --project stubs/Backend
using Backend;
using Brilalin.LordaZo.Brand;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(BrandInfo.Current.DevApiBaseUrl);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSingleton(State.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
var app = builder.Build();
var state = app.Services.GetRequiredService<State>();
var gate = new SemaphoreSlim(1, 1);
string[] open = ["/version", "/auth/login", "/auth/refresh", "/auth/exchange-local-session", "/images/"];

// One request at a time, so handlers read and change the state without locks.
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try
    {
        if (ctx.Request.RouteValues["storeId"] is string store && !(Guid.TryParse(store, out var id) && id == state.Store.StoreId))
        {
            await Http.Problem(404, "Loja não encontrada.").ExecuteAsync(ctx);
            return;
        }
        if (!open.Any(p => ctx.Request.Path.StartsWithSegments(p.TrimEnd('/'))))
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (state.ReadAccessToken(header.StartsWith("Bearer ") ? header[7..].Trim() : "", out var jti) is not { } user)
            {
                await Http.Problem(401, "Sessão expirada. Faça login novamente.").ExecuteAsync(ctx);
                return;
            }
            ctx.Items["user"] = user;
            ctx.Items["jti"] = jti;
        }
        await next();
    }
    finally
    {
        gate.Release();
    }
});

app.MapGet("/version", () => new { name = "backend stand-in", version = "1.0.0" });
app.MapAuth();
app.MapSync();
app.MapRegisters();
app.MapDelivery();
app.MapCatalog();
app.MapTables();
app.MapKitchen();
app.MapStoreCredits();
app.Run();

namespace Backend
{
    public static class Http
    {
        public static User CurrentUser(this HttpContext ctx) => (User)ctx.Items["user"]!;

        /// <summary>ProblemDetails the client shows (title, detail) and the error code some callers read.</summary>
        public static IResult Problem(int status, string detail, string? code = null) =>
            Results.Json(new { title = detail, detail, status, errorCodes = code is null ? Array.Empty<string>() : [code] }, statusCode: status);

        public static IResult Result(string? error, object value, int status = 409) =>
            error is null ? Results.Ok(value) : Problem(status, error);
    }
}
