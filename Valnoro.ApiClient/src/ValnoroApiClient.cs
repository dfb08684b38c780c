/*
 * Wraps one HttpClient around a JSON API whose replies are envelopes carrying status, message,
 * code and data. Sign-in runs through LoginAsync and, when the server asks for a workspace,
 * SelectWorkspaceAsync; the caller then stores the returned token with SetAccessToken before
 * making any authenticated call. The device id and branch set through the other setters are shared
 * state, read by ApplyAuth on every later authenticated request. JSON replies pass through
 * ReadEnvelopeAsync, which turns empty or unparseable bodies into ApiException. Failed envelopes
 * become ApiException with a user hint chosen from the status code or from validation messages.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Valnoro.ApiClient;

/// <summary>HTTP client for the desktop API (<c>/api/v1</c>).</summary>
public sealed class ValnoroApiClient : IDisposable
{
    /// <summary>
    /// Reused for every request. Its base address ends in "/", and every call trims the leading "/"
    /// from its path, so request paths resolve beneath the base path instead of replacing it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Sent as X-Branch-Id only when positive; null, zero or negative values leave the header off.
    /// </summary>
    private int? _branchId;
    /// <summary>
    /// An empty value means not signed in, and ApplyAuth refuses to build an authenticated request.
    /// </summary>
    private string _accessToken = "";
    /// <summary>
    /// Sent as X-Device-Id only when non-empty.
    /// </summary>
    private string _deviceUuid = "";

    public ValnoroApiClient(string baseUrl)
    {
        baseUrl = ApiBaseUrl.Normalize(baseUrl);
        // The 60-second timeout covers every call, file downloads included.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl + "/"), Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
    }

    /// <summary>
    /// Only stores the token; nothing here refreshes it, so after RefreshAccessTokenAsync the
    /// caller must pass the new token back in.
    /// </summary>
    public void SetAccessToken(string token) => _accessToken = token;

    public void SetDeviceUuid(string uuid) => _deviceUuid = uuid;

    public void SetBranchId(int? branchId) => _branchId = branchId;

    public static string DefaultBaseUrl()
    {
        var env = Environment.GetEnvironmentVariable("VALNORO_API_BASE");
        if (!string.IsNullOrWhiteSpace(env))
            return env.TrimEnd('/');

        return "https://valnoro.example";
    }

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { email, password });
        // Sent without auth headers, since no token exists yet.
        using var response = await PostAsync("/api/v1/auth/login", body, authenticated: false, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        // The result either carries tokens or asks the user to pick a workspace; see
        // ParseSessionEnvelope.
        return ParseSessionEnvelope(envelope);
    }

    /// <summary>
    /// Second sign-in step: takes the selection token and one membership from the LoginResult of
    /// LoginAsync, and parses the reply the same way as LoginAsync.
    /// </summary>
    public async Task<LoginResult> SelectWorkspaceAsync(
        string selectionToken,
        string membershipType,
        int membershipId,
        CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new
        {
            selection_token = selectionToken,
            membership_type = membershipType,
            membership_id = membershipId,
        });

        using var response = await PostAsync("/api/v1/auth/select", body, authenticated: false, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        return ParseSessionEnvelope(envelope);
    }


    /// <summary>
    /// Returns only the new access token; the refresh token sent is not replaced, and failures
    /// carry no hint.
    /// </summary>
    public async Task<string> RefreshAccessTokenAsync(string refreshToken, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { refresh_token = refreshToken });
        using var response = await PostAsync("/api/v1/auth/refresh", body, authenticated: false, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code);

        var data = JsonElementHelpers.RequireObject(envelope.Data, "refreshing session");

        // The token must be a JSON string; any other kind or a missing property throws with the
        // envelope's code.
        if (!data.TryGetProperty("access_token", out var tokenElement) || tokenElement.ValueKind != JsonValueKind.String)
            throw new ApiException("Missing access token in refresh response.", envelope.Code);

        return tokenElement.GetString() ?? throw new ApiException("Missing access token in refresh response.", envelope.Code);
    }

    public async Task RegisterDeviceAsync(string deviceUuid, string publicKeyPem, string label, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new
        {
            device_uuid = deviceUuid,
            public_key_pem = publicKeyPem,
            label,
        });

        // Needs a stored access token because ApplyAuth runs. The device id in the body is
        // separate from the X-Device-Id header set by SetDeviceUuid.
        using var response = await PostAsync("/api/v1/desktop/devices/register", body, authenticated: true, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<Core.EntitlementSnapshot> FetchEntitlementAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/desktop/entitlement");
        ApplyAuth(request);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);

        // A successful status with no data at all is treated as a failure too.
        if (!envelope.Status || envelope.Data.ValueKind == JsonValueKind.Undefined)
            throw new ApiException(envelope.Message, envelope.Code, HintForCode(envelope.Code));

        var data = JsonElementHelpers.RequireObject(envelope.Data, "loading license");

        if (!data.TryGetProperty("entitlement", out var entElement) ||
            entElement.ValueKind != JsonValueKind.Object)
        {
            throw new ApiException("Invalid license response from server.", envelope.Code,
                "The server did not return desktop entitlement details. Try again or contact support.");
        }

        // Values typed as object come back from System.Text.Json as JsonElement instances, so
        // FromApi receives raw elements, not CLR primitives.
        var dict = JsonSerializer.Deserialize<Dictionary<string, object?>>(entElement.GetRawText())
                   ?? new Dictionary<string, object?>();

        var labName = data.TryGetProperty("laboratory_name", out var namEl) ? namEl.GetString() ?? "" : "";

        // Lifetime in seconds, defaulting to 14400 (four hours) when absent. The expiry is taken
        // from the local UTC clock when the reply arrives, e.g. expires_in 3600 read at 10:00 UTC
        // gives 11:00 UTC.
        var expiresIn = data.TryGetProperty("expires_in", out var expEl) ? expEl.GetInt32() : 14400;
        var expiresAt = DateTime.UtcNow.AddSeconds(expiresIn);

        return Core.EntitlementSnapshot.FromApi(dict, expiresAt, labName);
    }

    public async Task<JsonElement> GetJsonAsync(string relativePath, CancellationToken ct = default)
    {
        // Authenticated GET that returns the envelope's data object; the leading slash is trimmed
        // so paths with or without it behave the same.
        using var request = new HttpRequestMessage(HttpMethod.Get, relativePath.TrimStart('/'));
        ApplyAuth(request);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code, HintForCode(envelope.Code));

        return JsonElementHelpers.RequireObject(envelope.Data, $"reading {relativePath.TrimStart('/')}");
    }

    public Task<JsonElement> GetReadyReportsAsync(CancellationToken ct = default)
        => GetJsonAsync("api/v1/reports/ready", ct);

    public async Task<JsonElement> SyncPullAsync(Dictionary<string, string> cursors, CancellationToken ct = default)
    {
        // Serialized as {"cursors":{...}}, one string value per key.
        var body = JsonSerializer.Serialize(new { cursors });
        using var response = await PostAsync("/api/v1/desktop/sync/pull", body, authenticated: true, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code, HintForCode(envelope.Code));

        return JsonElementHelpers.RequireObject(envelope.Data, "sync pull");
    }

    public async Task<JsonElement> SyncPushAsync(List<object> mutations, CancellationToken ct = default)
    {
        // Elements typed as object are serialized using their runtime type, so each mutation keeps
        // its own properties.
        var body = JsonSerializer.Serialize(new { mutations });
        using var response = await PostAsync("/api/v1/desktop/sync/push", body, authenticated: true, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code, HintForCode(envelope.Code));

        return JsonElementHelpers.RequireObject(envelope.Data, "sync push");
    }

    /// <summary>
    /// Two reply shapes are handled. When selection_required is true, it returns the workspace
    /// choices and the selection token with no access token. Otherwise an access token is required;
    /// the refresh token is optional.
    /// </summary>
    private static LoginResult ParseSessionEnvelope(ApiEnvelope<JsonElement> envelope)
    {
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code);

        var data = JsonElementHelpers.RequireObject(envelope.Data, "signing in");

        // Only a JSON literal true counts; a string "true" or the number 1 falls through to the
        // access-token branch.
        if (data.TryGetProperty("selection_required", out var sel) && sel.ValueKind == JsonValueKind.True)
        {
            var memberships = new List<MembershipChoice>();
            if (data.TryGetProperty("memberships", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    // Non-object entries are skipped. Missing fields default to "" and 0, and to
                    // null for the laboratory id, so a choice may lack an id.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    memberships.Add(new MembershipChoice
                    {
                        MembershipType = item.TryGetProperty("membership_type", out var mt) ? mt.GetString() ?? "" : "",
                        MembershipId = item.TryGetProperty("membership_id", out var mid) && mid.ValueKind == JsonValueKind.Number
                            ? mid.GetInt32()
                            : 0,
                        LaboratoryId = item.TryGetProperty("laboratory_id", out var lid) && lid.ValueKind == JsonValueKind.Number
                            ? lid.GetInt32()
                            : null,
                        Label = item.TryGetProperty("label", out var lab) ? lab.GetString() ?? "" : "",
                    });
                }
            }

            if (!data.TryGetProperty("selection_token", out var tok) || tok.ValueKind != JsonValueKind.String)
                throw new ApiException("Choose a workspace again.", 422);

            return new LoginResult
            {
                SelectionRequired = true,
                SelectionToken = tok.GetString(),
                Memberships = memberships,
            };
        }

        if (!data.TryGetProperty("access_token", out var access) || access.ValueKind != JsonValueKind.String)
            throw new ApiException("Sign-in response was incomplete.", envelope.Code,
                "The server did not return an access token. Use a laboratory workspace (not platform-only) for the desktop app.");

        var refresh = data.TryGetProperty("refresh_token", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString()
            : null;

        return new LoginResult
        {
            SelectionRequired = false,
            AccessToken = access.GetString()!,
            RefreshToken = refresh,
            LaboratoryId = JsonElementHelpers.ReadLaboratoryId(data),
        };
    }

    /// <summary>
    /// The request is disposed once sent, but the response is handed back, so each caller disposes
    /// it with its own using.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string path, string jsonBody, bool authenticated, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path.TrimStart('/'))
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
        };

        // Unauthenticated posts (login, select, refresh, register) skip ApplyAuth, so they work
        // with no stored token.
        if (authenticated)
            ApplyAuth(request);

        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    private void ApplyAuth(HttpRequestMessage request)
    {
        // Throws InvalidOperationException, not ApiException, before any network traffic happens.
        if (string.IsNullOrEmpty(_accessToken))
            throw new InvalidOperationException("Not signed in.");

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        if (!string.IsNullOrEmpty(_deviceUuid))
            request.Headers.TryAddWithoutValidation("X-Device-Id", _deviceUuid);

        if (_branchId is > 0)
            request.Headers.TryAddWithoutValidation("X-Branch-Id", _branchId.Value.ToString());
    }

    /// <summary>
    /// For calls whose reply data is not needed: only the envelope status is checked.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code, HintForCode(envelope.Code));
    }

    /// <summary>
    /// Reads the body whatever the HTTP status, so the envelope's own status decides success; a 4xx
    /// with a valid envelope yields its message, not a generic error.
    /// </summary>
    private static async Task<ApiEnvelope<JsonElement>> ReadEnvelopeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ApiException(
                $"No response from server (HTTP {(int)response.StatusCode}).",
                (int)response.StatusCode,
                $"Check your internet connection and that {DefaultBaseUrl()} is reachable.");
        }

        var envelope = ApiEnvelope<JsonElement>.Parse(raw);
        if (envelope is null)
        {
            // The hint shows at most 200 characters, e.g. a 350-character HTML error page becomes
            // its first 200 characters plus an ellipsis.
            var preview = raw.Length > 200 ? raw[..200] + "…" : raw;
            throw new ApiException(
                $"The server returned an unexpected format (HTTP {(int)response.StatusCode}).",
                (int)response.StatusCode,
                preview);
        }

        // Failed envelopes with no usable code take the HTTP status. For example, a 500 reply of
        // {"status":false,"message":""} becomes code 500 with "The request failed (HTTP 500).".
        // Successful envelopes keep their code even when it is 0.
        if (!envelope.Status && envelope.Code < 1)
        {
            envelope = new ApiEnvelope<JsonElement>
            {
                Status = false,
                Message = string.IsNullOrWhiteSpace(envelope.Message)
                    ? $"The request failed (HTTP {(int)response.StatusCode})."
                    : envelope.Message,
                Code = (int)response.StatusCode,
                Data = envelope.Data,
            };
        }

        return envelope;
    }

    /// <summary>
    /// Hints exist only for 401 and 403; every other code gives null.
    /// </summary>
    private static string? HintForCode(int code) => code switch
    {
        401 => "Sign in again with your laboratory email and password.",
        403 => "Check subscription status and that this PC is registered for your laboratory.",
        _ => null,
    };

    public void Dispose() => _http.Dispose();

    /// <summary>POST JSON to a desktop API path; returns <c>data</c> object or throws <see cref="ApiException"/>.</summary>
    public async Task<JsonElement> PostJsonAsync(
        string relativePath,
        object body,
        string? idempotencyKey = null,
        CancellationToken ct = default)
    {
        // Authenticated POST that returns the data object. The idempotency key header is added
        // only when the key is not blank.
        var payload = JsonSerializer.Serialize(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, relativePath.TrimStart('/'));
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        ApplyAuth(request);
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw new ApiException(envelope.Message, envelope.Code, HintForCode(envelope.Code));

        return JsonElementHelpers.RequireObject(envelope.Data, $"reading {relativePath.TrimStart('/')}");
    }

    /// <summary>Current user profile for display.</summary>
    public async Task<JsonElement> GetMeAsync(CancellationToken ct = default)
    {
        // Needs a stored access token.
        return await GetJsonAsync("api/v1/auth/me", ct).ConfigureAwait(false);
    }

    /// <summary>Ends the API session for this device.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Posts an empty JSON object. The stored access token is not cleared, so later
        // authenticated calls still send it until SetAccessToken replaces it.
        using var response = await PostAsync("/api/v1/auth/logout", "{}", authenticated: true, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>Download a file from an authenticated <c>/api/v1/</c> path (e.g. report PDF).</summary>
    public async Task<byte[]> DownloadAuthenticatedAsync(string relativePath, CancellationToken ct = default)
    {
        // Skips the envelope entirely: success is judged by the HTTP status alone, the body of an
        // error reply is discarded, and the whole file is buffered in memory.
        using var request = new HttpRequestMessage(HttpMethod.Get, relativePath.TrimStart('/'));
        ApplyAuth(request);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(
                $"Could not download the file (HTTP {(int)response.StatusCode}).",
                (int)response.StatusCode);
        }

        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Public subscription plans for registration (<c>GET /api/v1/public/plans</c>).</summary>
    public async Task<IReadOnlyList<PublicPlanOption>> FetchPublicPlansAsync(CancellationToken ct = default)
    {
        // No auth is applied, so plans load before sign-in. Failures go through FormatApiFailure,
        // so validation messages become the hint.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/public/plans");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw FormatApiFailure(envelope);

        var list = new List<PublicPlanOption>();
        var data = JsonElementHelpers.RequireObject(envelope.Data, "loading plans");
        if (data.TryGetProperty("plans", out var plansEl) && plansEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in plansEl.EnumerateArray())
            {
                // Plans without a code are skipped. The name falls back to the code, the price to
                // 0 paisa and the trial to 7 days.
                var code = item.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                if (code == "")
                    continue;

                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? code : code;
                var price = item.TryGetProperty("price_paisa", out var p) ? p.GetInt32() : 0;
                var trial = item.TryGetProperty("trial_days", out var td) ? td.GetInt32() : 7;
                list.Add(new PublicPlanOption(code, name, price, trial));
            }
        }

        return list;
    }

    /// <summary>Registers a new laboratory via <c>POST /api/v1/public/laboratories/register</c>.</summary>
    public async Task<LaboratoryRegistrationResult> RegisterLaboratoryAsync(
        LaboratoryRegistrationRequest body,
        CancellationToken ct = default)
    {
        // Sent unauthenticated, so it works before any sign-in.
        var payload = JsonSerializer.Serialize(body);
        using var response = await PostAsync(
                "/api/v1/public/laboratories/register",
                payload,
                authenticated: false,
                ct)
            .ConfigureAwait(false);

        var envelope = await ReadEnvelopeAsync(response, ct).ConfigureAwait(false);
        if (!envelope.Status)
            throw FormatApiFailure(envelope);

        var data = JsonElementHelpers.RequireObject(envelope.Data, "registering laboratory");
        var name = "";
        var publicCode = "";
        // A missing laboratory or subscription object leaves its fields as empty strings rather
        // than failing.
        if (data.TryGetProperty("laboratory", out var labEl) && labEl.ValueKind == JsonValueKind.Object)
        {
            name = labEl.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            publicCode = labEl.TryGetProperty("public_code", out var pc) ? pc.GetString() ?? "" : "";
        }

        var endsOn = "";
        if (data.TryGetProperty("subscription", out var subEl) && subEl.ValueKind == JsonValueKind.Object)
            endsOn = subEl.TryGetProperty("ends_on", out var eo) ? eo.GetString() ?? "" : "";

        // Keeps the email from the request unless the server returns its own value.
        var adminEmail = body.AdminEmail;
        if (data.TryGetProperty("admin_email", out var aeEl))
            adminEmail = aeEl.GetString() ?? adminEmail;

        return new LaboratoryRegistrationResult(name, publicCode, endsOn, adminEmail);
    }

    /// <summary>
    /// The hint prefers the server's validation messages, one per line, over the generic
    /// status-code hint. A blank message is replaced so the exception never shows an empty text.
    /// </summary>
    private static ApiException FormatApiFailure(ApiEnvelope<JsonElement> envelope)
    {
        var lines = ValidationLines(envelope.Data);
        var hint = lines.Count > 0
            ? string.Join(Environment.NewLine, lines)
            : HintForCode(envelope.Code);

        return new ApiException(
            string.IsNullOrWhiteSpace(envelope.Message) ? "The request failed." : envelope.Message,
            envelope.Code,
            hint);
    }

    /// <summary>
    /// Collects only string values under data.errors, trimmed, skipping empty ones. Arrays and
    /// other kinds are ignored, e.g. {"errors":{"email":" Taken ","name":["x"]}} yields just
    /// "Taken".
    /// </summary>
    private static List<string> ValidationLines(JsonElement data)
    {
        var lines = new List<string>();
        if (data.ValueKind != JsonValueKind.Object)
            return lines;
        if (!data.TryGetProperty("errors", out var errs) || errs.ValueKind != JsonValueKind.Object)
            return lines;

        foreach (var prop in errs.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.String)
            {
                var s = prop.Value.GetString()?.Trim();
                if (!string.IsNullOrEmpty(s))
                    lines.Add(s);
            }
        }

        return lines;
    }
}
