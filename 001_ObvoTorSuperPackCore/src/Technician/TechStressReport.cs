/*
 * Data types that carry a stress run: one sample per instant with nullable sensor readings, a
 * progress record for screen updates, and the final report with aggregates, per-core error counts,
 * text notes and the sample series. These types hold data only and contain no logic.
 */
namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Um instante do ensaio. Os valores ficam nulos quando a máquina não os expõe.</summary>
public sealed class TechStressSample
{
    public double T { get; set; }
    public double? Temp { get; set; }     // ºC
    public double? Clock { get; set; }     // MHz
    public double? Power { get; set; }     // W
    public double? Volt { get; set; }      // V
    public double? Load { get; set; }      // %
    public double? CpuGflops { get; set; }
    public double? MemGBs { get; set; }
    public long Errors { get; set; }       // total de erros encontrados
}

/// <summary>O estado do ensaio num instante, para actualizar o ecrã.</summary>
public sealed record TechStressProgress(
    double Elapsed,
    int TotalSeconds,
    TechStressSample? Sample,
    string Status,
    IReadOnlyList<string> NewErrors);

/// <summary>Resultado de um ensaio de stress.</summary>
public sealed class TechStressReport
{
    public DateTime When { get; set; }
    public TechStressKind Kind { get; set; }
    public double ElapsedSeconds { get; set; }
    public int PlannedSeconds { get; set; }
    public TechStopReason StoppedBy { get; set; }
    public int CpuErrors { get; set; }
    public long MemoryWordErrors { get; set; }
    public long MemoryBitErrors { get; set; }
    public long MemoryTestedMb { get; set; }
    public int MemoryPasses { get; set; }
    public int? WindowsErrors { get; set; }
    /// <summary>
    /// Aggregates are nullable like the sample fields, so a reading the machine never exposes can
    /// stay absent instead of showing as zero.
    /// </summary>
    public double? TempMax { get; set; }
    public double? TempAvg { get; set; }
    public double? ClockMin { get; set; }
    public double? ClockAvg { get; set; }
    public double? ClockMax { get; set; }
    public double? PowerMax { get; set; }
    public double? PowerAvg { get; set; }
    public double? VoltMin { get; set; }
    public double? VoltMax { get; set; }
    public double? ClockDropPercent { get; set; }
    public TechVerdict Verdict { get; set; }
    /// <summary>
    /// Strings and collections start non-null, so a report with only some fields set can be read
    /// without null checks.
    /// </summary>
    public string AppVersion { get; set; } = "";
    public string Title { get; set; } = "";
    public string Setup { get; set; } = "";
    /// <summary>
    /// Has the same shape as TechCpuLoad.ErrorsByLogical: the key is the logical processor index
    /// and the value is its error count.
    /// </summary>
    public Dictionary<int, int> CoreErrors { get; set; } = new();
    public List<string> ErrorNotes { get; set; } = new();
    public List<string> WindowsErrorNotes { get; set; } = new();
    public string Headline { get; set; } = "";
    public List<string> Notes { get; set; } = new();
    public List<TechStressSample> Samples { get; set; } = new();
}
