using System.IO;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Tudo do "Clipes": quanto guardar, como gravar, o que capturar e como avisar.</summary>
public sealed class ClipSettings
{
    public string OutputDir { get; set; } = ""; // vazio = Vídeos\SuperPack Clipes
    /// <summary>
    /// The 15–300 range is applied by Normalized, not by the setter.
    /// </summary>
    public int ClipSeconds { get; set; } = 30; public const int MinSeconds = 15, MaxSeconds = 300;
    public int Fps { get; set; } = 60;        // 30/60
    /// <summary>leve | equilibrado | alta — define a taxa de vídeo.</summary>
    public string Quality { get; set; } = "equilibrado";
    public int MaxHeight { get; set; } = 1080; // 0 = altura de origem; 720/1080/1440
    public const string SourceWindow = "janela", SourceScreen = "tela";
    public string Source { get; set; } = SourceWindow;
    /// <summary>
    /// Normalized clamps this to -1..15.
    /// </summary>
    public int MonitorIndex { get; set; } = -1;
    public bool GameAudio { get; set; } = true;
    public bool Mic { get; set; } = false;
    /// <summary>Id do dispositivo WASAPI (vazio = padrão).</summary>
    public string MicDevice { get; set; } = "";
    public HotKey ClipKey { get; set; } = new(1, 0x78);
    public HotKey RecordKey { get; set; } = new(1, 0x79);
    public bool AutoWithGame { get; set; } = true;
    public bool Preview { get; set; } = false;
    public bool Toast { get; set; } = true;
    public bool Sound { get; set; } = true;
    public string Encoder { get; set; } = "auto";

    /// <summary>Pasta "SuperPack Clipes" em Vídeos, usada quando <see cref="OutputDir"/> fica vazio.</summary>
    public static string DefaultOutputDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SuperPack Clipes");
    /// <summary>
    /// A whitespace-only value counts as empty too.
    /// </summary>
    public string ResolvedOutputDir => string.IsNullOrWhiteSpace(OutputDir) ? DefaultOutputDir : OutputDir;

    /// <summary>Põe cada valor de volta dentro do que é aceito.</summary>
    public ClipSettings Normalized()
    {
        // Changes this instance in place and returns it, so callers share the normalized object.
        ClipSeconds = Math.Clamp(ClipSeconds, MinSeconds, MaxSeconds);
        // Anything but 30 becomes 60.
        Fps = Fps == 30 ? 30 : 60;
        Quality = Quality is "leve" or "alta" ? Quality : "equilibrado";
        MaxHeight = MaxHeight is 0 or 720 or 1080 or 1440 ? MaxHeight : 1080;
        Source = Source == SourceScreen ? SourceScreen : SourceWindow;
        MonitorIndex = Math.Clamp(MonitorIndex, -1, 15);
        Encoder = Encoder is "nvenc" or "amf" or "qsv" or "cpu" ? Encoder : "auto";
        // JSON can carry null for these, so defaults are restored and later code needn't check.
        ClipKey ??= new HotKey();
        RecordKey ??= new HotKey();
        OutputDir ??= "";
        MicDevice ??= "";
        return this;
    }

    /// <summary>Taxa de vídeo pela qualidade × (altura / 1080)² × fator de fps.</summary>
    public int VideoKbps(int height)
    {
        var baseKbps = Quality switch { "leve" => 8000, "alta" => 30000, _ => 16000 };
        // A height of 0 or below counts as 1080, and the rest is clamped to 360–2160, so the
        // squared factor runs from 0.11 to 4.
        var r = Math.Clamp(height <= 0 ? 1080 : height, 360, 2160) / 1080.0;
        var fpsF = Fps == 30 ? 0.6 : 1.0; // 30 fps aceita bem um pouco menos de bits
        // Rounded to 100 kbps: "equilibrado" at 720p60 is 16000 × 0.444 = 7111 → 7100, and "leve"
        // at 1080p30 is 8000 × 0.6 = 4800.
        return (int)(Math.Round(baseKbps * r * r * fpsF / 100.0) * 100);
    }

    /// <summary>Megabytes para guardar <see cref="ClipSeconds"/> segundos na altura dada: taxa de vídeo + 160 kbps.</summary>
    public int BufferMegabytes(int height)
    {
        // kbps / 8 gives kB/s, and × seconds / 1000 gives MB: (16000 + 160) / 8 = 2020 kB/s × 30 s
        // = 60.6 → 61 MB.
        return (int)Math.Ceiling((VideoKbps(height) + 160) / 8.0 * ClipSeconds / 1000.0);
    }
}
