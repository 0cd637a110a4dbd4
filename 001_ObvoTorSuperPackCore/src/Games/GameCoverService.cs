using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Obtém a capa oficial do jogo para a biblioteca. O Steam entrega as imagens por
/// appid. Este serviço, portanto, casa os jogos por nome, traduzindo o título no
/// appid da loja quando ele não é conhecido.
/// </summary>
public sealed class GameCoverService
{
    private const string Cdn = "https://cdn.cloudflare.steamstatic.com/steam/apps/";
    private const string Browse = "https://api.steampowered.com/IStoreBrowseService/GetItems/v1";
    private const string Assets = "https://shared.akamai.steamstatic.com/store_item_assets/";
    private const string Search = "https://store.steampowered.com/api/storesearch/?cc=br&l=portuguese&term=";

    /// <summary>Abaixo disso o arquivo baixado não é uma imagem.</summary>
    public const int MinImageBytes = 5_000;

    /// <summary>Por quanto tempo um jogo sem capa é lembrado antes de ser procurado outra vez.</summary>
    public static readonly TimeSpan MissMemory = TimeSpan.FromDays(7);

    private readonly HttpClient _http;
    private readonly string _dir;
    private readonly string? _steamPath;
    private readonly Func<DateTime> _clock;

    public GameCoverService(
        HttpMessageHandler? handler = null,
        string? cacheDir = null,
        string? steamPath = null,
        Func<DateTime>? clock = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Twelve seconds bounds each request, including each URL tried in turn during a lookup.
        _http.Timeout = TimeSpan.FromSeconds(12);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SuperPackUltimate/3");
        _dir = cacheDir ?? Path.Combine(SolritraInfo.ProgramDataDir, "covers");
        _steamPath = steamPath;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string CacheDir => _dir;

    /// <summary>
    /// A imagem que o usuário escolheu para um jogo da biblioteca. Ela derrota a busca.
    /// </summary>
    private string Custom(string id) => Path.Combine(_dir, "custom", Safe(id) + ".img");

    private string Cached(string id) => Path.Combine(_dir, Safe(id) + ".img");
    private string Miss(string id) => Path.Combine(_dir, Safe(id) + ".miss");

    /// <summary>
    /// Every character outside letters, digits, '-' and '_' becomes '_', so distinct ids can share
    /// one file name.
    /// </summary>
    private static string Safe(string id) => new(id.Select(c =>
        char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

    /// <summary>
    /// Baixa a imagem na URL dada (capa da wiki ou qualquer outra) e a guarda na cache.
    /// Ao contrário de <see cref="GetCoverPathAsync"/>, este caminho vale para jogos
    /// que a loja não tem, como os de um launcher independente.
    /// </summary>
    public async Task<string?> GetImageAsync(string url, CancellationToken ct = default)
    {
        // The key hashes the URL, so the same address always maps to the same file and different
        // pages never collide on a name; 16 hex characters keep it short.
        var key = "img-" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)))[..16];
        var path = Cached(key);
        // Any existing file is returned without a size check, unlike the store path, which rejects
        // files under MinImageBytes.
        if (File.Exists(path)) return path;

        try
        {
            var bytes = await DownloadAsync(url, ct);
            if (bytes is null) return null;
            Directory.CreateDirectory(_dir);
            await File.WriteAllBytesAsync(path, bytes, ct);
            return path;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>A capa escolhida pelo usuário, se existir.</summary>
    public string? CustomCoverPath(string id)
    {
        var p = Custom(id);
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Define uma capa própria para o jogo, copiando a imagem para a cache do programa.
    /// Não toca no original: o cartaz aparece na biblioteca do SOLRITRA, não no Steam.
    /// </summary>
    public void SetCustomCover(string id, string imageFile)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "custom"));
        File.Copy(imageFile, Custom(id), overwrite: true);
    }

    public void ClearCustomCover(string id)
    {
        try { File.Delete(Custom(id)); } catch { }
    }

    /// <summary>
    /// Tira da cache a capa de um jogo, para obrigar uma nova busca. Serve a quem
    /// recebeu uma capa errada e quer que a próxima consulta refaça o trabalho.
    /// </summary>
    public void Forget(string id)
    {
        foreach (var p in new[] { Cached(id), Miss(id) })
        {
            try { File.Delete(p); } catch { }
        }
    }

