using System.Collections.Concurrent;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// A "server fake" for the account API so you can test sign-in, verification,
/// offline behaviour and entitlements without deploying the API. Selected with
/// <c>SOLRITRA_LICENSE_FAKE=1</c>.
///
/// It returns the entitlement unsigned and counts the calls it receives.
///
/// Test goodies:
///   * code <c>123456</c> is always accepted;
///   * emails containing <c>tecnico</c> / <c>pago</c> produce a paid tier, so
///     the gating can be exercised without a purchase;
///   * <see cref="Offline"/> simulates a lost connection;
///   * <see cref="FailWith"/> forces a specific refusal
///     (<c>free_machine_taken</c>, <c>unauthorized</c>, ...).
/// </summary>
public sealed class FakeAccountClient : IAccountClient
{
    /// <summary>
    /// The fixed code returned as DevCode and the only one VerifyAsync accepts, so tests never need
    /// a mail inbox.
    /// </summary>
    public const string Code = "123456";
    private const string TokenPrefix = "fake-token-";

    /// <summary>Simula queda de conexão: toda chamada lança <see cref="LicenseNetworkException"/>.</summary>
    public bool Offline { get; set; }

    /// <summary>
    /// Força uma resposta de erro específica (ex.: "free_machine_taken",
    /// "unauthorized", "disabled"). Recebe o nome da chamada para poder filtrar.
    /// </summary>
    public Func<string, string?>? FailWith { get; set; }

    /// <summary>Tempo de vida dado ao cache (use um valor curto para testar expiração).</summary>
    public TimeSpan CacheFor { get; set; } = TimeSpan.FromHours(72);

    /// <summary>
    /// Call counters let tests assert how often each endpoint was hit; they are not thread-safe and
    /// only grow.
    /// </summary>
    public int Sessions { get; private set; }
    public int SignOuts { get; private set; }
    public bool LastSignOutReleased { get; private set; }
    public int CodesRequested { get; private set; }
    public int SignUps { get; private set; }
    public int Logins { get; private set; }

    /// <summary>Senha registrada para um e-mail (nulo se o e-mail ainda não concluiu a inscrição).</summary>
    public string? PasswordOf(string email) =>
        _passwords.TryGetValue(email.ToLowerInvariant(), out var password) ? password : null;

    /// <summary>E-mail → plano, para simular compras sem passar por um pagamento.</summary>
    public static readonly ConcurrentDictionary<string, AccountTier> Granted = new();
    /// <summary>
    /// Both maps are keyed by the lower-cased e-mail, so "Ana@X" and "ana@x" are the same account.
    /// </summary>
    private readonly Dictionary<string, string> _passwords = new();
    private readonly Dictionary<string, string> _pending = new();

    /// <summary>
    /// Checked before any counter changes, so an offline call leaves every count untouched.
    /// </summary>
    private void Gate(string call)
    {
        if (Offline) throw new LicenseNetworkException(
            "Sem conexão com o servidor.");
    }

    /// <summary>
    /// Returns null when no forced error applies; only "unauthorized" maps to 401, every other
    /// forced error keeps status 200.
    /// </summary>
    private AccountResponse? Fail(string call)
    {
        var error = FailWith?.Invoke(call);
        if (error is null) return null;
        return new AccountResponse
        {
            Ok = false, Error = error,
            HttpStatus = error == "unauthorized" ? 401 : 200,
            Hint = error == "free_machine_taken" ? "ou***@exemplo.com" : null,
        };
    }

    public Task<AccountResponse> RequestCodeAsync(
        string email, CancellationToken ct = default)
    {
        Gate("request");
        CodesRequested++;
        return Task.FromResult(Fail("request") ?? new AccountResponse
        {
            Ok = true, DevCode = Code,
        });
    }

    public Task<AccountResponse> SignUpAsync(
        string email, string password, bool marketing,
        CancellationToken ct = default)
    {
        Gate("signup");
        SignUps++;
        // Counters are bumped before the forced failure, so a refused call still counts.
        if (Fail("signup") is { } failed) return Task.FromResult(failed);

        // A weak password is refused before anything is stored, so no pending entry is left
        // behind.
        if (password.Length < 8)
            return Task.FromResult(new AccountResponse { Ok = false, Error = "weak_password" });

        // Registration is only complete after the e-mail is verified.
        _pending[email.ToLowerInvariant()] = password;
        return Task.FromResult(new AccountResponse { Ok = true, DevCode = Code });
    }

