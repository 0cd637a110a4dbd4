using System.Net.Http;
using System.Runtime.ExceptionServices;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.Core.Payload;

/// <summary>Baixa o pacote técnico (~300 MB) do servidor e prepara os instaladores.
///
/// Integridade: o servidor publica um "codigo de conferencia" (arquivo de texto, um sha256) ao
/// lado do pacote. O download só é instalado se o sha256 do arquivo baixado bater com ele.</summary>
public sealed class TechPackService
{
    public const string PackFileName = "SuperPack-Tecnico.rmspack";
    public const string ManifestName = "tecnico.manifest";

    /// <summary>Tamanho aproximado do pacote técnico (só para a tela: "~300 MB").</summary>
    public const long ApproxBytes = 300_000_000;

    private readonly Func<HttpClient> _http;
    private readonly string _work, _dir, _url;

    /// <summary>Menor tamanho aceitável de um .rmspack real.</summary>
    private readonly long _minBytes;

    /// <param name="url">Endereço do pacote (HTTPS). O código de conferência é publicado ao lado.</param>
    /// <param name="workDir">Onde os instaladores do pacote técnico viram pasta fixa.</param>
    /// <param name="downloadDir">Onde o .rmspack cai antes de ser usado.</param>
    public TechPackService(Func<HttpClient>? http = null, string? workDir = null, string? downloadDir = null,
        string? url = null, long minBytes = 20 * 1024 * 1024)
    {
        // The default two-hour timeout covers a slow ~300 MB download; the hash request gets its
        // own 20-second limit.
        _http = http ?? (() => new HttpClient { Timeout = TimeSpan.FromHours(2) });
        _work = workDir ?? SolritraInfo.WorkDir;
        _dir = downloadDir ?? Path.Combine(SolritraInfo.ProgramDataDir, "update");
        _url = url ?? "https://downloads.example/SuperPack-Tecnico.rmspack";
        _minBytes = minBytes;
    }

    /// <summary>Já tem como funcionar sem baixar: os instaladores do pacote técnico estão prontos.</summary>
    public bool IsReady() => new ScriptInstallSteps(_work).Ready();

