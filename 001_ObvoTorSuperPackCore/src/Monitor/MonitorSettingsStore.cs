using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Monitor;

/// <summary>
/// Preferências do Monitor (alertas de temperatura). Ficam em HKCU com os
/// MESMOS nomes de valor da versão Segredinho 3.2 — assim quem já tinha
/// configurado não perde nada. Valor ausente ou ilegível volta como null
/// (automático).
/// </summary>
public sealed class MonitorSettingsStore
{
    /// <summary>
    /// Registry location under HKCU; the value names written below must keep matching the ones Load
    /// reads, or saved preferences stop being read back.
    /// </summary>
    private const string Key = @"Software\ObvoTor\SOLRITRASetup\Monitor";

    private readonly IRegistryAccess _reg;

    public MonitorSettingsStore(IRegistryAccess? reg = null)
        => _reg = reg ?? new RealRegistry();

    /// <summary>
    /// Any value that is missing or can't convert to int comes back as null, which callers treat as
    /// "automatic".
    /// </summary>
    private int? Num(string name)
    {
        var raw = _reg.Get(RegHive.CurrentUser, Key, name);
        if (raw is null) return null;
        try
        {
            // Valor que não cabe em int (ex.: UInt32 grande) vira null (automático).
            return Convert.ToInt32(raw);
        }
        catch
        {
            return null;
        }
    }

    private bool Flag(string name, bool fallback)
    {
        var v = Num(name);
        // Any nonzero DWORD counts as true, so values written as 2 or 255 still read back as
        // enabled.
        return v is null ? fallback : v != 0;
    }

    public MonitorSettings Load() => new()
    {
        AlertsEnabled = Flag("AlertasLigados", true),
        NotifyWindows = Flag("AvisoWindows", true),
        NotifySound   = Flag("AvisoSom", true),
        SustainSeconds = Math.Clamp(Num("SegundosSeguidos") ?? 10, 1, 120),
        RepeatMinutes  = Math.Clamp(Num("RepetirMinutos") ?? 3, 1, 60),
        CpuWarn   = Num("CpuAtencao"),
        CpuDanger = Num("CpuPerigo"),
        GpuWarn   = Num("GpuAtencao"),
        GpuDanger = Num("GpuPerigo"),
    };

    public void Save(MonitorSettings s)
    {
        void F(string name, bool v) => _reg.Set(RegHive.CurrentUser, Key, name, RegKind.DWord, (uint)(v ? 1 : 0));
        void N(string name, int? v)
        {
            // A negative limit is cast to uint, so -1 is stored as 4294967295; Num then fails to
            // convert that back and it loads as null.
            if (v is { } iv) _reg.Set(RegHive.CurrentUser, Key, name, RegKind.DWord, (uint)iv);
            else _reg.Delete(RegHive.CurrentUser, Key, name);
        }
        F("AlertasLigados", s.AlertsEnabled);
        F("AvisoWindows", s.NotifyWindows);
        F("AvisoSom", s.NotifySound);
        N("SegundosSeguidos", s.SustainSeconds);
        N("RepetirMinutos", s.RepeatMinutes);
        N("CpuAtencao", s.CpuWarn);
        N("CpuPerigo", s.CpuDanger);
        N("GpuAtencao", s.GpuWarn);
        N("GpuPerigo", s.GpuDanger);
    }
}
