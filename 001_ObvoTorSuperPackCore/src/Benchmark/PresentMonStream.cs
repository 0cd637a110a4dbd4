using System.Diagnostics;
using System.Globalization;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Medição de FPS de um jogo por um tempo fixo.</summary>
public interface IFrameCapture
{
    /// <summary>Null quando o jogo não desenhou quadros suficientes no tempo pedido.</summary>
    Task<FpsResult?> CaptureAsync(string processName, int seconds, CancellationToken ct);
}

/// <summary>Os quadros do jogo pelo PresentMon (Intel): uma linha CSV por quadro apresentado, lida ao vivo.</summary>
public sealed class PresentMonStream : IFrameStream
{
    public const string SessionName = "SOLRITRA-Fps";
    private readonly string _exe;

    public PresentMonStream(string exePath) => _exe = exePath;

    public static string BuildArguments(string processName) =>
        $"--process_name \"{processName}\" --output_stdout --no_console_stats --session_name {SessionName} --stop_existing_session";

    public async Task RunAsync(string processName, Action<double, double> onFrame, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(_exe, BuildArguments(processName))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var proc = Process.Start(psi) ?? throw new FpsCaptureException("Não consegui iniciar o medidor de FPS (PresentMon).");
        ChildJob.Attach(proc);
        var err = proc.StandardError.ReadToEndAsync();
        try
        {
            var header = await proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
            if (header is null)
            {
                var text = await err.ConfigureAwait(false);
                throw new FpsCaptureException(text.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("administrator", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "O medidor de FPS precisa do SuperPack aberto como administrador."
                    : "O medidor de FPS fechou sem medir." + (text.Trim().Length > 0 ? " " + text.Trim() : ""), FpsFailure.ChainDead);
            }
            var cols = header.TrimStart('\uFEFF').Split(',').Select(c => c.Trim()).ToArray();
            int Col(params string[] names) => names.Select(n => Array.FindIndex(cols, c => c.Equals(n, StringComparison.OrdinalIgnoreCase))).Where(i => i >= 0).DefaultIfEmpty(-1).First();
            int time = Col("TimeInSeconds", "CPUStartTime"), ms = Col("MsBetweenPresents", "FrameTime");
            if (ms < 0) throw new FpsCaptureException("O medidor de FPS respondeu num formato desconhecido.");
            string? line;
            while ((line = await proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                var p = line.Split(',');
                if (p.Length != cols.Length || !double.TryParse(p[ms], NumberStyles.Float, CultureInfo.InvariantCulture, out var frame)) continue;
                double.TryParse(time >= 0 ? p[time] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out var t);
                onFrame(t, frame);
            }
        }
        finally
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
        }
    }
}

/// <summary>Medição de FPS com o PresentMon: lê os quadros do jogo pelo tempo pedido e faz as contas.</summary>
public sealed class PresentMonCapture : IFrameCapture
{
    private readonly IFrameStream _stream;

    public PresentMonCapture(string exePath) => _stream = new PresentMonStream(exePath);

    public async Task<FpsResult?> CaptureAsync(string processName, int seconds, CancellationToken ct)
    {
        var frames = new List<double>();
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        run.CancelAfter(TimeSpan.FromSeconds(seconds));
        try { await _stream.RunAsync(processName, (_, ms) => { lock (frames) frames.Add(ms); }, run.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        lock (frames) return FrameStats.FromFrameTimes(frames.ToArray(), processName);
    }
}
