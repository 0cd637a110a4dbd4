using System.Security.Cryptography;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Quem decide a licença deste PC (AppShell.License). Uma conta guardada no account.dat vale
/// primeiro (sessão + entitlement assinado); depois uma chave ativada (license.json); sem nenhuma
/// das duas, o plano grátis (se ligado). Fala com o servidor só por ILicenseClient/IAccountClient.
/// </summary>
public sealed class LicenseManager
{
    private readonly ILicenseClient _keys;
    private readonly IAccountClient _account;
    private readonly AccountStore _store;
    private readonly string _keyFile;

    public LicenseManager(ILicenseClient? keys = null, IAccountClient? account = null,
        AccountStore? store = null, string? keyFile = null)
    {
        _keys = keys ?? LicenseConfig.CreateClient();
        _account = account ?? LicenseConfig.CreateAccountClient();
        _store = store ?? new AccountStore();
        _keyFile = keyFile ?? Path.Combine(SolritraInfo.ProgramDataDir, "license.json");
    }

    public sealed class KeyData
    {
        public string Key { get; set; } = "";
        public string Token { get; set; } = "";
        public string Plan { get; set; } = "";
        public DateTime? ValidUntilUtc { get; set; }
        public string MachineId { get; set; } = "";
    }

    /// <summary>A chave ativada neste PC, ou "" sem chave.</summary>
    public string CurrentKey => LoadKey()?.Key ?? "";

    /// <summary>O e-mail da conta conectada neste PC, ou "" sem conta.</summary>
    public string Email => _store.Load()?.Email ?? "";

    /// <summary>O e-mail da conta (mascarado) ou, sem conta, a chave mascarada.</summary>
    public string IdentityMasked => _store.Load() is { } acc
        ? LicenseDisplay.MaskEmail(acc.Email) : LicenseDisplay.MaskKey(CurrentKey);

    public async Task<LicenseResult> CheckAsync(CancellationToken ct = default)
    {
        if (_store.Load() is { } acc)
        {
            var r = await CheckAccountAsync(acc, ct).ConfigureAwait(false);
            if (r is not null) return r;
        }
        if (LoadKey() is { } key) return await CheckKeyAsync(key, ct).ConfigureAwait(false);
        return LicenseConfig.FreeTierEnabled
            ? new LicenseResult { State = LicenseState.Valid, Plan = "gratis", Message = "Plano grátis.", Entitlement = Entitlement.Free }
            : LicenseResult.NotActivated();
    }

    /// <summary>Null quando o servidor não reconhece mais a sessão: a conta sai e vale o resto.</summary>
    private async Task<LicenseResult?> CheckAccountAsync(AccountStore.Data acc, CancellationToken ct)
    {
        try
        {
            var r = await _account.SessionAsync(acc.Token, MachineId.Current, SolritraInfo.Version, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                if (r.Error == "unauthorized") { _store.Clear(); return null; }
                return new LicenseResult { State = LicenseState.Invalid, Message = Describe(r.Error) };
            }
            return Adopt(acc.Email, r.Token ?? acc.Token, r) ?? Unsigned();
        }
        catch (LicenseNetworkException)
        {
            // Offline: a última cópia assinada vale até o cacheUntil dela.
            var ent = Entitlement.Parse(acc.EntitlementJson, acc.EntitlementSig);
            return ent?.CacheUntilUtc > DateTime.UtcNow
                ? FromEntitlement(ent, LicenseState.GraceOffline, false, null)
                : new LicenseResult { State = LicenseState.NeedsInternet, Message = "Conecte-se à internet para confirmar a assinatura." };
        }
    }

    private async Task<LicenseResult> CheckKeyAsync(KeyData key, CancellationToken ct)
    {
        try
        {
            var r = await _keys.ValidateAsync(key.Key, MachineId.Current, key.Token, SolritraInfo.Version, ct).ConfigureAwait(false);
            if (!r.Ok)
                return new LicenseResult { State = StateOf(r.Error), ValidUntilUtc = key.ValidUntilUtc, Message = Describe(r.Error) };
            key.Token = r.Token ?? key.Token;
            key.Plan = r.Plan;
            key.ValidUntilUtc = r.ValidUntilUtc;
            SaveKey(key);
            return FromKey(r);
        }
        catch (LicenseNetworkException)
        {
            return key.ValidUntilUtc > DateTime.UtcNow
                ? new LicenseResult { State = LicenseState.GraceOffline, Plan = key.Plan, ValidUntilUtc = key.ValidUntilUtc, Message = "Sem internet: vale a última validação." }
                : new LicenseResult { State = LicenseState.NeedsInternet, Plan = key.Plan, Message = "Conecte-se à internet para confirmar a licença." };
        }
    }

