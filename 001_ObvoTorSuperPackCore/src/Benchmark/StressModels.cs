/*
 * Data types for stress testing: StressProgress carries the live state of one part,
 * StressPartResult holds a finished part's measurements and notes, StressReport collects the parts
 * with an overall level and bottleneck, and StressWorkloadResult gathers a workload's raw extras
 * and notes.
 */
using System.Collections.Generic;

namespace ObvoTor.SuperPack.Core.Benchmark
{
    /// <summary>
    /// Started and Result default to false and null, so a caller can build an update from the first
    /// seven values alone.
    /// </summary>
    public sealed record StressProgress(StressPart Part, int Index, int Total, double ElapsedSeconds, int Seconds,
        double? Score, double? Temp, bool Started = false, StressPartResult? Result = null);

    public sealed class StressPartResult
    {
        public StressPart Part { get; set; }
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
        public bool Ran { get; set; }
        public StressLevel Level { get; set; }
        public double? Score { get; set; }
        public string Unit { get; set; } = "";
        public List<double> Series { get; set; } = new();
        /// <summary>
        /// Nullable measurements stay null when no value was produced, unlike Score's zero-free
        /// numeric fields.
        /// </summary>
        public double? DropPercent { get; set; }
        public double? TempMax { get; set; }
        public double? ClockStart { get; set; }
        public double? ClockEnd { get; set; }
        public double? PowerMax { get; set; }
        public bool StoppedByTemp { get; set; }
        public int Seconds { get; set; }
        public List<string> Notes { get; set; } = new();
        public Dictionary<string, double> Extras { get; set; } = new();
    }

    public sealed class StressReport
    {
        public System.DateTime When { get; set; }
        public string AppVersion { get; set; } = "";
        public List<StressPartResult> Parts { get; set; } = new();
        /// <summary>
        /// Null when no part is singled out.
        /// </summary>
        public StressPart? Bottleneck { get; set; }
        public StressLevel Level { get; set; }
        public string Headline { get; set; } = "";
        public bool Cancelled { get; set; }
    }

    /// <summary>Tek bir iş yükündeki iç sonuçların ham toplamı.</summary>
    public sealed class StressWorkloadResult
    {
        /// <summary>
        /// Ran starts true, so only a skipped workload has to set it, together with SkipReason.
        /// </summary>
        public bool Ran { get; init; } = true;
        public string SkipReason { get; init; } = "";
        /// <summary>
        /// Get-only but mutable: callers add entries to these collections rather than replacing
        /// them.
        /// </summary>
        public Dictionary<string, double> Extras { get; } = new();
        public List<string> Notes { get; } = new();
    }
}