    /// <summary>
    /// Caminho da capa do jogo, baixando-a só na primeira vez em que é pedida. O pôster
    /// vem antes do cabeçalho largo, para não esticar o quadro na janela.
    /// O appid da loja vem antes do nome, pois acertar o jogo instalado é mais seguro.
    /// </summary>
    public async Task<string?> GetCoverPathAsync(
        string id, string name, string? steamAppId, CancellationToken ct = default)
    {
        // A capa escolhida pelo usuário ganha de tudo.
        var custom = CustomCoverPath(id);
        if (custom is not null) return custom;

        // A capa na pasta do Steam ganha da cache: a busca de nome pode errar o jogo.
        if (!string.IsNullOrEmpty(steamAppId) && GameDiscovery.SteamCoverPath(_steamPath, steamAppId) is { } local)
            return local;

        var cached = Cached(id);
        // A cached file smaller than MinImageBytes is ignored and the lookup runs again,
        // overwriting it.
        if (File.Exists(cached) && new FileInfo(cached).Length >= MinImageBytes) return cached;

        var miss = Miss(id);
        // The miss check comes after the cache check, so a stale miss never hides an image already
        // on disk.
        if (File.Exists(miss) && _clock() - File.GetLastWriteTimeUtc(miss) < MissMemory)
            return null;

        try
        {
            // A known appid skips the name search entirely; the search runs only when the library
            // gave none.
            var appId = string.IsNullOrEmpty(steamAppId) ? await FindSteamAppIdAsync(name, ct) : steamAppId;
            if (!string.IsNullOrEmpty(appId))
            {
                // O caminho do catálogo traz um hash no meio; o nome fixo do CDN, não.
                // Por isso ele vem depois, como segunda opção.
                var urls = new List<string>(await StoreAssetUrlsAsync(appId, ct));
                urls.AddRange(new[]
                {
                    Cdn + appId + "/library_600x900.jpg",   // pôster
                    Cdn + appId + "/header.jpg",            // cabeçalho
                    Cdn + appId + "/capsule_616x353.jpg",   // cápsula
                });

                // The first URL that yields a real image wins, so list order is the preference
                // order: catalogue assets, then poster, header and capsule.
                foreach (var url in urls)
                {
                    var bytes = await DownloadAsync(url, ct);
                    if (bytes is null) continue;
                    Directory.CreateDirectory(_dir);
                    await File.WriteAllBytesAsync(cached, bytes, ct);
                    return cached;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }

        try
        {
            Directory.CreateDirectory(_dir);
            // The miss file is written only when every candidate URL failed or no appid was found;
            // its write time, not its content, drives the one-week memory.
            File.WriteAllText(miss, name);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Monta as URLs da capa oficial de um jogo. O catálogo da loja indica qual imagem
    /// existe, com o caminho completo (ele já carrega o hash que o nome fixo não traz).
    /// </summary>
    private async Task<List<string>> StoreAssetUrlsAsync(string appId, CancellationToken ct)
    {
        var result = new List<string>();
        try
        {
            // The appid is spliced into the JSON unquoted, so it must be purely numeric for the
            // request to parse.
            var input = "{\"ids\":[{\"appid\":" + appId +
                        "}],\"context\":{\"language\":\"english\",\"country_code\":\"US\"},\"data_request\":{\"include_assets\":true}}";
            var url = Browse + "?input_json=" + Uri.EscapeDataString(input);

            using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, ct));
            // Indexing [0] throws when store_items is empty; the catch below turns that into an
            // empty list.
            var item = doc.RootElement.GetProperty("response")
                          .GetProperty("store_items")[0];
            if (!item.TryGetProperty("assets", out var assets)) return result;
            if (!assets.TryGetProperty("asset_url_format", out var format)) return result;
            var pattern = format.GetString() ?? "";

            // Capa vertical antes da larga: ela é a que cabe nos quadros da biblioteca.
            foreach (var key in new[] { "library_capsule_2x", "library_capsule", "header", "main_capsule" })
            {
                if (!assets.TryGetProperty(key, out var el)) continue;
                var file = el.GetString();
                if (!string.IsNullOrEmpty(file))
                    result.Add(Assets + pattern.Replace("${FILENAME}", file));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return result;
    }

    /// <summary>Baixa a URL e devolve os bytes, desde que sejam uma imagem de verdade.</summary>
    private async Task<byte[]?> DownloadAsync(string url, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode) return null;

        var data = await resp.Content.ReadAsByteArrayAsync(ct);
        // Both the signature check and the size floor must pass; a small error page served with
        // status 200 is rejected here.
        return IsImage(data) && data.Length >= MinImageBytes ? data : null;
    }

    /// <summary>
    /// Only the JPEG and PNG signatures are accepted; other formats return false even if they are
    /// valid images.
    /// </summary>
    public static bool IsImage(byte[] b) =>
        b.Length > 4 &&
        ((b[0] == 0xFF && b[1] == 0xD8) ||
         (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47));

    /// <summary>Casa o nome da biblioteca com o catálogo da Steam, pela semelhança de nome.</summary>
    public async Task<string?> FindSteamAppIdAsync(string name, CancellationToken ct = default)
    {
        var json = await _http.GetStringAsync(Search + Uri.EscapeDataString(name), ct);
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("items", out var items)) return null;

        string? best = null;
        int bestScore = -1;
        foreach (var it in items.EnumerateArray())
        {
            var title = it.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var id = it.TryGetProperty("id", out var i) ? i.ToString() : "";
            // A missing type counts as an app, so items without that field are still considered.
            var type = it.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "app";
            if (id.Length == 0 || type != "app") continue;

            var score = MatchScore(name, title);
            // Strict greater-than keeps the first item on ties, so the search order decides
            // between equal scores.
            if (score > bestScore) { bestScore = score; best = id; }
        }
        // Only exact matches (3) and long prefix matches (2) are accepted; any weaker result
        // yields null.
        return bestScore >= 2 ? best : null;
    }

    /// <summary>Nome em caixa baixa e separado em palavras, sem a pontuação que varia.</summary>
    public static string Normalize(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (char.IsWhiteSpace(c) || c == ':' || c == '-') sb.Append(' ');
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Quanto um jogo da loja combina com o nome pedido. Igualdade vale mais; um nome
    /// que começa o outro só conta se cobrir quase todo o título.
    /// </summary>
    public static int MatchScore(string wanted, string candidate)
    {
        var w = Normalize(wanted);
        var c = Normalize(candidate);
        // An empty name after normalization never matches, so names made only of punctuation score
        // zero.
        if (w.Length == 0 || c.Length == 0) return 0;
        if (w == c) return 3;
        var (shorter, longer) = w.Length <= c.Length ? (w, c) : (c, w);
        // A prefix scores only when it covers at least 75% of the longer name; for example, 12 of
        // 16 characters passes, 11 of 16 does not.
        if (longer.StartsWith(shorter, StringComparison.Ordinal) &&
            shorter.Length >= 0.75 * longer.Length) return 2;
        return 0;
    }
}
