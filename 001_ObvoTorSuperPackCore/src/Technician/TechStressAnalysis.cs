/*
 * Turns a finished stress-test report into statistics, a verdict and a Portuguese headline,
 * changing the report in place. Evaluate reads the samples to fill temperature, clock, power and
 * voltage figures and estimates the clock drop by comparing an early window with a late one. It
 * then picks the verdict in a fixed order: a failed run without errors, then counted errors, then
 * a temperature stop, then heat or throttling, and otherwise OK. Duration and CoreList build the
 * text pieces those headlines use.
 */
using System.Globalization;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// Interpretação do teste de estresse. A conclusão do relatório nunca é "passou no teste": diz o que ele de fato garante.
/// </summary>
public static class TechStressAnalysis
{
    /// <summary>Temperatura máxima a partir da qual a refrigeração já está no limite (abaixo do TjMax de todo processador).</summary>
    public const double HotAttention = 90.0;

    /// <summary>Queda de clock (em %) de ponta a ponta do teste que indica limite de temperatura ou de energia.</summary>
    public const double ClockDropAttention = 10.0;

    /// <summary>Abaixo disso o teste é um "dar uma rodada", não validação de overclock.</summary>
    public const int ShortTestSeconds = 600;

    /// <summary>
    /// Shared pt-BR culture for the number formats inside the headlines.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Duração em texto curto: "5 min 00 s", "42 s", "2 h 00 min".
    /// </summary>
    public static string Duration(double seconds)
    {
        // Rounds to whole seconds before splitting, so 59.6 s reads "1 min 00 s". Above an hour
        // the seconds are dropped: 3725 s gives 1 h and 125 / 60 = 2, so "1 h 02 min".
        var s = (int)Math.Round(seconds);
        if (s >= 3600)
            return $"{s / 3600} h {((s % 3600) / 60).ToString("00", Br)} min";
        if (s >= 60)
            return $"{s / 60} min {(s % 60).ToString("00", Br)} s";
        return $"{s} s";
    }

    /// <summary>
    /// Any kind other than Cpu and Memory falls to the combined "CPU + RAM" title.
    /// </summary>
    public static string KindTitle(TechStressKind k) => k switch
    {
        TechStressKind.Cpu => "CPU",
        TechStressKind.Memory => "Memória",
        _ => "CPU + RAM",
    };

    /// <summary>
    /// Orders cores by error count, highest first, with ties by key ascending. For example, {3:1,
    /// 5:4, 1:1} lists key 5, then 1, then 3, each labelled through TechCpuLoad.CoreLabel.
    /// </summary>
    private static string CoreList(IDictionary<int, int> d) =>
        string.Join(", ", d.OrderByDescending(x => x.Value).ThenBy(x => x.Key)
            .Select(x => $"núcleo {TechCpuLoad.CoreLabel(x.Key)} ({x.Value})"));

