/*
 * Builds and caches a time-limited sales promotion fetched from the server as JSON, and falls back
 * to the regular purchase links outside it. `PromoInfo.FromJson` validates the whole payload and
 * returns null on any problem: headline, UTC window, and two plans whose prices, discount and link
 * are each checked by `ReadPlan` and `CleanKiwifyUrl`. `PromoService` loads the last cached body
 * at construction and replaces it on `RefreshAsync`. It also raises `Changed` when the parsed
 * promo differs. Callers read `Active` or the URL properties, and these show the promo only while
 * the current time is inside its window.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Licensing;

namespace ObvoTor.SuperPack.Core.Support;

public sealed record PromoPlan(
    string Price, string Old, int Off, string Url);

public sealed record PromoInfo(
    string Headline, DateTimeOffset StartsAt, DateTimeOffset EndsAt,
    PromoPlan Yearly, PromoPlan Monthly)
{
    /// Só aceita link da Kiwify em https.
    public static string CleanKiwifyUrl(string url)
    {
        // Whitespace or control characters anywhere, or more than 300 characters, reject the link
        // outright, and "" means no usable link.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 300
            || url.Any(char.IsWhiteSpace) || url.Any(char.IsControl))
            return "";
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps || u.UserInfo.Length > 0)
            return "";
        var h = u.Host.ToLowerInvariant();
        // The leading dot in the suffix check means a host that only ends in the domain's text
        // without a dot is rejected, while any real subdomain passes.
        if (h != "kiwify.com.br" && !h.EndsWith(".kiwify.com.br", StringComparison.Ordinal))
            return "";
        return u.AbsoluteUri;
    }

    /// <summary>
    /// Accepts 1–4 digits, a comma and exactly two decimals: "29,90" and "1299,90" match,
    /// "1.299,90" and "29,9" do not.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PriceRx =
        new(@"^\d{1,4},\d{2}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns null, which makes the whole promo invalid, when the plan object is missing or when a
    /// price, the old price, the link or a discount from 1 to 90 fails its check. A non-string or
    /// absent field becomes "" or 0 and so fails.
    /// </summary>
    static PromoPlan? ReadPlan(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Object)
            return null;
        var price = p.TryGetProperty("price", out var a) && a.ValueKind == JsonValueKind.String
            ? a.GetString() ?? "" : "";
        var old = p.TryGetProperty("old", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() ?? "" : "";
        var url = CleanKiwifyUrl(p.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
            ? u.GetString() : null);
        var off = p.TryGetProperty("off", out var o) && o.ValueKind == JsonValueKind.Number
                  && o.TryGetInt32(out var n) ? n : 0;
        if (!PriceRx.IsMatch(price) || !PriceRx.IsMatch(old) || off < 1 || off > 90 || url.Length == 0)
            return null;
        return new PromoPlan(price, old, off, url);
    }

    /// JSON do servidor → PromoInfo;
    /// null se inválido/ausente — promo é detalhe, nunca deve quebrar o app.
    public static PromoInfo? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Both `ok` and `active` must be JSON true literals; a string "true" or a missing key
            // yields null.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            if (!root.TryGetProperty("active", out var act) || act.ValueKind != JsonValueKind.True) return null;
            var headline = (root.TryGetProperty("headline", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString() ?? "" : "").Trim();
            // Control characters are removed after trimming, and the length limit of 1–40 is
            // checked on the cleaned text.
            headline = new string(headline.Where(ch => !char.IsControl(ch)).ToArray());
            if (headline.Length < 1 || headline.Length > 40) return null;
            // `Str` gives "" for a missing or non-string field, which makes TryParse fail. With
            // AssumeUniversal, a timestamp without an offset is read as UTC.
            if (!DateTimeOffset.TryParse(Str(root, "startsAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var s)) return null;
            if (!DateTimeOffset.TryParse(Str(root, "endsAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var e)) return null;
            // An empty or reversed window is rejected, so `ActiveAt` can always be true for some
            // instant.
            if (e <= s) return null;
            var yearly = ReadPlan(root, "yearly");
            var monthly = ReadPlan(root, "monthly");
            if (yearly is null || monthly is null) return null;
            return new PromoInfo(headline, s, e, yearly, monthly);
        }
        catch { return null; }
    }

    static string Str(JsonElement r, string n) =>
        r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Half-open window: active from exactly `StartsAt` up to, but not including, `EndsAt`.
    /// </summary>
    public bool ActiveAt(DateTimeOffset now) => now >= StartsAt && now < EndsAt;

    /// Dia civil de encerramento no fuso de Brasília (UTC-3), dd/MM.
    public string EndDay()
    {
        var tz = TimeSpan.FromHours(-3);
        try
        {
            // Uses the zone's real offset at `EndsAt` when the zone is found. For example, an end
            // at 02:00 UTC falls at 23:00 local with -3 and shows the previous day.
            tz = TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time")
                .GetUtcOffset(EndsAt);
        }
        catch { /* sem essa zona no Windows: usa UTC-3 fixo */ }
        return EndsAt.ToOffset(tz).ToString("dd/MM", CultureInfo.InvariantCulture);
    }

    public string StripText() =>
        Headline.ToUpperInvariant() +
        " · anual R$ " + Yearly.Price + " (" + Yearly.Off + "% OFF no 1º ano)" +
        " · mensal R$ " + Monthly.Price + " (" + Monthly.Off + "% OFF no 1º mês)" +
        " · até " + EndDay();

    public string ShortText() =>
        Headline.ToUpperInvariant() +
        " · anual " + Yearly.Off + "% OFF · mensal " + Monthly.Off + "% OFF · 1ª cobrança · até " + EndDay();
}

