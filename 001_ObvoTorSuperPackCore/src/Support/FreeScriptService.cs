using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ObvoTor.SuperPack.Core.Licensing;

namespace ObvoTor.SuperPack.Core.Support;

// Override remoto de um script: se aparece, em que ordem, com que video no
// card e que resumo.
public sealed record FreeScriptOverride(bool Active, int? Order, string Video, string Summary);

// Configuracao que mora no servidor (scripts-config) e TEM precedencia sobre a
// lista: registro vazio/corrompido vale como "sem override".
public static class FreeScriptConfig
{
    // ativo 0/1, ordem 0..999, video youtube, resumo <=300; invalido vira null.
    // ATIVO AUSENTE = LIGADO, pra um script novo nao nascer invisivel no app.
    public static Dictionary<string, FreeScriptOverride>? Parse(string? json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return null;
            if (!doc.RootElement.TryGetProperty("scripts", out var map) || map.ValueKind != JsonValueKind.Object)
                return null;
            var d = new Dictionary<string, FreeScriptOverride>();
            foreach (var p in map.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) continue;
                var o = p.Value;
                // Only a literal false or 0 hides the entry; a missing field, true, any other number
                // or a string all leave it active.
                var active = !o.TryGetProperty("ativo", out var a)
                             || !(a.ValueKind == JsonValueKind.False
                                  || (a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var z) && z == 0));
                // An order outside 0..999 or a non-integer gives null, so the entry sorts after
                // every ordered one.
                int? order = o.TryGetProperty("ordem", out var ov)
                             && ov.ValueKind == JsonValueKind.Number && ov.TryGetInt32(out var n)
                             && n is >= 0 and <= 999 ? n : null;
                // A video outside YouTube becomes "", and Apply then keeps the list's own video.
                var video = o.TryGetProperty("video", out var vv) && vv.ValueKind == JsonValueKind.String
                    ? FreeScriptList.VideoUrl(vv.GetString()) : "";
                var resumo = o.TryGetProperty("resumo", out var rs) && rs.ValueKind == JsonValueKind.String
                    ? (rs.GetString() ?? "").Trim() : "";
                if (resumo.Length > 300) resumo = resumo[..300];
                // When a key repeats, the last one wins. An override whose id is not in the list
                // does nothing.
                d[p.Name] = new FreeScriptOverride(active, order, video, resumo);
            }
            return d;
        }
        catch { return null; }
    }

    // Lista + config remota. Primeiro quem entrou (ativo), na ordem da config;
    // os que ficaram sem ordem entram embaixo, na ordem do scripts.json;
    // desligado some.
    public static IReadOnlyList<FreeScript> Apply(IReadOnlyList<FreeScript> list,
        IReadOnlyDictionary<string, FreeScriptOverride>? cfg)
    {
        // With no config, or an empty one, the list comes back as it is, in scripts.json order.
        if (cfg == null || cfg.Count == 0) return list;
        var cats = list.Select(s => s.Category).Distinct().ToList();
        // Entries without an order get 1000 plus their position, so they always come after the
        // ordered ones (0..999) and keep their list order. For example, positions 0 and 3 give
        // 1000 and 1003.
        return list.Select((s, i) => (s, i))
            .Where(x => !cfg.TryGetValue(x.s.Id, out var c) || c.Active)
            .Select(x => cfg.TryGetValue(x.s.Id, out var c)
                ? (s: x.s with
                {
                    VideoUrl = c.Video.Length > 0 ? c.Video : x.s.VideoUrl,
                    Summary = c.Summary.Length > 0 ? c.Summary : x.s.Summary,
                }, x.i, ord: c.Order ?? 1000 + x.i)
                : (s: x.s, x.i, ord: 1000 + x.i))
            .OrderBy(t => t.ord)
            .ThenBy(t => cats.IndexOf(t.s.Category))
            .ThenBy(t => t.i)
            .Select(t => t.s)
            .ToList();
    }
}

public sealed record FreeScriptDownload(bool Ok, string Path, string Message);

// Aba Scripts: a lista gratuita sai do site (scripts.json), o zip baixa de la
// (/packs/) e a pagina (/scripts/) abre no navegador.
public sealed class FreeScriptsService
{
    private readonly string _cacheFile;
    private readonly string _configFile;   // scripts-config.json (override do app)
    private readonly string _downloadsDir;
    private readonly Func<string, Task<string>> _fetchText;
    private readonly Func<string, Task<byte[]>> _fetchBytes;

    /// <summary>
    /// This is a plain flag, not a lock: it stops re-entry from the same flow but does not stop two
    /// threads that race.
    /// </summary>
    private bool _refreshing;

