using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// One scene of the 3D test: the frame times (ms), with the time of each
/// frame, plus whether the device was lost and how the card held up over the run.
/// </summary>
public sealed class SceneResult
{
    public string Adapter { get; set; } = "";
    public string Resolution { get; set; } = "1920x1080";
    /// <summary>Weight of the run (Leve/Média/Pesada).</summary>
    public string Weight { get; set; } = "Média";
    public DateTime WhenLocal { get; set; }
    public int DurationSeconds { get; set; }

    public int Frames { get; set; }
    public double AvgFps { get; set; }
    public double Low1Fps { get; set; }
    public double MedianMs { get; set; }
    public double WorstMs { get; set; }
    public int Stutters { get; set; }

    /// <summary>Checks that came back with an error, out of all checks made.</summary>
    public int Artifacts { get; set; }
    public int ArtifactChecks { get; set; }
    /// <summary>True when the driver reset the GPU.</summary>
    public bool DeviceLost { get; set; }
    /// <summary>% the pace fell from the start of the run to the end (heat building up).</summary>
    public double DropPercent { get; set; }

    public double? MaxCpuTemp { get; set; }
    public double? MaxGpuTemp { get; set; }
    public int Score { get; set; }
    public SceneVerdict Verdict { get; set; }
    public string? Note { get; set; }

    /// <summary>Frames drawn in each second of the run — the curve that shows stuttering.</summary>
    public List<double> FpsPerSecond { get; set; } = new();

    public string VerdictText => Verdict switch { SceneVerdict.Stable => "Estável", SceneVerdict.Attention => "Atenção", _ => "Instável" };

    public static SceneResult Compute(IReadOnlyList<double> frameMs, IReadOnlyList<double> frameAtSeconds, int durationSeconds,
        int artifacts, int artifactChecks, bool deviceLost)
    {
        var r = new SceneResult { DurationSeconds = durationSeconds, Frames = frameMs.Count, Artifacts = artifacts,
            ArtifactChecks = artifactChecks, DeviceLost = deviceLost, WhenLocal = DateTime.Now };

        // With no frames there is nothing to average or sort, so the run is unstable and the
        // scores stay zero.
        if (frameMs.Count == 0)
        {
            r.Verdict = SceneVerdict.Unstable;
            r.Note = deviceLost
                ? "O driver da placa de vídeo reiniciou durante o teste."
                : "Nenhum quadro foi desenhado.";
            return r;
        }

        // Average over the whole run: frames divided by the total time they took.
        var totalSec = frameMs.Sum() / 1000d;
        r.AvgFps = totalSec > 0 ? frameMs.Count / totalSec : 0;

        var sorted = frameMs.OrderBy(x => x).ToArray();
        r.MedianMs = sorted[sorted.Length / 2];
        r.WorstMs = sorted[^1];
        // The 1% low uses the slowest hundredth of frames, but at least one frame, so runs under
        // 100 frames take the single worst frame: 250 frames gives a tail of 2.
        var tail = Math.Max(1, sorted.Length / 100);
        var tailMs = sorted.Skip(sorted.Length - tail).Average();
        r.Low1Fps = tailMs > 0 ? 1000d / tailMs : 0;
        // A stutter must exceed both 2.5 times the median and 25 ms; with a 10 ms median a 24 ms
        // frame doesn't count, which keeps fast cards from flagging small spikes.
        r.Stutters = sorted.Count(x => x > r.MedianMs * 2.5 && x > 25);

        // FPS each second: the card that sags, or that crashes, shows there.
        var secs = Math.Max(1, durationSeconds);
        var perSecond = new double[secs];
        for (var i = 0; i < frameMs.Count; i++)
        {
            // Clamp keeps frames stamped before zero or after the last second inside the array, so
            // a late timestamp counts toward the final second instead of throwing.
            var s = (int)Math.Clamp(frameAtSeconds[i], 0, secs - 1);
            perSecond[s]++;
        }
        r.FpsPerSecond = perSecond.ToList();

        // How much the pace fell from the start to the end: a card heating up slows down after a while.
        // Compared on the first and last 20% of the seconds.
        if (secs >= 6)
        {
            // At least two seconds on each edge; a 30-second run compares seconds 0–5 against
            // 24–29.
            var edge = Math.Max(2, secs / 5);
            var firstAvg = perSecond.Take(edge).Average();
            var lastAvg = perSecond.Skip(secs - edge).Average();
            // Only a fall counts: a run that speeds up gives 0, never a negative drop. Example: 60
            // then 51 FPS gives 15%.
            r.DropPercent = firstAvg > 0 ? Math.Max(0, (firstAvg - lastAvg) / firstAvg * 100d) : 0;
        }

        // Weighted 60/40 toward the average, times ten: 100 average and 50 low gives 800.
        r.Score = (int)Math.Round((r.AvgFps * 0.6 + r.Low1Fps * 0.4) * 10);
        // A reset or any failed check makes the run unstable whatever the pace; otherwise allowed
        // stutters grow with length, at least 3, or one per 200 frames.
        r.Verdict = !deviceLost && artifacts <= 0
            ? (r.Stutters <= Math.Max(3, frameMs.Count / 200) && r.DropPercent < 12
                ? SceneVerdict.Stable
                : SceneVerdict.Attention)
            : SceneVerdict.Unstable;

        // Only the first matching cause becomes the note, in order of severity; a stable run with
        // no stutters has no note.
        if (deviceLost)
            r.Note = "O driver da placa de vídeo reiniciou durante o teste.";
        else if (artifacts > 0)
            r.Note = $"{artifacts} de {artifactChecks} conferências voltaram com erro: a placa pode estar instável (overclock, memória de vídeo ou temperatura).";
        else if (r.DropPercent >= 12)
            r.Note = $"O FPS caiu {r.DropPercent:0}% do começo para o fim: algo está segurando o desempenho com o calor.";
        else if (r.Stutters > 0)
            r.Note = $"{r.Stutters} travadas durante o teste.";

        return r;
    }
}

/// <summary>Resolution and weight of a 3D run — what the operator may choose.</summary>
public sealed record SceneOptions(int Width = 1920, int Height = 1080, SceneWeight Weight = SceneWeight.Medium)
{
    public static readonly SceneOptions Default = new();

    public string ResolutionText => $"{Width}x{Height}";
    /// <summary>
    /// A size outside the list gives a default tuple whose label is null, so it falls back to the
    /// plain "WxH" text.
    /// </summary>
    public string ResolutionLabel => Resolutions.FirstOrDefault(r => r.W == Width && r.H == Height).Label ?? ResolutionText;
    public string WeightLabel => WeightName(Weight);

    /// <summary>Resolutions on offer.</summary>
    public static readonly (string Label, int W, int H)[] Resolutions =
    {
        ("720p", 1280, 720), ("1080p", 1920, 1080), ("1440p", 2560, 1440),
    };

    public static string WeightName(SceneWeight w) => w switch
    {
        SceneWeight.Light => "Leve",
        SceneWeight.Heavy => "Pesada",
        _ => "Média",
    };

    /// <summary>One-line summary: "1080p, média".</summary>
    public string Describe() => $"{ResolutionLabel}, {WeightLabel.ToLowerInvariant()}";
}
