namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Uma amostra dos sensores (null = o PC não informou). T = segundos desde o início da medição.</summary>
public sealed class SensorSample
{
    public double T { get; set; }
    public double? CpuTemp { get; set; }
    public double? GpuTemp { get; set; }
    public double? CpuClock { get; set; }
    public double? GpuClock { get; set; }
    public double? CpuPower { get; set; }
    public double? GpuPower { get; set; }
    public double? CpuLoad { get; set; }
    public double? GpuLoad { get; set; }
    public double RamUsedMb { get; set; }
    public double RamAvailMb { get; set; }
    public double? VramUsedMb { get; set; }
    public double? VramTotalMb { get; set; }
    public double? DiskBusy { get; set; }
    public double? DiskLatencyMs { get; set; }
    public double? DiskMBs { get; set; }
}

/// <summary>Fonte de sensores (temperatura, clock, potência, carga, memória).</summary>
public interface ISensorSource : IDisposable
{
    SensorSample Read();
}
