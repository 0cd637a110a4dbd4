using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Talks to the license API (Cloudflare worker). Start with this, then swap to
/// FakeLicenseClient for deterministic tests or if you need an offline dev mode.
/// </summary>
public sealed class HttpLicenseClient : ILicenseClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    // Response shape from the worker. Kept private so the rest of the app only
    // sees LicenseServerResponse. Property names match the API docs.
    private sealed class Dto
    {
        [JsonPropertyName("ok")] public bool ok { get; set; }
        [JsonPropertyName("error")] public string? error { get; set; }
        [JsonPropertyName("plan")] public string? plan { get; set; }
        [JsonPropertyName("token")] public string? token { get; set; }
        [JsonPropertyName("validUntil")] public DateTime? validUntil { get; set; }
        [JsonPropertyName("latestVersion")] public string? latestVersion { get; set; }
        [JsonPropertyName("outdated")] public bool outdated { get; set; }
    }

    public HttpLicenseClient(string baseUrl, HttpClient? http = null)
    {
        // Trailing slashes are trimmed so paths starting with "/" never form "//".
        _baseUrl = baseUrl.TrimEnd('/');
        // Short timeout: activation is a one-off, don't hang the UI forever.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    }

    public Task<LicenseServerResponse> ActivateAsync(
        string key, string machineId, string appVersion, CancellationToken ct = default) =>
        PostAsync("/activate", new { key, machineId, appVersion }, ct);

    public Task<LicenseServerResponse> ValidateAsync(
        string key, string machineId, string token, string appVersion,
        CancellationToken ct = default) =>
        PostAsync("/validate", new { key, machineId, token, appVersion }, ct);

    public async Task<bool> DeactivateAsync(string key, string machineId, CancellationToken ct = default)
    {
        try
        {
            // Only the status code matters here; the body is never read.
            using var resp = await _http.PostAsJsonAsync(
                _baseUrl + "/deactivate", new { key, machineId }, ct).ConfigureAwait(false);
            // Success only when the server confirmed (any 2xx). A 4xx/5xx means the claim still exists.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseNetworkException("Sem conexão com o servidor de licença.", ex);
        }
    }

    private async Task<LicenseServerResponse> PostAsync(
        string path, object body, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(_baseUrl + path, body, ct)
                .ConfigureAwait(false);
            // Non-2xx responses are still parsed as JSON, so the server's "error" field reaches
            // the caller; a non-JSON body throws outside the caught types.
            var dto = await resp.Content.ReadFromJsonAsync<Dto>(ct).ConfigureAwait(false);
            if (dto is null)
                return new LicenseServerResponse { Ok = false, Error = "invalid_response" };

            return new LicenseServerResponse
            {
                Ok = dto.ok,
                Error = dto.error,
                Plan = dto.plan ?? "",
                Token = dto.token,
                ValidUntilUtc = dto.validUntil,
                LatestVersion = dto.latestVersion,
                Outdated = dto.outdated,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseNetworkException("Sem conexão com o servidor de licença.", ex);
        }
    }
}