    /// <summary>Ativa uma chave neste PC. A recusa do servidor volta com a mensagem para a tela.</summary>
    public async Task<AccountOutcome> ActivateAsync(string key, CancellationToken ct = default)
    {
        key = key.Trim();
        try
        {
            var r = await _keys.ActivateAsync(key, MachineId.Current, SolritraInfo.Version, ct).ConfigureAwait(false);
            if (!r.Ok) return new AccountOutcome(false, r.Error, Describe(r.Error));
            SaveKey(new KeyData { Key = key, Token = r.Token ?? "", Plan = r.Plan, ValidUntilUtc = r.ValidUntilUtc, MachineId = MachineId.Current });
            return new AccountOutcome(true, null, "Licença ativada neste computador.", FromKey(r));
        }
        catch (LicenseNetworkException ex) { return new AccountOutcome(false, "network", ex.Message); }
    }

    /// <summary>Entra com e-mail e senha; a conta só fica guardada com um entitlement que confere.</summary>
    public async Task<AccountOutcome> SignInAsync(string email, string password, CancellationToken ct = default)
    {
        email = email.Trim();
        try
        {
            var r = await _account.LoginAsync(email, password, MachineId.Current, SolritraInfo.Version, ct).ConfigureAwait(false);
            if (!r.Ok) return new AccountOutcome(false, r.Error, Describe(r.Error), null, r.AttemptsLeft);
            var result = Adopt(r.Email ?? email, r.Token ?? "", r);
            return result is null
                ? new AccountOutcome(false, "bad_signature", Describe("bad_signature"))
                : new AccountOutcome(true, null, "Conta conectada.", result);
        }
        catch (LicenseNetworkException ex) { return new AccountOutcome(false, "network", ex.Message); }
    }

    /// <summary>Libera este PC: avisa o servidor e apaga a conta e a chave guardadas, mesmo se o aviso falhar.</summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var acc = _store.Load();
        var key = LoadKey();
        _store.Clear();
        try { File.Delete(_keyFile); } catch { }
        if (acc is not null) await _account.SignOutAsync(acc.Token, MachineId.Current, true, ct).ConfigureAwait(false);
        if (key is not null) await _keys.DeactivateAsync(key.Key, MachineId.Current, ct).ConfigureAwait(false);
    }

    private LicenseResult? Adopt(string email, string token, AccountResponse r)
    {
        var ent = Entitlement.Parse(r.EntitlementJson, r.EntitlementSig);
        if (ent is null) return null;
        _store.Save(new AccountStore.Data
        {
            Email = email, Token = token, MachineId = MachineId.Current,
            EntitlementJson = r.EntitlementJson!, EntitlementSig = r.EntitlementSig ?? "", LastGoodUtc = DateTime.UtcNow,
        });
        return FromEntitlement(ent, LicenseState.Valid, r.Outdated, r.LatestVersion);
    }

    private static LicenseResult Unsigned() =>
        new() { State = LicenseState.Invalid, Message = Describe("bad_signature") };

    private static LicenseResult FromEntitlement(Entitlement e, LicenseState state, bool outdated, string? latest) => new()
    {
        State = state, Plan = e.Plan, ValidUntilUtc = e.ValidUntilUtc, Entitlement = e,
        Outdated = outdated, LatestVersion = latest, Message = e.IsFree ? "Plano grátis." : "Assinatura ativa.",
    };

    private static LicenseResult FromKey(LicenseServerResponse r) => new()
    {
        State = LicenseState.Valid, Plan = r.Plan, ValidUntilUtc = r.ValidUntilUtc,
        Outdated = r.Outdated, LatestVersion = r.LatestVersion, Message = "Licença ativa.",
    };

    private static LicenseState StateOf(string? error) => error switch
    {
        "expired" => LicenseState.Expired,
        "machine_mismatch" => LicenseState.MachineMismatch,
        _ => LicenseState.Invalid,
    };

    /// <summary>Erro do servidor → frase para a tela.</summary>
    public static string Describe(string? error) => error switch
    {
        "invalid" => "Chave inválida. Confira se digitou a chave inteira.",
        "expired" => "Esta chave está vencida.",
        "machine_mismatch" => "Esta chave já está ativa em outro computador.",
        "invalid_credentials" => "E-mail ou senha incorretos.",
        "unauthorized" => "Sua sessão expirou. Entre de novo.",
        "bad_signature" => "A resposta do servidor não tem uma assinatura válida.",
        _ => "O servidor recusou" + (string.IsNullOrEmpty(error) ? "." : ": " + error + "."),
    };

    /// <summary>Selada como o account.dat: um arquivo que este App não gravou neste PC vira nada.</summary>
    private KeyData? LoadKey()
    {
        try
        {
            return File.Exists(_keyFile) && JsonSerializer.Deserialize<KeyData>(ProtectedData.Unprotect(File.ReadAllBytes(_keyFile), null, DataProtectionScope.LocalMachine))
                is { Key.Length: > 0 } k && k.MachineId == MachineId.Current ? k : null;
        }
        catch { return null; }
    }

    private void SaveKey(KeyData key)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_keyFile))!);
            File.WriteAllBytes(_keyFile, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(key), null, DataProtectionScope.LocalMachine));
        }
        catch { /* sem permissão → só não guarda */ }
    }
}