    public Task<AccountResponse> LoginAsync(
        string email, string password, string machineId, string appVersion,
        CancellationToken ct = default)
    {
        Gate("login");
        Logins++;
        if (Fail("login") is { } failed) return Task.FromResult(failed);

        var key = email.ToLowerInvariant();
        // Only verified accounts are in _passwords; a pending sign-up gets invalid_credentials
        // here until VerifyAsync runs.
        if (!_passwords.TryGetValue(key, out var stored) || stored != password)
            return Task.FromResult(new AccountResponse
            { Ok = false, Error = "invalid_credentials" });

        return Task.FromResult(Signed(key, machineId, TokenPrefix + key));
    }

    public Task<AccountResponse> VerifyAsync(
        string email, string code, string machineId, string appVersion,
        CancellationToken ct = default)
    {
        Gate("verify");
        if (Fail("verify") is { } failed) return Task.FromResult(failed);

        if (code != Code)
            return Task.FromResult(new AccountResponse
            { Ok = false, Error = "invalid_code", AttemptsLeft = 4 });

        // Whichever flow the visitor came from, the code proves the e-mail.
        var key = email.ToLowerInvariant();
        // A verify with no pending sign-up still succeeds, which is how the code-only sign-in flow
        // works.
        if (_pending.Remove(key, out var pending)) _passwords[key] = pending;

        // The token carries the e-mail as typed, not lower-cased, while Signed still lower-cases
        // it for Email and the payload.
        return Task.FromResult(Signed(email, machineId, TokenPrefix + email));
    }

    public Task<AccountResponse> SessionAsync(
        string token, string machineId, string appVersion,
        CancellationToken ct = default)
    {
        Gate("session");
        Sessions++;
        if (Fail("session") is { } failed) return Task.FromResult(failed);

        if (!token.StartsWith(TokenPrefix, StringComparison.Ordinal))
            return Task.FromResult(new AccountResponse
            { Ok = false, Error = "unauthorized", HttpStatus = 401 });

        // The e-mail is recovered from the token itself, so any "fake-token-" string is a valid
        // session.
        var email = token[TokenPrefix.Length..];
        // A null token means the session call keeps the caller's existing token.
        return Task.FromResult(Signed(email, machineId, null));
    }

    public Task<AccountResponse> SignOutAsync(
        string token, string machineId, bool release, CancellationToken ct = default)
    {
        Gate("signout");
        SignOuts++;
        LastSignOutReleased = release;
        return Task.FromResult(new AccountResponse { Ok = true });
    }

    private AccountResponse Signed(string email, string machineId, string? token)
    {
        var key = email.ToLowerInvariant();
        // "tecnico" is tested first, so an address holding both words gets Technician.
        var tier = key.Contains("tecnico")
            ? AccountTier.Technician
            : key.Contains("pago") ? AccountTier.Paid : AccountTier.Free;
        // An entry in Granted overrides the name-based tier, both upward and downward.
        if (Granted.TryGetValue(key, out var granted)) tier = granted;

        var features = new List<string>(Features.Free);
        if (tier != AccountTier.Free) features.AddRange(Features.PaidExtra);
        if (tier == AccountTier.Technician) features.Add("technician");

        var now = DateTime.UtcNow;
        var payload = new Dictionary<string, object?>
        {
            ["v"] = 1,
            ["email"] = key,
            ["tier"] = tier == AccountTier.Technician ? "technician"
                : tier == AccountTier.Paid ? "paid" : "free",
            ["plan"] = tier == AccountTier.Technician ? "tecnico"
                : tier == AccountTier.Paid ? "pessoal" : "gratis",
            ["validUntil"] = tier == AccountTier.Free ? null : now.AddDays(300).ToString("o"),
            ["features"] = features,
            ["limits"] = tier == AccountTier.Free
                ? new Dictionary<string, int> { ["freeTweaks"] = 5 }
                : new Dictionary<string, int>(),
            ["machineId"] = machineId,
            ["issuedAt"] = now.ToString("o"),
            ["cacheUntil"] = now.Add(CacheFor).ToString("o"),
        };
        var json = JsonSerializer.Serialize(payload);

        return new AccountResponse
        {
            Ok = true, Token = token, Email = key,
            EntitlementJson = json, EntitlementSig = null,
            LatestVersion = SolritraInfo.Version,
        };
    }
}
