namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Client-side view of a license. Mirrors what the API shape is expected to
/// return for /validate and /activate. Kept minimal on purpose so the rest
/// of the app depends on a stable interface, not on HTTP details.
/// </summary>
public sealed class LicenseResult
{
    public LicenseState State { get; init; }
    public string Plan { get; init; } = "";
    public string Message { get; init; } = "";
    public DateTime? ValidUntilUtc { get; init; }

    /// <summary>The build is older than the minimum this membership accepts.</summary>
    public bool Outdated { get; init; }
    public string? LatestVersion { get; init; }

    /// <summary>
    /// GraceOffline still allows use, so a lost connection never locks out a licensed user.
    /// </summary>
    public bool AllowsUse => State is LicenseState.Valid or LicenseState.GraceOffline;

    public Entitlement? Entitlement { get; init; }

    /// <summary>
    /// Whether the current licence allows this feature. Without an entitlement,
    /// every feature is allowed while the licence allows use.
    /// </summary>
    public bool Can(string feature) => AllowsUse && (Entitlement?.Has(feature) ?? true);

    /// <summary>
    /// False when there is no entitlement, so the free-plan limits apply only when the entitlement
    /// says free.
    /// </summary>
    public bool IsFree => AllowsUse && Entitlement?.IsFree == true;

    public static LicenseResult NotActivated() => new()
    {
        State = LicenseState.NotActivated,
        Message = "Este computador ainda não foi ativado.",
    };
}

/// <summary>
/// Minimal, network-agnostic result the API client returns. ILicenseClient
/// implementations map HTTP responses into this; they own transport only.
/// No API keys live in the app — the worker holds any secrets server-side.
/// </summary>
public sealed class LicenseServerResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string Plan { get; init; } = "";
    public DateTime? ValidUntilUtc { get; init; }
    public string? Token { get; init; }
    public string? LatestVersion { get; init; }
    /// <summary>latestVersion &gt; client when Outdated.</summary>
    public bool Outdated { get; init; }
}
