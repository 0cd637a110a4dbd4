using LibreHardwareMonitor.Hardware;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Sensores pelo LibreHardwareMonitor: temperatura, clock, potência e carga da CPU e da GPU, memória e VRAM.</summary>
public sealed class LhmSensorSource : ISensorSource
{
    private static readonly object RamGate = new();
    private static Computer? _ram;
    private readonly Computer _computer;
    private readonly bool _own;

    /// <summary>Sem computador aberto por quem chama, abre um próprio (CPU e GPU) e o fecha no Dispose.</summary>
    public LhmSensorSource(Computer? computer)
    {
        _own = computer is null;
        _computer = computer ?? new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
        if (_own) _computer.Open();
    }

    /// <summary>RAM em uso e disponível, em MB (zero quando o sensor não responde).</summary>
    public static void ReadRam(out double usedMb, out double availMb)
    {
        usedMb = availMb = 0;
        try
        {
            lock (RamGate)
            {
                if (_ram is null) { var c = new Computer { IsMemoryEnabled = true }; c.Open(); _ram = c; }
                foreach (var hw in _ram.Hardware)
                {
                    hw.Update();
                    foreach (var s in hw.Sensors.Where(s => s.SensorType == SensorType.Data && s.Value is not null))
                        if (s.Name == "Memory Used") usedMb = s.Value!.Value * 1024.0;
                        else if (s.Name == "Memory Available") availMb = s.Value!.Value * 1024.0;
                }
            }
        }
        catch { }
    }

    public SensorSample Read()
    {
        var s = new SensorSample();
        foreach (var hw in _computer.Hardware)
        {
            try { hw.Update(); } catch { }
            bool cpu = hw.HardwareType == HardwareType.Cpu;
            if (!cpu && hw.HardwareType is not (HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)) continue;
            var all = hw.Sensors.Where(x => x.Value is { } v && !float.IsNaN(v)).ToList();
            double? Pick(SensorType t, params string[] names) =>
                names.Select(n => all.FirstOrDefault(x => x.SensorType == t && x.Name.StartsWith(n))?.Value).FirstOrDefault(v => v != null)
                ?? all.FirstOrDefault(x => x.SensorType == t)?.Value;
            if (cpu)
            {
                s.CpuTemp = Pick(SensorType.Temperature, "CPU Package", "Core (Tctl", "Core Max");
                var clocks = all.Where(x => x.SensorType == SensorType.Clock && x.Name.StartsWith("Core")).Select(x => (double)x.Value!.Value).ToList();
                s.CpuClock = clocks.Count > 0 ? clocks.Average() : null;
                s.CpuPower = Pick(SensorType.Power, "CPU Package");
                s.CpuLoad = Pick(SensorType.Load, "CPU Total");
            }
            else
            {
                s.GpuTemp = Pick(SensorType.Temperature, "GPU Core");
                s.GpuClock = Pick(SensorType.Clock, "GPU Core");
                s.GpuPower = Pick(SensorType.Power, "GPU Package", "GPU Power");
                s.GpuLoad = Pick(SensorType.Load, "GPU Core");
                s.VramUsedMb = all.FirstOrDefault(x => x.SensorType == SensorType.SmallData && x.Name == "GPU Memory Used")?.Value;
                s.VramTotalMb = all.FirstOrDefault(x => x.SensorType == SensorType.SmallData && x.Name == "GPU Memory Total")?.Value;
            }
        }
        ReadRam(out var used, out var avail);
        s.RamUsedMb = used;
        s.RamAvailMb = avail;
        return s;
    }

    public void Dispose()
    {
        if (_own) try { _computer.Close(); } catch { }
    }
}
