/*
 * Sends each account call as a JSON POST to a route under the base URL and turns the JSON reply
 * into an AccountResponse. Session and sign-out calls send the login token as a Bearer header, not
 * in the body. A successful sign-up keeps its signupToken on the instance, and a later VerifyAsync
 * on the same instance sends it back, so sign-up must come before verify. A server refusal comes
 * back as Ok = false with Error set. Only a transport failure or a timeout throws
 * LicenseNetworkException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Resposta de qualquer rota de conta. Uma só forma pra cadastro, login, código
/// e sessão — a UI trata conforme os campos vêm. "unauthorized" vem quando o
/// servidor responde 401 sem dizer o erro.
/// </summary>
public sealed class AccountResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Hint { get; init; }
    /// <summary>
    /// Null when the reply has no attemptsLeft field.
    /// </summary>
    public int? AttemptsLeft { get; init; }
    public string? Token { get; init; }

    public string? Email { get; init; }
    /// <summary>A assinatura válida (entitlement JSON como veio + assinatura).</summary>
    public string? EntitlementJson { get; init; }
    public string? EntitlementSig { get; init; }
    public string? LatestVersion { get; init; }
    public bool Outdated { get; init; }
    /// <summary>Código de teste que vem na resposta, sem e-mail de verdade.</summary>
    public string? DevCode { get; init; }
    /// <summary>
    /// HttpAccountClient sets this from the real response status on both of its return paths, so
    /// the 200 default only applies to responses built elsewhere.
    /// </summary>
    public int HttpStatus { get; init; } = 200;
}

/// <summary>
/// Cliente HTTP da conta. Interface pra UI poder testar sem a nuvem de verdade.
/// O <see cref="LicenseNetworkException"/> é o "sem conexão" — distinto do
/// servidor dizer que a senha tá errada.
/// </summary>
public interface IAccountClient
{
    Task<AccountResponse> RequestCodeAsync(string email, CancellationToken ct = default);
    Task<AccountResponse> SignUpAsync(string email, string password, bool marketing, CancellationToken ct = default);
    Task<AccountResponse> LoginAsync(string email, string password, string machineId, string appVersion, CancellationToken ct = default);
    Task<AccountResponse> VerifyAsync(string email, string code, string machineId, string appVersion, CancellationToken ct = default);
    Task<AccountResponse> SessionAsync(string token, string machineId, string appVersion, CancellationToken ct = default);
    Task<AccountResponse> SignOutAsync(string token, string machineId, bool release, CancellationToken ct = default);
}

/// <summary>Implementação real, sobre o HttpClient compartilhado.</summary>
public sealed class HttpAccountClient : IAccountClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    // Token devolvido pelo cadastro: vai junto no verify desta mesma sessão.
    private string? _signupToken;

    public HttpAccountClient(string baseUrl, HttpClient? http = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        // The 15-second timeout shows up as TaskCanceledException, which PostAsync reports as a
        // lost connection.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public Task<AccountResponse> RequestCodeAsync(string email, CancellationToken ct = default)
        => PostAsync("/auth/request-code", new { email }, null, ct);

    public Task<AccountResponse> SignUpAsync(string email, string password, bool marketing, CancellationToken ct = default)
        => PostAsync("/auth/signup", new { email, password, accepted = true, marketing },
            null, ct, remember: true);

    public Task<AccountResponse> LoginAsync(string email, string password, string machineId, string appVersion, CancellationToken ct = default)
        => PostAsync("/auth/login", new { email, password, client = "app", machineId, appVersion }, null, ct);

    public Task<AccountResponse> VerifyAsync(string email, string code, string machineId, string appVersion, CancellationToken ct = default)
        => PostAsync("/auth/verify", new { email, code, client = "app", machineId, appVersion, signupToken = _signupToken }, null, ct);

    public Task<AccountResponse> SessionAsync(string token, string machineId, string appVersion, CancellationToken ct = default)
        => PostAsync("/app/session", new { machineId, appVersion }, token, ct);

    public Task<AccountResponse> SignOutAsync(string token, string machineId, bool release, CancellationToken ct = default)
        => PostAsync("/app/signout", new { machineId, release }, token, ct);

    private async Task<AccountResponse> PostAsync(string path, object body, string? bearer, CancellationToken ct, bool remember = false)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
            {
                Content = JsonContent.Create(body),
            };
            // A null or empty bearer sends no Authorization header at all.
            if (!string.IsNullOrEmpty(bearer))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);

            // A non-success status does not throw here: 4xx and 5xx replies are still read as a
            // Dto below.
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            Dto? dto = null;
            // A body that fails to parse is swallowed, and so is a literal JSON null; both leave
            // dto null.
            try { dto = await resp.Content.ReadFromJsonAsync<Dto>(ct).ConfigureAwait(false); }
            catch { /* corpo não-JSON (página de erro) — vira "invalid_response" */ }

            // Example: a 404 HTML page gives "not_available", and a 500 HTML page gives
            // "invalid_response". Both carry the real status.
            if (dto is null)
                return new AccountResponse
                {
                    Ok = false,
                    Error = resp.StatusCode == HttpStatusCode.NotFound ? "not_available" : "invalid_response",
                    HttpStatus = (int)resp.StatusCode,
                };

            // O signupToken acompanha o verify de ESTA sessão de cadastro.
            if (remember && dto.ok && !string.IsNullOrEmpty(dto.signupToken)) _signupToken = dto.signupToken;
            else if (remember && !dto.ok) _signupToken = null;

            return new AccountResponse
            {
                Ok = dto.ok,
                Error = dto.error ?? (resp.StatusCode == HttpStatusCode.Unauthorized ? "unauthorized" : null),
                HttpStatus = (int)resp.StatusCode,
                Hint = dto.hint,
                AttemptsLeft = dto.attemptsLeft,
                Token = dto.token,
                Email = dto.email,
                EntitlementJson = dto.entitlementJson,
                EntitlementSig = dto.entitlementSig,
                LatestVersion = dto.latestVersion,
                Outdated = dto.outdated,
                DevCode = dto.devCode,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseNetworkException("Sem conexão com o servidor.", ex);
        }
    }

    /// <summary>
    /// The property names match the server's JSON fields exactly. When a field is missing, ok and
    /// outdated read as false and the nullable fields read as null.
    /// </summary>
    private sealed class Dto
    {
        [JsonPropertyName("ok")] public bool ok { get; set; }
        [JsonPropertyName("error")] public string? error { get; set; }
        [JsonPropertyName("hint")] public string? hint { get; set; }
        [JsonPropertyName("attemptsLeft")] public int? attemptsLeft { get; set; }
        [JsonPropertyName("token")] public string? token { get; set; }
        [JsonPropertyName("email")] public string? email { get; set; }
        [JsonPropertyName("entitlementJson")] public string? entitlementJson { get; set; }
        [JsonPropertyName("entitlementSig")] public string? entitlementSig { get; set; }
        [JsonPropertyName("latestVersion")] public string? latestVersion { get; set; }
        [JsonPropertyName("outdated")] public bool outdated { get; set; }
        [JsonPropertyName("devCode")] public string? devCode { get; set; }
        [JsonPropertyName("signupToken")] public string? signupToken { get; set; }
    }
}
