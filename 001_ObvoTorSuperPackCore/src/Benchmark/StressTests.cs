namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>The technician's stress test: the parts the customer complains about, under load.</summary>
public static class StressTests
{
    /// <summary>
    /// The order here is the order the parts run in.
    /// </summary>
    public static List<IStressWorkload> DefaultWorkloads() =>
    [
        new CpuStressWorkload(),
        new GpuStressWorkload(),
        new VramStressWorkload(),
        new RamStressWorkload(),
        new DiskStressWorkload()
    ];

    /// <summary>Seconds per component; "quick" totals about two minutes, "full" about four.</summary>
    public static Dictionary<StressPart, int> Durations(bool full) => full
        ? new Dictionary<StressPart, int>
          { { StressPart.Cpu, 60 }, { StressPart.Gpu, 60 }, { StressPart.Vram, 40 }, { StressPart.Ram, 40 }, { StressPart.Disk, 60 } }
        : new Dictionary<StressPart, int>
          { { StressPart.Cpu, 30 }, { StressPart.Gpu, 30 }, { StressPart.Vram, 20 }, { StressPart.Ram, 20 }, { StressPart.Disk, 30 } };

    public static StressRunner CreateRunner() =>
        new(DefaultWorkloads(), () => new LhmSensorSource(null));
}