public sealed class PromoService
{
    /// <summary>
    /// Process-wide instance, replaceable so a differently configured service can be installed.
    /// </summary>
    public static PromoService Shared { get; set; } = new();
    public static bool AutoRefresh = true;
    private readonly string _cacheFile;
    private readonly Func<string, Task<string>> _fetch;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Parsed promo or null. Null covers no cache, an invalid body and an inactive promo alike.
    /// </summary>
    private PromoInfo? _info;
    private bool _refreshing;

    public event Action? Changed;

    public PromoService(string? cacheFile = null, Func<string, Task<string>>? fetch = null,
        Func<DateTimeOffset>? now = null)
    {
        _cacheFile = cacheFile ?? Path.Combine(SolritraInfo.ProgramDataDir, "promo.json");
        _fetch = fetch ?? FetchHttp;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        try
        {
            // The cache holds the raw server body, so it goes through the same `FromJson`
            // validation as a fresh fetch; any read or parse error starts with no promo.
            _info = File.Exists(_cacheFile) ? PromoInfo.FromJson(File.ReadAllText(_cacheFile)) : null;
        }
        catch { _info = null; }
    }

    static async Task<string> FetchHttp(string url)
    {
        // A client per call with a 6-second timeout. GetStringAsync throws on a non-success
        // status, and `RefreshAsync` catches that and returns false.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        return await http.GetStringAsync(url).ConfigureAwait(false);
    }

    /// A promo só aparece (e vira link de venda) enquanto a janela estiver no
    /// ar; antes de começar ou depois de acabar, o cliente nunca vê a oferta.
    public PromoInfo? Active => _info is { } i && i.ActiveAt(_now()) ? i : null;

    /// <summary>
    /// Outside the promo window, or with no promo, these fall back to the regular purchase links
    /// from the license configuration.
    /// </summary>
    public string YearlyUrl => Active?.Yearly.Url ?? LicenseConfig.BuyYearlyUrl;
    public string MonthlyUrl => Active?.Monthly.Url ?? LicenseConfig.BuyMonthlyUrl;

    public async Task<bool> RefreshAsync()
    {
        // A refresh already in flight, or the fake-server setting, makes this return false without
        // fetching.
        if (_refreshing || LicenseConfig.UseFakeServer) return false;
        _refreshing = true;
        try
        {
            var body = await _fetch(LicenseConfig.ApiBaseUrl.TrimEnd('/') + "/promo").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body)) return false;
            // A body without `ok: true` is treated as a failed call and leaves the current promo
            // and cache untouched. By contrast, `ok: true` with `active` false clears the promo
            // below.
            try { using var probe = JsonDocument.Parse(body); if (probe.RootElement.ValueKind != JsonValueKind.Object || !probe.RootElement.TryGetProperty("ok", out var okp) || okp.ValueKind != JsonValueKind.True) return false; } catch { return false; }
            var fresh = PromoInfo.FromJson(body);
            // Records compare by value, so an identical promo re-fetched counts as unchanged and
            // raises no event.
            var changed = fresh != _info;
            _info = fresh;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cacheFile))!);
                // The raw body is stored even when it parses to null, so an ended promo also stays
                // cleared after a restart.
                File.WriteAllText(_cacheFile, body);
            }
            catch { /* cache é detalhe */ }
            if (changed) Changed?.Invoke();
            // True only when the parsed promo changed. Any fetch or parse exception returns false
            // with `_info` unchanged, and `finally` always clears the in-flight flag.
            return changed;
        }
        catch { return false; }
        finally { _refreshing = false; }
    }
}
