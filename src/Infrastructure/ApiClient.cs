using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Brilalin.LordaZo.Core.Models;
using Brilalin.LordaZo.Core.Models.Auth;

namespace Brilalin.LordaZo.Infrastructure
{
    /// <summary>
    /// Wraps one shared HttpClient: sets the brand's base address and client headers, attaches the
    /// bearer token, and retries a request once after refreshing on a 401.
    /// </summary>
    public class ApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly TokenStorage _tokenStorage;
        private Timer? _tokenRefreshTimer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so AuthenticationFailed fires at most once until
        /// SetAuthToken or StartTokenRefreshTimer resets it.
        /// </summary>
        private int _authenticationFailureRaised;
        /// <summary>
        /// Serializes refreshes so the timer and concurrent 401 retries never post the same refresh
        /// token twice at once.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);
        private const string LocalSessionHeader = "X-Local-Session";

#if DEBUG
        static readonly string BaseUrl = Brilalin.LordaZo.Brand.BrandInfo.Current.DevApiBaseUrl;
#else
        static readonly string BaseUrl = Brilalin.LordaZo.Brand.BrandInfo.Current.ApiBaseUrl;
#endif

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public DateTime? LastTokenRefreshAt { get; private set; }
        public DateTime? NextTokenRefreshAt { get; private set; }
        public event EventHandler? AuthenticationFailed;

        // ---------------------------------------------------------------
        // Token refresh scheduling
        // ---------------------------------------------------------------
        //   - Milestones at 6h, 5h, 4h, 3h, 2h, 1h before expiry.
        //   - Within the last hour we check every FallbackRefreshInterval,
        //     then every minute once less than that remains.
        //   - The refresh itself only happens within TokenRefreshThreshold.
        // ---------------------------------------------------------------

        private static readonly TimeSpan TokenRefreshThreshold = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Marcos de verificação em ordem decrescente, de hora em hora.
        /// </summary>
        private static readonly TimeSpan[] RefreshMilestones =
        [
            TimeSpan.FromHours(6),
            TimeSpan.FromHours(5),
            TimeSpan.FromHours(4),
            TimeSpan.FromHours(3),
            TimeSpan.FromHours(2),
            TimeSpan.FromHours(1),
        ];

        /// <summary>
        /// Próximo intervalo check quando abaixo de 1h.
        /// </summary>
        private static readonly TimeSpan FallbackRefreshInterval = TimeSpan.FromMinutes(10);

        public ApiClient(HttpClient httpClient, TokenStorage tokenStorage)
        {
            _httpClient = httpClient;
            // BaseAddress can only be set before the HttpClient sends its first request, so this
            // client must be built before the shared instance is used.
            _httpClient.BaseAddress = new Uri(BaseUrl);

            // Substitui qualquer valor previamente registrado no HttpClient compartilhado.
            _httpClient.DefaultRequestHeaders.Remove("X-Pdv-Client");
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Pdv-Client", PdvClientHeader.Value);
            _httpClient.DefaultRequestHeaders.Remove("X-Pdv-Capabilities");
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-Pdv-Capabilities", PdvCapabilitiesHeader.Value);

            _tokenStorage = tokenStorage;
        }

