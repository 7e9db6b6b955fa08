using System.Net;
using System.Text;
using System.Text.Json;
using Brilalin.LordaZo.Infrastructure;

namespace Brilalin.LordaZo.Tests.Support;

/// <summary>A request the fake backend received: method, path with query, body and bearer token.</summary>
public sealed record RecordedRequest(HttpMethod Method, string PathAndQuery, string Body, string? Bearer)
{
    public string Path => PathAndQuery.Split('?')[0];
}

/// <summary>
/// Answers as the backend would, from routes each test registers (method + path -> status + body).
/// Several answers on one route are given in order, the last one repeating; an unknown route gets
/// 404. Every request is recorded.
/// </summary>
public sealed class FakeBackendHandler : HttpMessageHandler
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, List<Func<RecordedRequest, HttpResponseMessage>>> _routes = new();
    private readonly List<RecordedRequest> _requests = new();

    public IReadOnlyList<RecordedRequest> Requests { get { lock (_requests) return _requests.ToList(); } }

    /// <summary>body: a string is sent as raw JSON, a byte[] as raw bytes, anything else serialized.</summary>
    public FakeBackendHandler On(HttpMethod method, string path, HttpStatusCode status, object? body = null)
        => On(method, path, _ => (status, body));

    /// <summary>An answer built from the request (for example, echoing the ids it posted).</summary>
    public FakeBackendHandler On(HttpMethod method, string path, Func<RecordedRequest, (HttpStatusCode Status, object? Body)> answer)
    {
        lock (_routes)
        {
            var key = $"{method.Method} {path}";
            if (!_routes.TryGetValue(key, out var list)) _routes[key] = list = new();
            list.Add(r => { var (status, body) = answer(r); return Respond(status, body); });
        }
        return this;
    }

    public List<RecordedRequest> RequestsTo(string path) => Requests.Where(r => r.Path == path).ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var recorded = new RecordedRequest(request.Method, request.RequestUri!.PathAndQuery, body,
            request.Headers.Authorization?.Parameter);
        lock (_requests) _requests.Add(recorded);

        Func<RecordedRequest, HttpResponseMessage>? answer = null;
        lock (_routes)
        {
            if (_routes.TryGetValue($"{request.Method.Method} {recorded.Path}", out var list))
            {
                answer = list[0];
                if (list.Count > 1) list.RemoveAt(0);
            }
        }
        var response = answer?.Invoke(recorded) ?? new HttpResponseMessage(HttpStatusCode.NotFound);
        response.RequestMessage = request;
        return response;
    }

    private static HttpResponseMessage Respond(HttpStatusCode status, object? body) => new(status)
    {
        Content = body switch
        {
            null => new StringContent(string.Empty),
            byte[] bytes => new ByteArrayContent(bytes),
            string raw => new StringContent(raw, Encoding.UTF8, "application/json"),
            _ => new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json")
        }
    };
}

/// <summary>
/// The library's ApiClient over an HttpClient answered by <see cref="FakeBackendHandler"/>, with a
/// TokenStorage on a temp file; the folder is deleted on dispose.
/// </summary>
public sealed class FakeBackend : IDisposable
{
    public FakeBackendHandler Handler { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("lordazo-test-").FullName;
    public TokenStorage Tokens { get; }
    public ApiClient Client { get; }

    public FakeBackend()
    {
        Tokens = new TokenStorage(System.IO.Path.Combine(Folder, "tokens.dat"));
        Client = new ApiClient(new HttpClient(Handler), Tokens);
    }

    public void Dispose()
    {
        Client.StopTokenRefreshTimer();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
