namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Um achado do relatório: chave, tom, etiqueta e texto para o jogador.</summary>
public sealed record ReportFinding(string Key, ReportTone Tone, string Tag, string Text);

/// <summary>O relatório de uma sessão de jogo, montado por <see cref="SessionReportBuilder"/>: veredito, séries por
/// segundo (FPS e uso), médias, gargalo, achados e as linhas do resumo.</summary>
public sealed class SessionReport
{
    public string GameName { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime When { get; set; }
    public double Seconds { get; set; }
    public string DurationText { get; set; } = "";
    public double AvgFps { get; set; }
    public int MonitorHz { get; set; }
    public bool Estimated { get; set; }
    public string Resolution { get; set; } = "";
    public string AntiCheat { get; set; } = "";
    /// <summary>FPS de cada segundo; as séries de uso (0–100, NaN sem leitura) têm o mesmo tamanho ou ficam vazias.</summary>
    public List<float> Fps { get; set; } = new();
    public List<float> Cpu { get; set; } = new();
    public List<float> Gpu { get; set; } = new();
    public List<float> Ram { get; set; } = new();
    public List<float> Vram { get; set; } = new();
    public List<float> Disk { get; set; } = new();
    public double? AvgCpu { get; set; }
    public double? AvgGpu { get; set; }
    public double? AvgRam { get; set; }
    public double? AvgVram { get; set; }
    public double? MaxVram { get; set; }
    public double? AvgDisk { get; set; }
    public double? MaxDisk { get; set; }
    /// <summary>"GPU", "CPU", "VRAM" ou "SSD"; null sem gargalo.</summary>
    public string? Bottleneck { get; set; }
    public double BottleneckPercent { get; set; }
    public ReportTone Tone { get; set; }
    public string Tag { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<ReportFinding> Findings { get; set; } = new();
    public List<ReportRow> Rows { get; set; } = new();
    public List<SessionAlertRecord> Alerts { get; set; } = new();
    public ProcessSnapshot Processes { get; set; } = new();
}
