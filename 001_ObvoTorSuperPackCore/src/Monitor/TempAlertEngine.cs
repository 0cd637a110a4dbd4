using System.Globalization;

namespace ObvoTor.SuperPack.Core.Monitor;

/// <summary>O que o aviso de temperatura diz (e o que vai parar na bandeja/histórico).</summary>
public sealed class TempAlert
{
    public string Component { get; init; } = ""; // "CPU" / "GPU"
    public TempLevel Level { get; init; }
    public double Temp { get; init; }
    public int Limit { get; init; }

    public string Title => Component + (Level == TempLevel.Danger ? " muito quente" : " esquentando");

    public string Message =>
        Component + " está em " + Temp.ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + " °C (limite "
        + Limit + " °C). " + (Level == TempLevel.Danger
            ? "Pare o que está fazendo e confira a ventilação do PC."
            : "Fique de olho: se continuar subindo, feche programas pesados.");
}

/// <summary>
/// Coração dos avisos de temperatura (paridade Segredinho 3.2): o aviso só
/// dispara depois que o calor fica X segundos seguidos, tem cooldown de
/// reavisar, e voltar ao Normal re-arma — o próximo aquecimento recomeça do zero.
/// </summary>
public sealed class TempAlertEngine
{
    private readonly Track _cpu = new();
    private readonly Track _gpu = new();

    public TempLevel CpuLevel { get; private set; }
    public TempLevel GpuLevel { get; private set; }

    /// <summary>
    /// A null reading is always Normal. Danger is tested first, so with warn 80 and danger 90 a
    /// reading of 95 gives Danger and 85 gives Warning.
    /// </summary>
    public static TempLevel LevelOf(double? temp, int warn, int danger)
        => temp is not double t ? TempLevel.Normal : t >= danger ? TempLevel.Danger : t >= warn ? TempLevel.Warning : TempLevel.Normal;

    public List<TempAlert> Evaluate(double? cpuTemp, double? gpuTemp, TempLimits limits, MonitorSettings s, DateTime now)
    {
        var alerts = new List<TempAlert>();
        CpuLevel = LevelOf(cpuTemp, limits.CpuWarn, limits.CpuDanger);
        GpuLevel = LevelOf(gpuTemp, limits.GpuWarn, limits.GpuDanger);

        // With alerts off, both tracks are reset, so turning alerts back on starts the sustain
        // count from zero. Levels are still computed for display.
        if (!s.AlertsEnabled) { Reset(_cpu); Reset(_gpu); return alerts; }

        Step(_cpu, "CPU", cpuTemp, CpuLevel, limits.CpuWarn, limits.CpuDanger, s, now, alerts);
        Step(_gpu, "GPU", gpuTemp, GpuLevel, limits.GpuWarn, limits.GpuDanger, s, now, alerts);
        return alerts;
    }

    private static void Reset(Track t)
    {
        t.Since = null;
        t.Last = TempLevel.Normal;
        t.LastAlert = null;
        t.LastAlertLevel = TempLevel.Normal;
    }

    private static void Step(Track t, string name, double? temp, TempLevel level,
        int warn, int danger, MonitorSettings s, DateTime now, List<TempAlert> output)
    {
        // Dropping to Normal clears the alert history, so the next heat-up must meet the full
        // sustain time again before alerting.
        if (level == TempLevel.Normal) { Reset(t); return; }

        // Começou a esquentar agora ou subiu de nível? começa a contar de novo.
        if (t.Since is null || level > t.Last) t.Since = now;
        t.Last = level;

        // Tem que estar quente SEGUIDO alguns segundos. Aqui é o
        // "calor passageiro é normal".
        if ((now - t.Since.Value).TotalSeconds < s.SustainSeconds) return;

        // Dispara: aquecimento novo (subiu de nível) ou passou o cooldown.
        var risen = level > t.LastAlertLevel;
        // With RepeatMinutes 3, the same level alerts again at most once every 3 minutes while it
        // stays hot.
        var repeat = t.LastAlert is { } la && (now - la).TotalMinutes >= s.RepeatMinutes;
        // The first alert of a heat-up always fires. Rising from Warning to Danger fires right
        // away, without waiting for the cooldown.
        if (t.LastAlert is not null && !risen && !repeat) return;

        t.LastAlert = now;
        t.LastAlertLevel = level;
        output.Add(new TempAlert
        {
            Component = name,
            Level = level,
            Temp = temp ?? 0,
            Limit = level == TempLevel.Danger ? danger : warn,
        });
    }

    private sealed class Track
    {
        public DateTime? Since;
        public TempLevel Last;
        public DateTime? LastAlert;
        public TempLevel LastAlertLevel;
    }
}
