/*
 * Fetches Steam store details for a library game and caches them as one JSON file per game id, so
 * repeated lookups skip the network for thirty days. Cached reads only the disk copy; GetAsync
 * tries that first, then resolves an appid (given, or found by name through GameCoverService),
 * downloads the Portuguese store entry, maps it into GameInfo, writes the file and returns it.
 * Failures yield null instead of an exception, except cancellation through the caller's token.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Games;

public sealed class GameInfo
{
    public string SteamAppId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Genres { get; set; } = [];
    public string ReleaseDate { get; set; } = "";
    public string Developer { get; set; } = "";
    public string Publisher { get; set; } = "";
    public List<string> Screenshots { get; set; } = [];
    public DateTime FetchedUtc { get; set; }
}

public sealed class GameInfoService
{
    private const string Details = "https://store.steampowered.com/api/appdetails?l=portuguese&cc=br&appids=";

    private readonly HttpClient _http;
    private readonly GameCoverService _covers;
    private readonly string _dir;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// A cache entry counts as fresh while the clock minus FetchedUtc stays under this span; older
    /// entries are ignored and refetched.
    /// </summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromDays(30);

    public GameInfoService(GameCoverService covers, HttpMessageHandler? handler = null,
        string? dir = null, Func<DateTime>? clock = null)
    {
        _covers = covers;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(12);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SuperPackUltimate/3");
        _dir = dir ?? Path.Combine(SolritraInfo.ProgramDataDir, "covers", "info");
        // The same clock both stamps FetchedUtc and judges freshness, so a replaced clock controls
        // cache expiry end to end.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Any character other than a letter, digit, '-' or '_' becomes '_', e.g. id "a b:c" maps to
    /// "a_b_c.json" inside _dir.
    /// </summary>
    private string FileFor(string id) =>
        Path.Combine(_dir, new string(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray()) + ".json");

    /// So o que ja esta no disco e novo. Para a UI resolver de imediato, sem esperar a rede.
    public GameInfo? Cached(string id)
    {
        try
        {
            var file = FileFor(id);
            if (!File.Exists(file))
                return null;
            var info = JsonSerializer.Deserialize<GameInfo>(File.ReadAllText(file));
            // A file fetched 31 days ago returns null here, which makes GetAsync go back to the
            // network and overwrite it.
            return info is not null && _clock() - info.FetchedUtc < Fresh ? info : null;
        }
        catch { return null; }
    }

    /// Busca na Steam e grava. Sem appid e sem resultado devolve null em silencio: jogo nao
    /// catalogado acontece e nao e erro.
    public async Task<GameInfo?> GetAsync(string id, string name, string? steamAppId, CancellationToken ct = default)
    {
        if (Cached(id) is { } hit)
            return hit;

        // The 12 second HttpClient timeout surfaces as a cancellation not tied to ct, so it falls
        // to the general catch and yields null.
        try
        {
            var appid = steamAppId;
            if (string.IsNullOrEmpty(appid))
                appid = await _covers.FindSteamAppIdAsync(name, ct);
            if (string.IsNullOrEmpty(appid))
                return null;

            // Sem pedir o idioma na consulta a descricao sai em ingles.
            using var doc = JsonDocument.Parse(await _http.GetStringAsync(Details + appid, ct));
            // The response object is keyed by the appid string; when that key is absent or success
            // is false nothing is written, so the next call retries the network.
            if (!doc.RootElement.TryGetProperty(appid, out var entry)
                || !entry.TryGetProperty("success", out var ok)
                || !ok.GetBoolean())
                return null;

            var d = entry.GetProperty("data");
            var info = new GameInfo
            {
                SteamAppId = appid,
                Name = Str(d, "name"),
                Description = Clean(Str(d, "short_description")),
                ReleaseDate = d.TryGetProperty("release_date", out var rd) ? Str(rd, "date") : "",
                Developer = First(d, "developers"),
                Publisher = First(d, "publishers"),
                FetchedUtc = _clock(),
            };
            if (d.TryGetProperty("genres", out var genres))
                foreach (var g in genres.EnumerateArray())
                    if (Str(g, "description") is { Length: > 0 } desc)
                        info.Genres.Add(desc);
            if (d.TryGetProperty("screenshots", out var shots))
                foreach (var s in shots.EnumerateArray().Take(12))
                    if (Str(s, "path_thumbnail") is { Length: > 0 } shot)
                        // A URL vem com parametros depois do '?'; so o caminho fica.
                        info.Screenshots.Add(shot.Split('?')[0]);

            Directory.CreateDirectory(_dir);
            // The file is named after the library id, not the appid, so Cached(id) finds it later.
            File.WriteAllText(FileFor(id), JsonSerializer.Serialize(info));
            return info;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Only the first array element is used, e.g. the first of several developers.
    /// </summary>
    private static string First(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0
            ? v[0].GetString() ?? ""
            : "";

    /// A steam devolve a descricao com tag de quebra e entidade escapada (&quot;). A tag quebra
    /// faz a descricao colar junto do proximo paragrafo, por isso vira espaco antes de sumir.
    public static string Clean(string? html) =>
        WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<.*?>", " ")).Replace("  ", " ").Trim();
}