    /// <summary>Baixa (com progresso 0..1) e instala na pasta fixa. Nunca lança: falha vira
    /// <see cref="TechPackResult.Ok"/> falso com a mensagem para o técnico. Cancelável; reexecutável
    /// (recomeça do zero — não há continuação parcial).</summary>
    public async Task<TechPackResult> DownloadAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The download goes to a ".part" file so a finished, checked pack never shares a name with
        // a half-written one; a leftover from an earlier run is deleted first because there is no
        // resume.
        var partial = Path.Combine(_dir, PackFileName + ".part");
        try
        {
            Directory.CreateDirectory(_dir);
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            using var http = _http();
            // 1) código de conferência: publicado ao lado do pacote, com tempo-limite curto à parte.
            string? expected = await ReadHashAsync(http, ct).ConfigureAwait(false);
            // 2) o pacote em si.
            if (expected == null)
                return Fail("Não consegui o código de conferência do pacote técnico. " +
                            "Nada foi baixado. Tente de novo mais tarde.");
            // ResponseHeadersRead streams the body instead of buffering roughly 300 MB in memory.
            using var resp = await http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return Fail("Não consegui baixar o pacote técnico agora (o servidor respondeu " +
                            $"{(int)resp.StatusCode}). Tente de novo mais tarde.");
            long? declared = resp.Content.Headers.ContentLength;
            bool cut = false;
            using (var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                long total = 0, lastReport = 0;
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    total += read;
                    // Progress is reported at most every 100 ms and only when the server declared
                    // a length; without one the bar stays put until the end.
                    if (declared > 0 && Environment.TickCount64 - lastReport >= 100)
                    {
                        lastReport = Environment.TickCount64;
                        // The download is capped at 0.95 so the remaining share covers the hash
                        // check and install; for example 150 MB of 300 MB reports 0.475.
                        progress?.Report(Math.Min(0.95, 0.95 * total / declared.Value));
                    }
                }
                // A body shorter or longer than Content-Length counts as cut; with no declared
                // length this check cannot catch truncation, which the size, ZIP header and hash
                // checks still reject.
                cut = declared > 0 && total != declared.Value;
            }
            if (cut)
            {
                Cleanup(partial);
                return Fail("O download parou no meio (a internet caiu?). Tente de novo.");
            }
            var file = new FileInfo(partial);
            // These cheap checks run before hashing so an error page or a tiny file is rejected
            // without reading it all.
            if (file.Length < _minBytes || !LooksLikeZip(partial))
            {
                Cleanup(partial);
                return Fail("O arquivo baixado não parece o pacote técnico. Nada foi instalado.");
            }
            // Conferência de integridade: se não bate, apaga e nada é instalado.
            if (!string.Equals(await HashAsync(partial, ct).ConfigureAwait(false), expected, StringComparison.OrdinalIgnoreCase))
            {
                Cleanup(partial);
                return Fail("O pacote técnico veio com defeito (o código de conferência não bate). " +
                            "Nada foi instalado. Tente de novo.");
            }
            // Promove o conferido a <target>, substituindo um pacote anterior que tenha ficado na pasta.
            string target = Path.Combine(_dir, PackFileName);
            try { if (File.Exists(target)) File.Delete(target); } catch { }
            // The move happens only after the hash matches, so the fixed name never holds an
            // unchecked pack.
            File.Move(partial, target);
            try
            {
                await new PayloadInstaller(_work, ManifestName).InstallAsync(target, ct: ct).ConfigureAwait(false);
            }
            finally
            {
                // O pacote baixado não fica na pasta depois de desempacotado (ou de falhar).
                Cleanup(target);
            }
            progress?.Report(1.0);
            // Success is judged by the installers actually being present, not just by the install
            // call returning.
            return IsReady()
                ? new TechPackResult { Ok = true }
                : Fail("O pacote foi baixado, mas ainda faltam instaladores. Tente de novo.");
        }
        catch (OperationCanceledException)
        {
            Cleanup(partial);
            return Fail("Download cancelado.");
        }
        catch (Exception ex)
        {
            Cleanup(partial);
            // The exception text is cut to 140 characters so the technician's message stays short.
            return Fail("Não consegui preparar o pacote técnico: " + (ex.Message.Length > 140 ? ex.Message[..140] : ex.Message));
        }
    }

    /// <summary>Código de conferência publicado ao lado do pacote. Falha -> null: não baixa.</summary>
    private async Task<string?> ReadHashAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            // The hash file lives at the pack URL plus ".sha256"; any failure, timeout or
            // malformed content returns null and the pack is never fetched.
            using var res = await http.GetAsync(_url + ".sha256", cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            string text = (await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false)).Trim();
            // Accepts the usual "hash *name" or "hash  name" layout by taking the first token;
            // only a 64-character hex string counts as a SHA-256.
            string? token = text.Split(new[] { ' ', '\t', '\r', '\n', '*' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return token is { Length: 64 } && token.All(Uri.IsHexDigit) ? token : null;
        }
        catch { return null; }
    }

    /// <summary>Cabeçalho "PK" — um .rmspack é um ZIP.</summary>
    private static bool LooksLikeZip(string file)
    {
        // ZIP files start with the bytes "PK"; anything else is rejected.
        try { using var f = File.OpenRead(file); return f.ReadByte() == 'P' && f.ReadByte() == 'K'; }
        catch { return false; }
    }

    /// <summary>SHA-256 do arquivo (streaming — não carrega o pacote de ~300 MB em memória).</summary>
    private static async Task<string> HashAsync(string file, CancellationToken ct)
    {
        using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f, ct).ConfigureAwait(false));
    }

    private static void Cleanup(string f)
    {
        try { if (File.Exists(f)) File.Delete(f); } catch { }
    }

    private static TechPackResult Fail(string msg) => new() { Ok = false, Error = msg };
}
