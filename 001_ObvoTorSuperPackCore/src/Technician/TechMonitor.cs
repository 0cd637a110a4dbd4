using System.Globalization;
using LibreHardwareMonitor.Hardware;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// One row of the technician monitor — a sensor with everything needed to display and
/// sort it.
/// </summary>
public sealed record TechReading(
    string Id, TechPart Part, string Group, string Category,
    string Name, string Unit, double Value);

/// <summary>
/// Mutable per-sensor accumulator used by the monitor UI. Tracks running min / max /
/// average alongside the streaming value.
/// </summary>
public sealed class TechSensor
{
    public string Id { get; init; } = "";
    public TechPart Part { get; init; }
    public string Group { get; init; } = "";
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";

    public double Value { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Sum { get; set; }
    public long Count { get; set; }
    /// <summary>
    /// With no samples yet the average falls back to the live value instead of dividing by zero.
    /// </summary>
    public double Avg => Count > 0 ? Sum / Count : Value;

    /// <summary>
    /// A shallow copy is enough because every field is a string or a number.
    /// </summary>
    public TechSensor Clone() => (TechSensor)MemberwiseClone();

    public void Add(double v)
    {
        // The first sample seeds both Min and Max; otherwise a zero from the default fields would
        // stay as the minimum for positive readings.
        if (Count == 0) { Min = Max = v; }
        else { if (v < Min) Min = v; if (v > Max) Max = v; }
        Value = v; Sum += v; Count++;
    }

    /// <summary>Reset the running min/max/avg window back to the current value.</summary>
    public void ResetStats() { Min = Max = Value; Sum = Value; Count = 1; }

    public static string Format(double v, string unit)
    {
        // Brazilian culture gives a decimal comma: 3.3 V formats as "3,300 V".
        var ci = CultureInfo.GetCultureInfo("pt-BR");
        return unit switch
        {
            "°C" => v.ToString("0.0", ci) + " °C",
            "V" => v.ToString("0.000", ci) + " V",
            "A" => v.ToString("0.000", ci) + " A",
            "W" => v.ToString("0.000", ci) + " W",
            "MHz" => v.ToString("0.0", ci) + " MHz",
            "%" => v.ToString("0.0", ci) + " %",
            "RPM" => v.ToString("0", ci) + " RPM",
            "MB" => v.ToString("0", ci) + " MB",
            "GB" => v.ToString("0.0", ci) + " GB",
            "MB/s" => v.ToString("0.0", ci) + " MB/s",
            "" => v.ToString("0.###", ci),
            _ => v.ToString("0.##", ci) + " " + unit,
        };
    }
}

/// <summary>
/// Fixed snapshot of the key CPU / GPU telemetry taken by clicking Freeze — the numbers
/// a technician reports verbally, held still so they can be read without chasing values.
/// </summary>
public sealed class TechSummary
{
    public string CpuName { get; set; } = "";
    public string GpuName { get; set; } = "";
    public double? CpuTemp, CpuVolt, CpuPower, CpuLoad, CpuClock;
    public double? GpuTemp, GpuVolt, GpuPower, GpuLoad, GpuClock, GpuMemoryMb;
    public double? RamLoad, RamUsedMb, RamTemp;
}

/// <summary>
/// Reads <b>every</b> sensor LibreHardwareMonitor knows about, grouped by hardware, plus
/// the RAM use Windows reports.
/// </summary>
public sealed class LhmTechSource : ITechSensorSource, IDisposable
{
    // Memory off and storage on by default. Override:
    //   SOLRITRA_TECH_LHM=cpu,gpu,board,mem,disk,ctrl
    private Computer? _computer;

    private const bool DefaultMemory = false;
    private const bool DefaultStorage = true;

    private void Open()
    {
        // The hardware is opened only once, on first read; the variable is read at that moment,
        // and later changes take effect only after Dispose.
        if (_computer is not null) return;
        // An empty or unset variable leaves the list empty, so every group uses its default below.
        string[] only = (Environment.GetEnvironmentVariable("SOLRITRA_TECH_LHM") ?? "")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Once any name is listed, every group not named is turned off, including those that
        // default to on.
        bool On(string n, bool def) => only.Length > 0 ? only.Contains(n) : def;

        var c = new Computer
        {
            IsCpuEnabled = On("cpu", true),
            IsGpuEnabled = On("gpu", true),
            IsMotherboardEnabled = On("board", true),
            IsMemoryEnabled = On("mem", DefaultMemory),
            IsStorageEnabled = On("disk", DefaultStorage),
            IsControllerEnabled = On("ctrl", true),
            IsNetworkEnabled = false,
            IsBatteryEnabled = false,
        };
        c.Open();
        _computer = c;
    }

