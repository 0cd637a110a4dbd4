namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>Uma leitura ao vivo do PC: uso, memória, temperaturas e clocks (null = sem leitura).</summary>
public sealed class LiveUsage
{
    public double Cpu { get; init; }
    public double? Gpu { get; init; }
    public double? Disk { get; init; }
    public double RamUsedMb { get; init; }
    public double RamTotalMb { get; init; }
    public double RamPercent => RamTotalMb > 0 ? RamUsedMb / RamTotalMb * 100.0 : 0;
    public double? CpuTemp { get; init; }
    public double? GpuTemp { get; init; }
    public double? CpuClockMhz { get; init; }
    public double? GpuClockMhz { get; init; }
}
