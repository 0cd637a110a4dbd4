/*
 * Keeps the support links (video, Discord, WhatsApp) the app opens. The constructor starts from
 * built-in defaults and replaces them with a valid cached support.json if one exists. RefreshAsync
 * fetches {ApiBaseUrl}/support, validates the reply through SupportLinks.FromJson, caches the raw
 * body and raises Changed when the links differ. The Open methods hand a link to the Launcher
 * delegate. FromJson accepts only https URLs, and for Discord and WhatsApp only on the expected
 * hosts; an unexpected field falls back to the default.
 */
using System.Diagnostics;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Licensing;

namespace ObvoTor.SuperPack.Core.Support;

/// <summary>Os links de suporte (vídeo, Discord, WhatsApp). "" = link ainda não disponível.</summary>
public sealed record SupportLinks(string Video, string Discord, string WhatsApp)
{
    /// <summary>
    /// Video starts empty, so HasVideo is false and OpenVideo reports the link as unavailable until
    /// a server reply supplies one.
    /// </summary>
    public static readonly SupportLinks Default = new("",
        "https://discord.gg/DISCORD_INVITE_ID",
        "https://wa.me/WHATSAPP_NUMBER?text=" + Uri.EscapeDataString("Olá! Preciso de ajuda com o SuperPack Ultimate."));

    public bool HasVideo => Video.Length > 0;

    /// <summary>Só https absoluto, sem usuário:senha, sem espaço ou controle e até 500 caracteres; senão "".</summary>
    public static string CleanUrl(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s!.Trim();
        if (s.Length > 500 || s.Any(char.IsWhiteSpace) || s.Any(char.IsControl)) return "";
        // AbsoluteUri returns the normalized form, such as a lower-cased host. An http URL, a
        // relative URL or one with user info gives "".
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0
            ? u.AbsoluteUri : "";
    }

    /// <summary>JSON do servidor (/support) → links; o que vier torto fica com o padrão.</summary>
    public static SupportLinks? FromJson(string? json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json!);
            var root = doc.RootElement;
            // The body must be an object with "ok": true. Anything else, including "ok": "true" as
            // a string or a non-object root, yields null, so callers keep their current links.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            string Get(string name, params string[] hosts)
            {
                var url = CleanUrl(root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null);
                return url.Length > 0 && hosts.Contains(new Uri(url).Host.ToLowerInvariant()) ? url : "";
            }
            // The video link is checked by FreeScriptList.VideoUrl, not by the host list used for
            // the other two links.
            var video = FreeScriptList.VideoUrl(root.TryGetProperty("video", out var vv) && vv.ValueKind == JsonValueKind.String ? vv.GetString() : null);
            var discord = Get("discord", "discord.gg", "discord.com");
            var whats = Get("whatsapp", "wa.me", "api.whatsapp.com");
            // An empty or rejected Discord or WhatsApp field falls back to the default, while the
            // video keeps whatever VideoUrl returned.
            return new SupportLinks(video, discord.Length > 0 ? discord : Default.Discord, whats.Length > 0 ? whats : Default.WhatsApp);
        }
        catch { return null; }
    }
}

/// <summary>
/// Abre os canais de suporte no navegador. Os links vêm do servidor ({ApiBaseUrl}/support) e
/// ficam guardados em support.json; sem rede, valem os guardados ou os padrão.
/// </summary>
public sealed class SupportService
{
    public static SupportService Shared { get; set; } = new();
    public static bool AutoRefresh = true;

    /// <summary>Como o link é aberto (navegador padrão). Os testes trocam.</summary>
    public static Action<string> Launcher = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private readonly string _cacheFile;
    private readonly Func<string, Task<string>> _fetch;
    private bool _refreshing;

    public SupportLinks Current { get; private set; } = SupportLinks.Default;
    public event Action? Changed;

    public SupportService(string? cacheFile = null, Func<string, Task<string>>? fetch = null)
    {
        _cacheFile = cacheFile ?? Path.Combine(SolritraInfo.ProgramDataDir, "support.json");
        _fetch = fetch ?? (async url =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            return await http.GetStringAsync(url).ConfigureAwait(false);
        });
        // A cached file replaces the defaults only when FromJson accepts it; a rejected or
        // unreadable cache leaves Current at the defaults.
        try { Current = File.Exists(_cacheFile) ? SupportLinks.FromJson(File.ReadAllText(_cacheFile)) ?? Current : Current; }
        catch { /* cache torto: ficam os padrão */ }
    }

    public bool OpenVideo(out string error) => Open(Current.Video, out error);
    public bool OpenDiscord(out string error) => Open(Current.Discord, out error);
    public bool OpenWhatsApp(out string error) => Open(Current.WhatsApp, out error);

    public bool Open(string? url, out string error)
    {
        error = "";
        // Null or empty means the link is not yet available, and the launcher is not called.
        if (string.IsNullOrEmpty(url)) { error = "Esse link ainda não está disponível."; return false; }
        try { Launcher(url!); return true; }
        catch (Exception ex) { error = "Não consegui abrir o navegador: " + ex.Message; return false; }
    }

    public async Task<bool> RefreshAsync()
    {
        // Returns false at once, without fetching, while another refresh is still running or when
        // the fake licensing server is in use.
        if (_refreshing || LicenseConfig.UseFakeServer) return false;
        _refreshing = true;
        try
        {
            // A timeout (6 s in the default fetch), a network error or any exception returns false
            // and leaves Current unchanged.
            var body = await _fetch(LicenseConfig.ApiBaseUrl.TrimEnd('/') + "/support").ConfigureAwait(false);
            if (SupportLinks.FromJson(body) is not { } fresh) return false;
            // Record equality compares the three URLs by value, so an identical reply reports no
            // change and does not raise Changed.
            var changed = fresh != Current;
            Current = fresh;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cacheFile))!);
                // The raw body is cached, not the cleaned links, so the constructor runs the same
                // validation again on the next start.
                File.WriteAllText(_cacheFile, body);
            }
            catch { /* cache é detalhe */ }
            // Changed fires after the cache write. Because of ConfigureAwait(false), it may run on
            // a thread-pool thread.
            if (changed) Changed?.Invoke();
            return changed;
        }
        catch { return false; }
        finally { _refreshing = false; }
    }
}
