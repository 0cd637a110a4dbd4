/*
 * Loads LibreHardwareMonitor from a file path at run time and reads its sensors through reflection
 * and dynamic, with no compile-time reference. Open must run before Read; Read returns an empty
 * list before Open and after Dispose.
 */
using System.Globalization;
using System.Reflection;

namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>Uma leitura de sensor: temperatura, carga, clock, potência ou ventoinha.</summary>
public sealed class SensorReading
{
    public string Key { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Type { get; init; } = "";
    public float Value { get; init; }
    public float Maximum { get; init; }
    /// <summary>
    /// Hot means a temperature reading at 85 or above; no other type is ever hot.
    /// </summary>
    public bool IsHot => Type == "Temperature" && Value >= 85;

    /// <summary>
    /// Power and unknown types use pt-BR, so 12.34 W shows as "12,3 W"; the rest use invariant
    /// whole numbers.
    /// </summary>
    public string Format(float v) => Type switch
    {
        "Temperature" => v.ToString("0", CultureInfo.InvariantCulture) + " °C",
        "Load" => v.ToString("0", CultureInfo.InvariantCulture) + " %",
        "Clock" => v.ToString("0", CultureInfo.InvariantCulture) + " MHz",
        "Power" => v.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " W",
        "Fan" => v.ToString("0", CultureInfo.InvariantCulture) + " RPM",
        _ => v.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR")),
    };
}

/// <summary>
/// Sensores ao vivo pela biblioteca LibreHardwareMonitor, carregada do caminho que a ferramenta
/// preparada deixou (não vem junto com o SuperPack).
/// </summary>
public sealed class SensorMonitor : IDisposable
{
    private static readonly string[] Types = { "Temperature", "Load", "Clock", "Power", "Fan" };
    private readonly string _library;
    private dynamic? _computer;

    public SensorMonitor(string library) => _library = library;

    public void Open()
    {
        // throwOnError makes a library without the Computer type fail here rather than later.
        var type = Assembly.LoadFrom(_library).GetType("LibreHardwareMonitor.Hardware.Computer", throwOnError: true)!;
        object computer = Activator.CreateInstance(type)!;
        foreach (var name in new[] { "IsCpuEnabled", "IsGpuEnabled", "IsMotherboardEnabled", "IsStorageEnabled" })
            type.GetProperty(name)?.SetValue(computer, true);
        type.GetMethod("Open", Type.EmptyTypes)!.Invoke(computer, null);
        _computer = computer;
    }

    public List<SensorReading> Read()
    {
        var list = new List<SensorReading>();
        if (_computer is null) return list;
        // Local recursive walk: each node is updated before its sensors are read, and its
        // sub-hardware is added before its own sensors.
        void Add(dynamic hw)
        {
            hw.Update();
            foreach (object sub in hw.SubHardware) Add(sub);
            foreach (var s in hw.Sensors)
            {
                float? value = s.Value;
                string type = s.SensorType.ToString();
                // Drops sensors with no value, a NaN value, or a type outside the five in Types.
                if (value is null || float.IsNaN(value.Value) || !Types.Contains(type)) continue;
                // Maximum falls back to the current value when the library reports no maximum.
                float? max = s.Max;
                list.Add(new SensorReading
                {
                    Key = s.Identifier.ToString(), DisplayName = (string)hw.Name + " · " + (string)s.Name, Type = type,
                    Value = value.Value, Maximum = max ?? value.Value,
                });
            }
        }
        foreach (object hw in _computer.Hardware) Add(hw);
        return list;
    }

    public void Dispose()
    {
        // Close errors are swallowed so Dispose never throws, and clearing the field makes later
        // Read calls return empty.
        try { _computer?.Close(); } catch { }
        _computer = null;
    }
}
