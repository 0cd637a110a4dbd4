/*
 * Streams the installer into a fixed file name in the temp folder, overwriting any earlier copy,
 * and returns that path.
 */
using System.IO;
using System.Net.Http;

namespace ObvoTor.SuperPack.Core.Updates;

/// <summary>Baixa o instalador da versão nova para a pasta temporária, com progresso (0..1).</summary>
public static class SetupDownload
{
    public static async Task<string> DownloadAsync(string url, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var file = Path.Combine(Path.GetTempPath(), "SuperPack-Setup.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead returns once the headers arrive, so the body is copied in chunks
        // instead of being held whole.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? 0;
        using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // The file is closed here, before its path is returned to be run.
        using (var dst = File.Create(file))
        {
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                done += n;
                // Reported only when the server sends a length. For example, 40960 of 163840 bytes
                // gives 0.25.
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        return file;
    }
}