    public static FreeScriptsService Shared { get; set; } = new();

    public static bool AutoRefresh = true;

    // Config do app (ativo/ordem/video/resumo), lida do cache e refeita pela rede.
    // Ausente = override vazio = a lista segue a do site.
    private Dictionary<string, FreeScriptOverride>? _config;

    public IReadOnlyList<FreeScript> Scripts { get; private set; }
    public event Action? Changed;
    private IReadOnlyList<FreeScript> _baseList = Array.Empty<FreeScript>();

    public FreeScriptsService(string? cacheFile = null, Func<string, Task<string>>? fetchText = null, Func<string, Task<byte[]>>? fetchBytes = null, string? downloadsDir = null)
    {
        _cacheFile = cacheFile ?? Path.Combine(SolritraInfo.ProgramDataDir, "free-scripts.json");
        // The config cache sits next to the list cache. For example, "free-scripts.json" gives
        // "free-scripts-config.json".
        _configFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_cacheFile))!,
                                   Path.GetFileNameWithoutExtension(_cacheFile) + "-config.json");
        _downloadsDir = downloadsDir ?? DownloadsFolder();
        _fetchText = fetchText ?? FetchTextHttp;
        _fetchBytes = fetchBytes ?? FetchBytesHttp;
        LoadCache();
        // Scripts is filled from the cache before any network call, so the first screen works
        // offline and is empty only when there is no cache.
        Scripts = FreeScriptConfig.Apply(_baseList, _config);
    }

    // Lista e override do cache local. Ausente/corrompido = ignora o registro
    // e a lista segue a do site.
    private void LoadCache()
    {
        try
        {
            if (File.Exists(_cacheFile))
                _baseList = FreeScriptList.Parse(File.ReadAllText(_cacheFile));
        }
        catch { /* cache corrompido some na primeira rede */ }
        try
        {
            if (File.Exists(_configFile))
                _config = FreeScriptConfig.Parse(File.ReadAllText(_configFile));
        }
        catch { /* idem */ }
    }

    /// <summary>
    /// Quem responde pelo site dos scripts (SOLRITRA_SCRIPTS_SITE, ex.: http://127.0.0.1:8787 para o
    /// stand-in); vazio = o próprio site. Só muda de onde se baixa: os links e o SHA-256 são conferidos igual.
    /// </summary>
    public static string SiteOrigin = Environment.GetEnvironmentVariable("SOLRITRA_SCRIPTS_SITE") ?? "";

    private static string Fetchable(string url) => SiteOrigin.Length > 0
        ? url.Replace("https://" + FreeScriptList.SiteHost, SiteOrigin.TrimEnd('/')) : url;

    private static async Task<string> FetchTextHttp(string url)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        return await http.GetStringAsync(Fetchable(url)).ConfigureAwait(false);
    }

    private static async Task<byte[]> FetchBytesHttp(string url)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        return await http.GetByteArrayAsync(Fetchable(url)).ConfigureAwait(false);
    }

    // Busca a lista ao vivo, refaz o cache e avisa a UI so se mudou. Falha de
    // rede e JSON torto so ignoram: a lista da 1a tela continua.
    public async Task<bool> RefreshAsync()
    {
        // With the fake server on, this never reaches the network, and Scripts stays as it came
        // from the cache.
        if (_refreshing || LicenseConfig.UseFakeServer) return false;
        _refreshing = true;
        try
        {
            string? body = null, cfgBody = null;
            try { body = await _fetchText(FreeScriptList.ListUrl).ConfigureAwait(false); }
            catch { /* sem internet agora: segue com o que ja tinha */ }
            try { cfgBody = await _fetchText(LicenseConfig.ApiBaseUrl.TrimEnd('/') + "/scripts-config").ConfigureAwait(false); }
            catch { /* sem config: a lista do site manda */ }
            var base2 = FreeScriptList.Parse(body);
            var cfg = FreeScriptConfig.Parse(cfgBody);
            // A list and a config are each kept separately, so a good config can still come in
            // alongside a list that failed, and the reverse.
            if (base2.Count == 0 && cfg == null) return false;  // nada aproveitavel: mantem a primeira tela
            if (base2.Count > 0) _baseList = base2;
            if (cfg != null) _config = cfg;
            var applied = FreeScriptConfig.Apply(_baseList, _config);
            // This compares records by value, so Changed fires only when an entry really differs
            // or the order changed.
            var mudou = !applied.SequenceEqual(Scripts);
            Scripts = applied;                                  // troca a lista numa so atribuicao
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cacheFile))!);
                // Only text that parsed into a non-empty list or a valid config is written, so the
                // cache never holds text that failed to parse.
                if (base2.Count > 0) File.WriteAllText(_cacheFile, body!);
                if (cfg != null) File.WriteAllText(_configFile, cfgBody!);
            }
            catch { /* cache marrom some na proxima */ }
            // Changed fires outside any UI thread, because ConfigureAwait(false) is used above.
            if (mudou) Changed?.Invoke();
            return mudou;
        }
        catch { return false; }
        finally { _refreshing = false; }
    }

    // Pagina do script e video abrem no navegador (Shell), a cargo do Launcher.
    public static Action<string> Launcher = url =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    public bool Open(string? url, out string error)
    {
        error = "";
        // An empty URL is how SiteUrl and VideoUrl mark a rejected link, so it shows "not
        // available" and does not try to open anything.
        if (string.IsNullOrEmpty(url))
        {
            error = "Esse link ainda não está disponível.";
            return false;
        }
        try
        {
            Launcher(url);
            return true;
        }
        catch (Exception ex)
        {
            error = "Não consegui abrir o navegador: " + ex.Message;
            return false;
        }
    }

    // Confere o que entrega e salva .zip baixado em Downloads pelo proprio app:
    // sem empacotar no produto e sem colar caminho na mao
    public async Task<FreeScriptDownload> DownloadAsync(FreeScript s)
    {
        try
        {
            // The URL and zip name are checked again here, since the FreeScript passed in may not
            // come from Parse.
            if (FreeScriptList.SiteUrl(s.ZipUrl, "/packs/").Length == 0
                || !Regex.IsMatch(s.ZipName, @"^[A-Za-z0-9][A-Za-z0-9._-]{1,80}\.zip$"))
                return new FreeScriptDownload(false, "", "O endereço desse script não é confiável. Abra a página dele pelo botão Ver detalhes.");

            byte[]? bytes;
            try { bytes = await _fetchBytes(s.ZipUrl).ConfigureAwait(false); }
            catch { return new FreeScriptDownload(false, "", "Não consegui baixar. Confira a internet e tente de novo."); }
            if (bytes == null || bytes.Length == 0)
                return new FreeScriptDownload(false, "", "O download veio vazio. Tente de novo em instantes.");
            // This is the same 50,000,000 limit Parse uses for the listed size.
            if (bytes.Length > 50_000_000)
                return new FreeScriptDownload(false, "", "O arquivo veio maior do que o esperado e foi descartado.");
            // Nothing is written to disk until the hash matches, so a failed check leaves no file
            // behind.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(s.Sha256, StringComparison.OrdinalIgnoreCase))
                return new FreeScriptDownload(false, "", "O arquivo baixado não bate com o código de conferência (SHA-256) da lista, então não foi salvo. A lista pode estar desatualizada: abra a aba de novo e tente outra vez.");

            Directory.CreateDirectory(_downloadsDir);
            // An existing file is never overwritten; a new name is picked beside it.
            var path = UniquePath(_downloadsDir, s.ZipName);
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return new FreeScriptDownload(true, path, "Salvo em " + path);
        }
        catch (Exception ex) { return new FreeScriptDownload(false, "", "Não consegui salvar o arquivo: " + ex.Message); }
    }

    // Mostrar na pasta fica a cargo do Revealer
    public bool Reveal(string path)
    {
        try
        {
            Revealer(path);
            return true;
        }
        catch { return false; }
    }

    public static Action<string> Revealer = path =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });

    private static string UniquePath(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        if (!File.Exists(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var i = 2; i < 1000; i++)
        {
            // For example, "a.zip" becomes "a (2).zip", then "a (3).zip", up to "a (999).zip".
            path = Path.Combine(dir, stem + " (" + i + ")" + ext);
            if (!File.Exists(path)) return path;
        }
        // After 998 names are taken, 6 hex characters from a GUID make the name unique.
        return Path.Combine(dir, stem + " (" + Guid.NewGuid().ToString("N")[..6] + ")" + ext);
    }

    // Known-folder "Downloads" via shell32, com fallback literal.
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken, out nint ppszPath);
    // {374DE290-123F-4565-9164-39C4925E467B}
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    public static string DownloadsFolder()
    {
        try
        {
            if (OperatingSystem.IsWindows() &&
                SHGetKnownFolderPath(DownloadsId, 0, nint.Zero, out var ptr) == 0)
            {
                try
                {
                    var p = Marshal.PtrToStringUni(ptr);
                    if (!string.IsNullOrWhiteSpace(p)) return p;
                }
                finally { Marshal.FreeCoTaskMem(ptr); }
            }
        }
        catch { }
        // This is used off Windows, when the shell call fails, or when the path comes back empty.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
