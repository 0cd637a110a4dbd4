namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Central knobs for the licensing API. Set ApiBaseUrl once the Cloudflare
/// worker is deployed, and set UseFakeServer=false to hit the real worker.
///
/// The rest of the licensing code depends only on ILicenseClient so this is
/// the single swap point.
/// </summary>
public static class LicenseConfig
{
    /// <summary>Where the app downloads the SuperPack setup from.</summary>
    public const string DownloadUrl =
        "https://downloads.example/SuperPack-Ultimate-Setup.exe";

    /// <summary>The technician pack.</summary>
    public const string TechPackUrl =
        "https://downloads.example/SuperPack-Tecnico.rmspack";

    /// <summary>Member area.</summary>
    public const string MembersAreaUrl =
        "https://members.kiwify.com/MEMBERS_AREA_ID?club=CLUB_ID";

    // Fixed until the real API runs. Change here, not in the UI.
    public const string BuyYearlyUrl =
        "https://pay.kiwify.com.br/CHECKOUT_YEARLY_ID";

    public const string BuyMonthlyUrl =
        "https://pay.kiwify.com.br/CHECKOUT_MONTHLY_ID";

    public static bool AllowUnsignedEntitlement { get; set; } = false;

    /// <summary>
    /// Applies overrides from the environment: the entitlement public key
    /// (SOLRITRA_ENTITLEMENT_PUBKEY), unsigned entitlements, the free tier, the API
    /// base URL and the fake server.
    /// </summary>
    public static void ApplyEnvironmentOverrides()
    {
        var key = Environment.GetEnvironmentVariable("SOLRITRA_ENTITLEMENT_PUBKEY");
        if (!string.IsNullOrWhiteSpace(key)) EntitlementPublicKey = key;

        // Only the exact value "1" turns this on; the variable can never turn it off.
        if (Environment.GetEnvironmentVariable("SOLRITRA_ACCOUNT_UNSIGNED") == "1") AllowUnsignedEntitlement = true;

        // SOLRITRA_FREE_TIER=0 turns the gratuito limits off entirely.
        var freeTier = Environment.GetEnvironmentVariable("SOLRITRA_FREE_TIER");
        // Any value other than "0" or "1" leaves the current setting unchanged.
        if (freeTier == "0") FreeTierEnabled = false;
        else if (freeTier == "1") FreeTierEnabled = true;

        var api = Environment.GetEnvironmentVariable("SOLRITRA_LICENSE_API");
        if (!string.IsNullOrWhiteSpace(api))
        {
            // Setting an API URL also turns the fake off, but SOLRITRA_LICENSE_FAKE=1, checked
            // after, still wins.
            ApiBaseUrl = api;
            UseFakeServer = false;
        }

        var fake = Environment.GetEnvironmentVariable("SOLRITRA_LICENSE_FAKE");
        if (fake == "0")
        {
            UseFakeServer = false;
            // Returns early, though nothing follows that it could skip.
            return;
        }

        if (fake == "1") UseFakeServer = true;
    }

    /// <summary>
    /// Each call builds a new client, so a FakeAccountClient's counters and passwords are per
    /// instance while Granted is shared.
    /// </summary>
    public static ILicenseClient CreateClient() =>
        UseFakeServer ? new FakeLicenseClient() : new HttpLicenseClient(ApiBaseUrl, null);

    public static IAccountClient CreateAccountClient() =>
        UseFakeServer ? new FakeAccountClient() : new HttpAccountClient(ApiBaseUrl, null);

    /// <summary>
    /// When false, the deployed worker is used. No API key lives in the app.
    /// </summary>
    public static bool UseFakeServer { get; set; } = false;

    /// <summary>
    /// Base URL of the worker. Kept as a plain prefix so HttpLicenseClient can
    /// append /activate, /validate, /deactivate.
    /// </summary>
    public static string ApiBaseUrl { get; set; } = "https://license-api.example";

    /// <summary>
    /// Public half of the worker's entitlement signing key, as a JWK.
    /// SOLRITRA_ENTITLEMENT_PUBKEY can override this at runtime.
    /// </summary>
    public static string EntitlementPublicKey { get; set; } =
        "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"37gjPdOfY-jfpT0kdQy55LrDX6DfNmWSi7cO0bzd7g4\",\"y\":\"bCP5Zk-9uhjy3iL2Y2XZKZ2XBz_xJNofWVJhyXBZ9Sw\"}";

    /// <summary>
    /// Kill switch for the gratuito tier.
    /// Toggle at run time with <c>SOLRITRA_FREE_TIER=0</c> (off) / <c>=1</c> (on).
    /// </summary>
    public static bool FreeTierEnabled { get; set; } = true;
}