        /// <summary>
        /// Inicia o timer de verificação de refresh do token JWT.
        /// </summary>
        public void StartTokenRefreshTimer()
        {
            // Re-arms the one-shot failure event for the new session.
            Interlocked.Exchange(ref _authenticationFailureRaised, 0);
            StopTokenRefreshTimer();

            // One-shot timer — recalculated after each check based on remaining time
            _tokenRefreshTimer = new Timer(OnTokenRefreshTimerTick, null,
                Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            ScheduleNextRefresh();
        }

        /// <summary>
        /// Para o timer de verificação de refresh.
        /// </summary>
        public void StopTokenRefreshTimer()
        {
            _tokenRefreshTimer?.Dispose();
            _tokenRefreshTimer = null;
            NextTokenRefreshAt = null;
        }

        private void ScheduleNextRefresh()
        {
            var (_, _, expiresAt) = _tokenStorage.LoadTokens();

            // No stored expiry or a stopped timer means nothing gets scheduled, so the timer stays
            // idle until StartTokenRefreshTimer runs again.
            if (expiresAt == null || _tokenRefreshTimer == null)
                return;

            // Expiry is stored in UTC, so the difference uses UtcNow; NextTokenRefreshAt below is
            // local time for display only.
            var remaining = expiresAt.Value - DateTime.UtcNow;
            // An already expired token is not rescheduled; recovery then comes from a 401 on the
            // next request.
            if (remaining <= TimeSpan.Zero)
                return;

            // Find the next milestone we haven't reached yet
            foreach (var milestone in RefreshMilestones)
            {
                // Milestones run largest first, so the first one smaller than the remaining time
                // is the next one reached. Example: 7h30m left schedules a tick in 1h30m, at the
                // 6h mark.
                if (remaining > milestone)
                {
                    // Schedule for when we reach this milestone step
                    var delay = remaining - milestone;
                    NextTokenRefreshAt = DateTime.Now.Add(delay);
                    _tokenRefreshTimer.Change(delay, Timeout.InfiniteTimeSpan);
                    return;
                }
            }

            // We're within the last hour — check every FallbackRefreshInterval,
            // then every minute
            var nextCheck = remaining > FallbackRefreshInterval
                ? FallbackRefreshInterval
                : TimeSpan.FromMinutes(1);

            NextTokenRefreshAt = DateTime.Now.Add(nextCheck);
            _tokenRefreshTimer.Change(nextCheck, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// async void because Timer needs a void callback; every exception must be caught here or
        /// it would end the process.
        /// </summary>
        private async void OnTokenRefreshTimerTick(object? state)
        {
            try
            {
                var (_, _, expiresAt) = _tokenStorage.LoadTokens();
                if (expiresAt == null)
                    return;

                // TryRefreshTokenAsync only refreshes within the threshold window.
                await TryRefreshTokenAsync();

                // Schedule next check
                ScheduleNextRefresh();
            }
            catch (Exception)
            {
                // Reschedules even after a failure so the timer chain is not broken.
                ScheduleNextRefresh();
            }
        }

        public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
        {
            var response = await SendWithRetryAsync(async () =>
                await _httpClient.PostAsJsonAsync(endpoint, request, cancellationToken));

            if (!response.IsSuccessStatusCode)
                return default;

            // Non-success responses come back as default, so callers cannot tell an error from an
            // empty body.
            return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken);
        }

        public async Task<TResponse?> PutAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
        {
            var response = await SendWithRetryAsync(async () =>
                await _httpClient.PutAsJsonAsync(endpoint, request, cancellationToken));

            if (!response.IsSuccessStatusCode)
                return default;

            return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken);
        }

        public async Task<TResponse?> GetAsync<TResponse>(string endpoint, CancellationToken cancellationToken = default)
        {
            var response = await SendWithRetryAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));

            if (!response.IsSuccessStatusCode)
                return default;

