using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>O resultado do download + conferência + extração: Ok (o ffmpeg.exe instalado) ou Error (a mensagem da tela).</summary>
public sealed class FfmpegInstallResult
{
    public bool Ok { get; init; }
    /// <summary>A mensagem da tela; null quando deu certo.</summary>
    public string? Error { get; init; }
    /// <summary>O caminho do ffmpeg.exe instalado (quando deu certo); null se não.</summary>
    public string? ExePath { get; init; }
}

/// <summary>O download do FFmpeg (build essentials do Gyan Doshi): baixa o zip, confere o SHA256 e extrai o ffmpeg.exe, com o LICENSE e o README, para a pasta de instalação.</summary>
public sealed class FfmpegInstaller
{
    private readonly HttpClient _http;
    private readonly string _destDir;
    private readonly string _url;
    /// <summary>O SHA256 esperado do zip, em hex minúsculo.</summary>
    private readonly string _sha;

    /// <param name="http">Um HttpClient pronto; null cria um sem timeout (o arquivo é grande).</param>
    /// <param name="destDir">A pasta onde fica o ffmpeg.exe; null usa FfmpegTools.InstallDir.</param>
    /// <param name="url">O endereço do zip; null usa o da versão 9.0.2.</param>
    /// <param name="sha256">O SHA256 esperado do zip; null usa o da versão 9.0.2.</param>
    public FfmpegInstaller(HttpClient? http = null, string? destDir = null, string? url = null, string? sha256 = null)
    {
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _destDir = destDir ?? FfmpegTools.InstallDir;
        _url = url ?? "https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip";
        _sha = (sha256 ?? "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba").ToLowerInvariant();
    }

    /// <summary>Baixa, confere, extrai o ffmpeg.exe pro destino e escreve o LEIA-ME. Não lança: erro e cancelamento voltam em Error.</summary>
    public async Task<FfmpegInstallResult> InstallAsync(
        IProgress<(string Status, double Fraction)>? progress,
        CancellationToken ct)
    {
        // A random suffix keeps parallel or leftover downloads from clashing on the same temp
        // name.
        string tmp = Path.Combine(Path.GetTempPath(), "solritra-ffmpeg-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        try
        {
            progress?.Report(("Baixando o gravador…", 0));
            // ResponseHeadersRead streams the body instead of buffering the whole zip in memory,
            // which is why the copy loop below exists.
            using var resp = await _http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                return new FfmpegInstallResult { Error = "O download falhou (" + (int)resp.StatusCode + ")." };
            // Without a Content-Length header the fixed size is used only to scale the progress
            // bar; the hash still checks the real file.
            long total = resp.Content.Headers.ContentLength ?? 114_768_076;

            using (var src = await resp.Content.ReadAsStreamAsync(ct))
            using (var dst = File.Create(tmp))
            {
                var buf = new byte[128 * 1024];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                    // Download fills 0 to 0.9 of the bar, capped in case the real size exceeds the
                    // expected total; hashing and extraction use the rest.
                    progress?.Report(("Baixando o gravador…", Math.Min(0.9, (double)got / total * 0.9)));
                }
            }

            progress?.Report(("Conferindo o arquivo…", 0.92));
            string actual;
            // The hash is taken from the file on disk after the write stream is closed, so it
            // covers exactly the bytes that will be extracted.
            using (var f = File.OpenRead(tmp))
            {
                byte[] hash = await SHA256.HashDataAsync(f, ct);
                actual = Convert.ToHexString(hash).ToLowerInvariant();
            }
            // Both sides are lowercase hex, so a plain ordinal compare is enough; nothing is
            // written to the destination before this check passes.
            if (actual != _sha)
                return new FfmpegInstallResult { Error = "O arquivo baixado não é o esperado (o hash não confere). Nada foi instalado." };

            progress?.Report(("Instalando…", 0.95));
            Directory.CreateDirectory(_destDir);
            string? found = null;
            using (var zip = ZipFile.OpenRead(tmp))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Entry names may use backslashes; normalizing to '/' lets the exe and
                    // root-level checks work either way.
                    string name = e.FullName.Replace('\\', '/');
                    string fileName = Path.GetFileName(name);
                    bool isExe = name.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase);
                    // Exactly one '/' means the file sits directly in the zip's top folder, e.g.
                    // "ffmpeg-9.0.2-essentials_build/LICENSE".
                    bool isLicense = name.Count(c => c == '/') == 1 &&
                        (fileName.Equals("LICENSE", StringComparison.OrdinalIgnoreCase) ||
                         fileName.Equals("README.txt", StringComparison.OrdinalIgnoreCase));
                    if (isExe || isLicense)
                    {
                        // Output names are fixed or taken from the file name only, never from the
                        // entry path; LICENSE with no extension becomes LICENSE.txt.
                        string outPath = Path.Combine(_destDir, isExe ? "ffmpeg.exe" : fileName + (fileName.Contains('.') ? "" : ".txt"));
                        e.ExtractToFile(outPath, overwrite: true);
                        // If several entries match, the last one extracted overwrites the others
                        // and is the one reported.
                        if (isExe) found = outPath;
                    }
                }
            if (found is null)
                return new FfmpegInstallResult { Error = "O pacote baixado não tem o ffmpeg.exe." };

            File.WriteAllText(Path.Combine(_destDir, "LEIA-ME-FFmpeg.txt"),
                "FFmpeg 9.0.2 (build essentials de Gyan Doshi), usado pelo SuperPack só como programa separado, para gravar clipes." + Environment.NewLine +
                "Licença: GNU GPL v3 (texto em LICENSE.txt). O código-fonte do FFmpeg está em https://ffmpeg.org e a build em https://www.gyan.dev/ffmpeg/builds/" + Environment.NewLine +
                "Origem do download: https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip" + Environment.NewLine);

            progress?.Report(("Pronto", 1));
            return new FfmpegInstallResult { Ok = true, ExePath = found };
        }
        catch (OperationCanceledException) { return new FfmpegInstallResult { Error = "Cancelado." }; }
        catch (Exception e) { return new FfmpegInstallResult { Error = "Não consegui baixar o gravador: " + e.Message }; }
        finally { try { File.Delete(tmp); } catch { } }
    }
}