    /// <summary>User-facing group + unit for a sensor type.</summary>
    private static (string Category, string Unit) Describe(SensorType t) => t switch
    {
        SensorType.Temperature => ("Temperaturas", "°C"),
        SensorType.Voltage => ("Tensões", "V"),
        SensorType.Current => ("Corrente", "A"),
        SensorType.Power => ("Potência", "W"),
        SensorType.Clock => ("Clocks", "MHz"),
        SensorType.Load => ("Carga", "%"),
        SensorType.Fan => ("Ventoinhas", "RPM"),
        SensorType.Control => ("Controle de ventoinhas", "%"),
        SensorType.Level => ("Nível", "%"),
        SensorType.Factor => ("Fatores", ""),
        SensorType.Data => ("Dados", "GB"),
        SensorType.SmallData => ("Dados", "MB"),
        SensorType.Throughput => ("Dados", "MB/s"),
        SensorType.Flow => ("Fluxo", "L/h"),
        SensorType.Frequency => ("Clocks", "Hz"),
        SensorType.Energy => ("Potência", "mWh"),
        _ => ("Outros", ""),
    };

    private static TechPart PartOf(HardwareType t) => t switch
    {
        HardwareType.Cpu => TechPart.Cpu,
        HardwareType.Memory => TechPart.Memory,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => TechPart.Gpu,
        HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.Cooler or
            HardwareType.EmbeddedController or HardwareType.Psu => TechPart.Board,
        HardwareType.Storage => TechPart.Storage,
        _ => TechPart.Other,
    };

    private static string GroupName(IHardware hw, string? parent)
    {
        string kind = hw.HardwareType switch
        {
            HardwareType.Cpu => "CPU: ",
            HardwareType.Memory => "Memória: ",
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => "GPU: ",
            HardwareType.Motherboard => "Placa-mãe: ",
            HardwareType.SuperIO => "Sensores da placa: ",
            HardwareType.Storage => "Disco: ",
            HardwareType.Cooler => "Cooler: ",
            HardwareType.Psu => "Fonte: ",
            HardwareType.EmbeddedController => "Controlador da placa: ",
            _ => "",
        };
        // Keep the device name — it is how a technician picks the card or drive apart in
        // a multi-GPU or multi-disk machine.
        return kind + hw.Name;
    }

    public IReadOnlyList<TechReading> Read()
    {
        Open();
        var list = new List<TechReading>();
        foreach (IHardware hw in _computer!.Hardware) Visit(hw, null, list);
        AddWindowsMemory(list);
        return list;
    }

    /// <summary>
    /// Total RAM in use and available, as Windows reports it: load, used and available.
    /// </summary>
    private static void AddWindowsMemory(List<TechReading> list)
    {
        LhmSensorSource.ReadRam(out double usedMb, out double availableMb);
        // Total is derived as used plus available; if Windows returns nothing, no RAM rows are
        // added.
        double totalMb = usedMb + availableMb;
        if (totalMb <= 0) return;
        const string grp = "Memória: RAM do Windows";
        list.Add(new TechReading("/solritra/ram/load", TechPart.Memory, grp, "Carga", "Memory", "%",
                                 usedMb / totalMb * 100.0));
        list.Add(new TechReading("/solritra/ram/used", TechPart.Memory, grp, "Dados", "Memory Used", "GB",
                                 usedMb / 1024.0));
        list.Add(new TechReading("/solritra/ram/available", TechPart.Memory, grp, "Dados", "Memory Available", "GB",
                                 availableMb / 1024.0));
    }

    /// <summary>Recursively harvest sensors. <paramref name="inherited"/> carries the real
    /// part down through intermediate sub-hardware (e.g. a GPU's "GPU Memory" controller).</summary>
    private static void Visit(IHardware hw, TechPart? inherited, List<TechReading> list)
    {
        // The read continues with the last known values if Update throws.
        try { hw.Update(); } catch { /* a single sensor failing must not abort the read */ }
        // Sub-hardware takes its parent's part, so a GPU's memory controller still sorts under Gpu
        // and not Other.
        TechPart part = inherited ?? PartOf(hw.HardwareType);
        // The group still uses the sub-hardware's own name, so its rows are kept apart from the
        // parent's rows.
        string group = GroupName(hw, null);
        foreach (ISensor s in hw.Sensors)
        {
            // Sensors with no value, NaN or infinity are skipped so they never reach the
            // min/max/avg tracking.
            if (s.Value is not float fv || float.IsNaN(fv) || float.IsInfinity(fv)) continue;
            var (cat, unit) = Describe(s.SensorType);
            double val = fv;
            // Throughput stays in B/s from LHM; auto-scale to MB/s for display.
            if (s.SensorType == SensorType.Throughput) val = fv / 1048576.0;
            list.Add(new TechReading(s.Identifier.ToString(), part, group, cat, s.Name, unit, val));
        }
        foreach (IHardware sub in hw.SubHardware) Visit(sub, part, list);
    }

    public void Dispose()
    {
        // Dispose can be called more than once; a read after it reopens the hardware through Open.
        try { _computer?.Close(); } catch { }
        _computer = null;
    }
}