    /// <summary>Preenche estatísticas, veredito e conclusão do relatório a partir das amostras e dos erros.</summary>
    public static void Evaluate(TechStressReport r)
    {
        // Computed once and reused by every headline below.
        var dur = Duration(r.ElapsedSeconds);
        var samples = r.Samples;

        // --- temperatura ---
        if (samples.Any(x => x.Temp.HasValue))
        {
            // Only samples with a reading count; with none, TempMax and TempAvg keep their earlier
            // values.
            r.TempMax = samples.Where(x => x.Temp.HasValue).Max(x => x.Temp!.Value);
            r.TempAvg = samples.Where(x => x.Temp.HasValue).Average(x => x.Temp!.Value);
        }

        // The pattern `is > 0` drops both missing and zero readings, so an absent sensor cannot
        // drag the minimum or the average down.
        var clocks = samples.Where(x => x.Clock is > 0).Select(x => x.Clock!.Value).ToList();
        if (clocks.Count > 0)
        {
            r.ClockMin = clocks.Min();
            r.ClockMax = clocks.Max();
            r.ClockAvg = clocks.Average();
        }

        var powers = samples.Where(x => x.Power is > 0).Select(x => x.Power!.Value).ToList();
        if (powers.Count > 0)
        {
            r.PowerMax = powers.Max();
            r.PowerAvg = powers.Average();
        }

        var volts = samples.Where(x => x.Volt is > 0).Select(x => x.Volt!.Value).ToList();
        if (volts.Count > 0)
        {
            r.VoltMin = volts.Min();
            r.VoltMax = volts.Max();
        }

        // Queda de clock: as 2 primeiras amostras (boost) ficam de fora.
        if (clocks.Count >= 12)
        {
            // With 30 clocks, head = max(3, 5) = 5: the early average covers indexes 2–6 and the
            // late one 25–29. With 12 clocks, head = 3 gives 2–4 and 9–11, so the two windows
            // never overlap.
            var head = Math.Max(3, clocks.Count / 6);
            var firstAvg = clocks.Skip(2).Take(head).Average();
            var lastAvg = clocks.Skip(clocks.Count - head).Average();
            if (firstAvg > 0)
                r.ClockDropPercent = Math.Max(0, (firstAvg - lastAvg) / firstAvg * 100.0);
        }

        // Only the CPU count and the memory word count decide this; MemoryBitErrors is not
        // checked.
        var hadErrors = r.CpuErrors > 0 || r.MemoryWordErrors > 0;

        // --- veredito ---
        if (r.StoppedBy == TechStopReason.Failed && !hadErrors)
        {
            // Keeps a headline already set, such as the runner's allocation or exception message,
            // and returns before any statistic-based check.
            r.Verdict = TechVerdict.Attention;
            if (r.Headline.Length == 0)
                r.Headline = "O teste não rodou.";
            return;
        }

        // Errors outrank the stop reason, so a failed run or a temperature stop that also has
        // errors is reported as instability.
        if (hadErrors)
        {
            r.Verdict = TechVerdict.Problem;
            var parts = new List<string>();
            if (r.CpuErrors > 0)
                parts.Add($"O processador errou {r.CpuErrors} conta(s) em {CoreList(r.CoreErrors)} depois de {dur}. " +
                          "Com undervolt, Curve Optimizer ou PBO, aumente a tensão (ou reduza o offset) desse núcleo; " +
                          "no padrão, confira a fonte, as tensões da placa e a temperatura.");
            if (r.MemoryWordErrors > 0)
                parts.Add($"A memória leu dados diferentes dos gravados: {r.MemoryWordErrors} palavra(s) com erro " +
                          $"({r.MemoryBitErrors} bit(s)) depois de {dur}. Costuma ser XMP/EXPO instável (tensão, frequência " +
                          "ou tempos), controlador de memória no limite ou pente com defeito; teste um pente por vez para " +
                          "achar o culpado.");
            // Replaces any headline set earlier.
            r.Headline = "INSTÁVEL. " + string.Join(" ", parts);
            return;
        }

        if (r.StoppedBy == TechStopReason.Temperature)
        {
            r.Verdict = TechVerdict.Problem;
            // Without any temperature sample, GetValueOrDefault prints 0 °C.
            r.Headline = $"Parou por temperatura aos {r.TempMax.GetValueOrDefault().ToString("0", Br)} °C depois de {dur}: o teste foi interrompido para " +
                         "proteger o PC. Confira cooler, pasta térmica, poeira e fluxo de ar do gabinete.";
            return;
        }

        // A null value fails these patterns, so a missing sensor or a run too short for the drop
        // estimate never raises Attention.
        var overheat = r.TempMax is >= HotAttention;
        var throttled = r.ClockDropPercent is >= ClockDropAttention;
        if (overheat || throttled)
        {
            r.Verdict = TechVerdict.Attention;
            var causes = new List<string>();
            if (overheat) causes.Add($"a temperatura chegou a {r.TempMax!.Value.ToString("0", Br)} °C");
            if (throttled) causes.Add($"o clock caiu {r.ClockDropPercent!.Value.ToString("0", Br)}% do começo para o fim (limite de temperatura ou de energia)");
            r.Headline = $"Sem erros em {dur}, mas {string.Join(" e ", causes)}. Ainda aguenta, mas está no limite da refrigeração.";
            return;
        }

        // Reached for time, user and error stops that recorded no errors and stayed under both
        // thresholds.
        r.Verdict = TechVerdict.Ok;
        var what = r.Kind switch
        {
            TechStressKind.Cpu => "o processador",
            TechStressKind.Memory => "a memória",
            _ => "o processador e a memória",
        };
        var prefix = r.StoppedBy == TechStopReason.User ? "Interrompido por você, " : "";
        r.Headline = $"{prefix}estável: {what} trabalhou {dur} sem nenhum erro" +
                     (r.TempMax is null ? "" : $"; temperatura máxima {r.TempMax.Value.ToString("0", Br)} °C") + ".";

        // Because every earlier branch returns, the short-test note is only added to OK reports
        // under 600 s.
        if (r.ElapsedSeconds < ShortTestSeconds)
            r.Notes.Add($"Teste curto ({dur}): para validar uma mudança de tensão ou overclock, rode pelo menos 30 minutos, de preferência 1 hora.");
    }
}