            // Invalid escape sequences inside JSON string literals make
            // System.Text.Json throw. Repair bad escapes before deserializing.
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            var sanitized = SanitizeJsonEscapes(raw);
            // Only GetAsync sanitizes; Post and Put responses are deserialized directly.
            return JsonSerializer.Deserialize<TResponse>(sanitized, JsonOptions);
        }

        internal static string SanitizeJsonEscapes(string json)
        {
            // Fast path: with no backslash there can be no escape, so the string is returned
            // without a copy.
            if (!json.Contains('\\')) return json;

            var sb = new System.Text.StringBuilder(json.Length);
            bool inString = false;
            bool escape = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (escape)
                {
                    escape = false;
                    switch (c)
                    {
                        case '"': case '\\': case '/':
                        case 'b': case 'f': case 'n': case 'r': case 't':
                            sb.Append('\\').Append(c);
                            break;
                        case 'u':
                            // The four hex digits that follow are copied unchecked by the normal
                            // path.
                            sb.Append("\\u");
                            break;
                        default:
                            // Invalid escape → emit the char as a \u escape of its code
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                            break;
                    }
                    continue;
                }

                // Escaped quotes are consumed in the escape branch, so they never toggle inString.
                if (inString && c == '\\')
                {
                    escape = true;
                    continue;
                }

                if (c == '"') inString = !inString;

                sb.Append(c);
            }
            return sb.ToString();
        }

        public async Task<byte[]?> DownloadBytesAsync(string endpoint, CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await SendWithRetryAsync(async () =>
                    await _httpClient.GetAsync(endpoint, cancellationToken));

                if (!response.IsSuccessStatusCode)
                    return null;

                // Any failure, including network errors, is reported as null.
                return await response.Content.ReadAsByteArrayAsync(cancellationToken);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Raw variants hand the response to the caller, which then owns disposal and status
        /// handling.
        /// </summary>
        public async Task<HttpResponseMessage> PostRawAsync<TRequest>(string endpoint, TRequest request, CancellationToken cancellationToken = default)
        {
            return await SendWithRetryAsync(async () =>
                await _httpClient.PostAsJsonAsync(endpoint, request, cancellationToken));
        }

        public async Task<HttpResponseMessage> GetRawAsync(string endpoint, CancellationToken cancellationToken = default)
        {
            return await SendWithRetryAsync(async () =>
                await _httpClient.GetAsync(endpoint, cancellationToken));
        }

        public async Task<HttpResponseMessage> DeleteRawAsync(string endpoint, CancellationToken cancellationToken = default)
        {
            return await SendWithRetryAsync(async () =>
                await _httpClient.DeleteAsync(endpoint, cancellationToken));
        }

        public async Task<bool> PingServerAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout);

                using var request = new HttpRequestMessage(HttpMethod.Get, "/version");
                // ResponseHeadersRead returns once headers arrive; only the status code matters
                // for the ping.
                using var response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cts.Token);

                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Timeout, cancellation and network errors all mean the server is unreachable.
                return false;
            }
        }

        public void SetAuthToken(string accessToken)
        {
            Interlocked.Exchange(ref _authenticationFailureRaised, 0);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Bearer and local-session authentication never coexist; each setter removes the
            // other.
            _httpClient.DefaultRequestHeaders.Remove(LocalSessionHeader);
        }

        public void SetLocalSessionHeader(Guid localSessionId)
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
            _httpClient.DefaultRequestHeaders.Remove(LocalSessionHeader);
            // Remove comes before Add because Add throws on nothing but appends a second value if
            // the header is already there.
            _httpClient.DefaultRequestHeaders.Add(LocalSessionHeader, localSessionId.ToString());
        }

        public void ClearAuthToken()
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
            _httpClient.DefaultRequestHeaders.Remove(LocalSessionHeader);
        }

        private async Task<HttpResponseMessage> SendWithRetryAsync(Func<Task<HttpResponseMessage>> sendRequest)
        {
            var response = await sendRequest();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Retries at most once; a second 401 is returned to the caller as is.
                if (await TryRefreshTokenAsync())
                {
                    response = await sendRequest();
                }
            }

            return response;
        }

        private async Task<bool> TryRefreshTokenAsync()
        {
            await _refreshLock.WaitAsync();
            try
            {
                var (accessToken, refreshToken, expiresAt) = _tokenStorage.LoadTokens();

                if (string.IsNullOrWhiteSpace(refreshToken))
                    return false;

                // When the token is still valid past the 5-minute threshold, no network call is
                // made: the stored token is reapplied and reported as success. This lets a 401
                // retry proceed after another thread has already refreshed.
                if (expiresAt.HasValue && expiresAt.Value > DateTime.UtcNow.Add(TokenRefreshThreshold))
                {
                    if (!string.IsNullOrWhiteSpace(accessToken))
                    {
                        SetAuthToken(accessToken);
                    }

                    return true;
                }

                var request = new { RefreshToken = refreshToken };
                // Posted directly on the HttpClient rather than through SendWithRetryAsync so a
                // 401 here cannot recurse into another refresh.
                var response = await _httpClient.PostAsJsonAsync("/auth/refresh", request);

                if (!response.IsSuccessStatusCode)
                {
                    // A 5xx is treated as a temporary server failure: tokens are kept and the
                    // refresh is tried again later.
                    if ((int)response.StatusCode >= 500)
                    {
                        return false;
                    }

                    // Any other error status, such as a rejected refresh token, ends the session:
                    // stored tokens are wiped and the failure is raised.
                    _tokenStorage.Clear();
                    ClearAuthToken();
                    NotifyAuthenticationFailed();
                    return false;
                }

                var authResponse = await response.Content.ReadFromJsonAsync<AuthenticationResponse>();
                if (authResponse == null || string.IsNullOrWhiteSpace(authResponse.AccessToken) || string.IsNullOrWhiteSpace(authResponse.RefreshToken))
                    return false;

                // ExpiresIn is in seconds counted from now. Example: 3600 gives an expiry one hour
                // ahead, in UTC.
                var newExpiresAt = DateTime.UtcNow.AddSeconds(authResponse.ExpiresIn);
                _tokenStorage.SaveTokens(
                    authResponse.AccessToken,
                    authResponse.RefreshToken,
                    newExpiresAt);

                LastTokenRefreshAt = DateTime.Now;
                SetAuthToken(authResponse.AccessToken);
                return true;
            }
            catch (HttpRequestException)
            {
                // Network error — keep tokens for offline use
                return false;
            }
            catch (TaskCanceledException)
            {
                // Timeout — keep tokens
                return false;
            }
            catch (Exception)
            {
                // Unexpected error
                return false;
            }
            finally
            {
                // Released in finally so an exception cannot leave the lock held and block every
                // later refresh.
                _refreshLock.Release();
            }
        }

        private void NotifyAuthenticationFailed()
        {
            // Only the first caller passes; later failures return without stopping the timer or
            // raising the event again.
            if (Interlocked.Exchange(ref _authenticationFailureRaised, 1) == 1)
                return;

            StopTokenRefreshTimer();
            AuthenticationFailed?.Invoke(this, EventArgs.Empty);
        }
    }
}
