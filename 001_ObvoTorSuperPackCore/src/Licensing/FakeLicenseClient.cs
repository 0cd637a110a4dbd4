namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// A minimal "server fake" for testing the licensing flow without running the
/// API. It mimics the documented contract closely but in memory:
///   * key "SOLRITRA-TEST-1111" is valid
///   * "SOLRITRA-EXPIRED" is reported as expired
///   * any other key is invalid
///   * activation ties the key to the first machine ID it sees
///   * validation without a prior activation is invalid
///   * a different machine ID gets "machine_mismatch"
///
/// Selected when `LicenseConfig.UseFakeServer` is true, so you can put
/// Superpack and the rest of the app behind the same ILicenseClient.
/// </summary>
public sealed class FakeLicenseClient : ILicenseClient
{
    public Task<LicenseServerResponse> ActivateAsync(
        string key, string machineId, string appVersion, CancellationToken ct = default)
    {
        // Activation skips the claim requirement, since an unclaimed key is exactly what first
        // activation binds.
        var r = Evaluate(key, machineId, requireClaim: false);
        // Real /activate ties the key to the machine it first sees, so the
        // fake remembers it to keep activation and later validation consistent.
        if (r.Ok) SafeWrite(machineId);
        return Task.FromResult(r);
    }

    public Task<LicenseServerResponse> ValidateAsync(
        string key, string machineId, string token, string appVersion,
        CancellationToken ct = default) =>
        Task.FromResult(Evaluate(key, machineId, requireClaim: true));

    /// <summary>
    /// Always reports success, even when the claim file could not be deleted.
    /// </summary>
    public Task<bool> DeactivateAsync(string key, string machineId, CancellationToken ct = default)
    {
        // Drop the recorded claim so the key can be re-tied to another machine.
        try { if (File.Exists(ClaimFile)) File.Delete(ClaimFile); }
        catch { /* ignore */ }
        return Task.FromResult(true);
    }

    private const string GoodKey = "SOLRITRA-TEST-1111";

    /// <summary>Where the fake remembers which machine a key is bound to, so
    /// tests can simulate a second PC. Volatile (OS temp), never in the repo.</summary>
    private static string ClaimFile =>
        Path.Combine(Path.GetTempPath(), "solritra-fake-license.txt");

    private static LicenseServerResponse Evaluate(string key, string machineId, bool requireClaim)
    {
        if (key == "SOLRITRA-EXPIRED") return Fail("expired");
        if (key != GoodKey) return Fail("invalid");
        var claimed = SafeRead();
        // Validation needs a prior activation; a missing or unreadable claim file reads as no
        // claim.
        if (requireClaim && claimed is null) return Fail("invalid");
        // Any recorded machine other than the caller fails, even with the good key.
        if (claimed is not null && claimed != machineId) return Fail("machine_mismatch");
        return Ok();
    }

    private static LicenseServerResponse Ok() => new()
    {
        Ok = true, Plan = "pessoal",
        ValidUntilUtc = DateTime.UtcNow.AddDays(30), Token = "fake-token",
    };

    private static LicenseServerResponse Fail(string error) => new()
    {
        Ok = false, Error = error,
    };

    private static string? SafeRead()
    { try { return File.Exists(ClaimFile) ? File.ReadAllText(ClaimFile).Trim() : null; } catch { return null; } }

    private static void SafeWrite(string machineId)
    { try { File.WriteAllText(ClaimFile, machineId); } catch { /* best effort */ } }
}
