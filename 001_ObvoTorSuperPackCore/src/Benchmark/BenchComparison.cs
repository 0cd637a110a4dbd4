using System.Globalization;
using System.Text;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Resultado de uma linha. Equal é o nome antigo de Same.</summary>
public enum BenchVerdict { Same, Better, Worse, Equal = Same }

/// <summary>Uma métrica medida dos dois lados: valores, diferença, variação % e veredito.</summary>
public sealed class BenchRow
{
    public BenchMetricDef Metric { get; init; } = null!;
    public double Before { get; init; }
    public double After { get; init; }
    public double Delta => After - Before;
    /// <summary>Variação sobre o valor de antes; 0 quando o antes é 0.</summary>
    public double Percent => Before == 0 ? 0 : Delta / Math.Abs(Before) * 100.0;
    public BenchVerdict Verdict { get; init; }
}

/// <summary>Comparação de duas medições, métrica a métrica, com avisos do que torna a comparação injusta.</summary>
public sealed class BenchComparison
{
    public BenchSnapshot Before { get; private init; } = null!;
    public BenchSnapshot After { get; private init; } = null!;
    /// <summary>Todas as métricas medidos dos dois lados, na ordem do catálogo.</summary>
    public List<BenchRow> AllRows { get; } = new();
    /// <summary>As linhas da tabela principal (sem as métricas ocultas).</summary>
    public List<BenchRow> Rows => AllRows.Where(r => !r.Metric.Oculta).ToList();
    public List<string> Warnings { get; } = new();
    public List<(string Name, string Before, string After)> ConfigChanges { get; } = new();
    public int BetterCount => Rows.Count(r => r.Verdict == BenchVerdict.Better);
    public int WorseCount => Rows.Count(r => r.Verdict == BenchVerdict.Worse);

    public BenchRow? Row(string key) => AllRows.FirstOrDefault(r => r.Metric.Key == key);

    /// <summary>As métricas de uma medição, com as do jogo tiradas do FPS quando ele foi medido.</summary>
    private static Dictionary<string, double> Values(BenchSnapshot s)
    {
        var m = new Dictionary<string, double>(s.Metrics);
        if (s.Fps is { } f)
        {
            m[BenchMetrics.FpsAvg] = f.AvgFps;
            m[BenchMetrics.FpsLow1] = f.Low1Fps;
            foreach (var kv in BenchScoring.GameMetrics(f)) m[kv.Key] = kv.Value;
        }
        return m;
    }

    public static BenchComparison Build(BenchSnapshot before, BenchSnapshot after)
    {
        var c = new BenchComparison { Before = before, After = after };
        var b = Values(before);
        var a = Values(after);
        foreach (var def in BenchMetrics.Everything)
        {
            if (!b.TryGetValue(def.Key, out var vb) || !a.TryGetValue(def.Key, out var va)) continue;
            double pct = vb == 0 ? 0 : (va - vb) / Math.Abs(vb) * 100.0;
            // Dentro da variação neutra da métrica, a mudança é ruído; com o antes em zero, qualquer mudança conta.
            var verdict = va == vb || (vb != 0 && Math.Abs(pct) < def.NeutralPercent) ? BenchVerdict.Same
                : (va > vb) ^ def.LowerIsBetter ? BenchVerdict.Better : BenchVerdict.Worse;
            c.AllRows.Add(new BenchRow { Metric = def, Before = vb, After = va, Verdict = verdict });
        }

        if (before.Hardware.Cpu != after.Hardware.Cpu || before.Hardware.Gpu != after.Hardware.Gpu)
            c.Warnings.Add("O hardware mudou entre as medições: a comparação não é do mesmo PC.");
        if (before.Fps is { } fb && after.Fps is { } fa)
        {
            if (!string.Equals(fb.Process, fa.Process, StringComparison.OrdinalIgnoreCase))
                c.Warnings.Add("O FPS foi medido em jogos diferentes antes e depois.");
            else if (fb.Resolution != fa.Resolution || fb.Quality != fa.Quality)
                c.Warnings.Add("A resolução ou a qualidade gráfica mudou entre as medições de FPS.");
        }
        foreach (var kv in after.Config)
            if (before.Config.TryGetValue(kv.Key, out var old) && old != kv.Value)
                c.ConfigChanges.Add((kv.Key, old, kv.Value));
        return c;
    }

    /// <summary>Resumo em texto para colar numa conversa ou legenda.</summary>
    public string ToText()
    {
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var sb = new StringBuilder("SuperPack Ultimate · antes e depois");
        if (After.Label.Length > 0) sb.Append(" · ").Append(After.Label);
        sb.AppendLine();
        foreach (var r in Rows)
        {
            var delta = r.Verdict == BenchVerdict.Same ? "≈ igual"
                : (r.Delta > 0 ? "+" : "−") + (r.Before == 0 ? Math.Abs(r.Delta).ToString("0.##", br) : Math.Abs(r.Percent).ToString("0.#", br) + "%");
            sb.AppendLine($"{r.Metric.Label}: {r.Metric.Format(r.Before)} → {r.Metric.Format(r.After)} ({delta})");
        }
        sb.Append($"{BetterCount} melhoraram · {WorseCount} pioraram");
        return sb.ToString();
    }
}
