/*
 * Builds a comparison of two or more game sessions. The sessions are sorted by start time and one
 * is taken as the reference. Each metric row stores every session's value, its percentage change
 * against the reference, a Better/Worse/Same verdict filtered by a per-row noise threshold, and
 * the index of the best session. Build first runs AddWarnings for mismatched conditions, then adds
 * rows through its local Add, which drops metrics the reference lacks. ToText renders the
 * non-sensor rows as pt-BR text.
 */
using System.Globalization;
using System.Text;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Comparação de duas ou mais sessões de jogo: sessão de referência (a primeira se não
/// escolher), variação % e veredito por linha. Função pura — testável.</summary>
public sealed class GameSessionTable
{
    public IReadOnlyList<GameSession> Sessions { get; private set; } = [];
    public int ReferenceIndex { get; private set; }
    public GameSession Reference => Sessions[ReferenceIndex];
    public List<SessionRow> Rows { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Counts verdicts over all rows, sensor rows included, skipping the reference column, which
    /// never receives a computed verdict.
    /// </summary>
    public int BetterCount => Rows.Sum(r => r.Verdicts.Where((v, i) => i != ReferenceIndex && v == BenchVerdict.Better).Count());
    public int WorseCount => Rows.Sum(r => r.Verdicts.Where((v, i) => i != ReferenceIndex && v == BenchVerdict.Worse).Count());

    public static GameSessionTable Build(IEnumerable<GameSession> sessions, string? referenceId = null)
    {
        // Sorting by start time puts the earliest session at index 0, so it is the default
        // reference, and columns read in chronological order.
        var list = sessions.OrderBy(s => s.StartedLocal).ToList();
        if (list.Count < 2) throw new ArgumentException("Preciso de pelo menos duas sessões.", nameof(sessions));
        // FindIndex gives -1 for an unknown id, and Math.Max turns that into 0, so an unmatched id
        // falls back to the earliest session.
        int refIdx = referenceId == null ? 0
            : Math.Max(0, list.FindIndex(s => s.Id == referenceId));
        var t = new GameSessionTable { Sessions = list, ReferenceIndex = refIdx };
        // Warnings about conditions are added before any row, so the latency warning further down
        // always comes last.
        t.AddWarnings();

        Add("FPS médio",       "FPS", 1, false, f => f.AvgFps, 2.0);
        Add("1% low",          "FPS", 1, false, f => f.Low1Fps, 3.0);
        // A 0,1% low of zero or less counts as missing for that session, not as a real value.
        Add("0,1% low",        "FPS", 1, false, f => f.Low01Fps > 0 ? f.Low01Fps : null, 5.0);
        Add("Pior quadro",     "ms",  1, true,  f => f.MaxFrameMs, 10.0);
        // Contagens relativas à duração do uso: cinco travadas em 60 s é pior que em 20 min.
        Add("Travadas por minuto", "",  1, true, f => PerMinute(f.Stutters, f.Seconds), 15.0);
        Add("Quadros acima de 50 ms por minuto", "", 1, true, f => PerMinute(f.Hitches, f.Seconds), 15.0);
        Add("Tempo de quadro do percentil 99", "ms", 1, true, f => f.P99FrameMs, 5.0);
        // Estimada pelo Windows (aproximação, sem ReShade/câmera): serve para comparar sessões
        // antes/depois, não como número absoluto de latência até a tela.
        Add("Latência de exibição (mediana)",          "ms", 1, true, f => f.Latency?.DisplayMedMs, 8.0);
        Add("Latência de exibição (pior 5%)",          "ms", 1, true, f => f.Latency?.DisplayP95Ms, 10.0);
        Add("Latência de exibição (percentil 99)",     "ms", 1, true, f => f.Latency?.DisplayP99Ms, 10.0);
        Add("Latência de exibição (oscilação)",        "ms", 1, true, f => f.Latency?.DisplayStdDevMs, 15.0);
        Add("Latência do clique até a tela (mediana)", "ms", 1, true, f => f.Latency?.ClickMedMs, 8.0);
        Add("Latência do PC (mediana)",                "ms", 1, true, f => f.Latency?.PcMedMs, 8.0);
        Add("Latência do PC (pior 5%)",                "ms", 1, true, f => f.Latency?.PcP95Ms, 10.0);
        Add("Latência do PC (percentil 99)",           "ms", 1, true, f => f.Latency?.PcP99Ms, 10.0);
        Add("Latência de renderização (mediana)",      "ms", 1, true, f => f.Latency?.RenderMedMs, 8.0);
        // Tempo ocupado de cada lado (Frame Time Analysis): CPU = trabalho de preparar
        // o quadro (lógica, comandos ao driver), GPU = processar o quadro. Em resolução
        // maior sobe o tempo de GPU e, se passar da CPU, o FPS segue a placa.
        Add("CPU ocupada por quadro (mediana)", "ms", 2, true, f => f.Latency?.CpuBusyMedMs, 8.0);
        // This row passes neutral as true through the positional arguments: it is only
        // informative, so every verdict is Same.
        Add("GPU ocupada por quadro (mediana)", "ms", 2, true, f => f.Latency?.GpuBusyMedMs, 8.0, false, true);
        // Sensores: nenhuma fica "MELHOR" — calor alto não é bom nem ruim sem o corte de referência do chip
        Add("Temperatura máxima da CPU", "°C", 0, lowerBetter: true,
            f => Max(f, s => s.CpuTemp), noise: 3, sensor: true);
        Add("Temperatura máxima da GPU", "°C", 0, lowerBetter: true,
            f => Max(f, s => s.GpuTemp), noise: 3, sensor: true);
        Add("Uso médio da CPU", "%", 0, lowerBetter: true,
            f => Avg(f, s => s.CpuLoad), noise: 5, sensor: true, neutral: true);
        Add("Uso médio da GPU", "%", 0, lowerBetter: true,
            f => Avg(f, s => s.GpuLoad), noise: 5, sensor: true, neutral: true);
        // Added only when at least one latency or busy-time row survived Add's filtering.
        if (t.Rows.Any(r => r.Label.StartsWith("Latência", StringComparison.Ordinal)
                         || r.Label.Contains("ocupada por quadro", StringComparison.Ordinal)))
            t.Warnings.Add(
                "A latência é estimada pelo Windows (só a parte que o software enxerga, sem o mouse e o monitor): serve para comparar antes e depois, não como número absoluto.");
        return t;

        // Closes over list, refIdx and t, so each call appends at most one row, in call order.
        void Add(string label, string unit, int dec, bool lowerBetter, Func<FpsResult, double?> get,
                 double noise, bool sensor = false, bool neutral = false)
        {
            var vals = list.Select(s => get(s.Fps)).ToArray();
            // The row is dropped if the reference has no value or fewer than two sessions do, so
            // the table can hold fewer rows than Add calls.
            if (vals[refIdx] == null || vals.Count(v => v != null) < 2) return;
            double refv = vals[refIdx]!.Value;
            var pct = new double[vals.Length];
            var ver = new BenchVerdict[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                // The reference column and missing values keep a zero percent and the enum's
                // default verdict.
                if (i == refIdx || vals[i] == null) continue;
                double v = vals[i]!.Value;
                // Percent is relative to the reference's magnitude: ref 60 FPS, other 66 gives
                // +10%. A zero reference yields ±infinity, or 0 when both are zero.
                pct[i] = refv == 0 ? (v == 0 ? 0 : v > 0 ? double.PositiveInfinity : double.NegativeInfinity)
                                   : (v - refv) / Math.Abs(refv) * 100.0;
                // The XOR maps direction to verdict: +10% with lowerBetter false is Better, +10%
                // on a ms row is Worse. Changes below noise are Same, for example ref 60, other 61
                // is +1.67% against 2. With a zero reference the noise is ignored, so any change
                // decides.
                ver[i] = neutral ? BenchVerdict.Same
                    : pct[i] == 0 ? BenchVerdict.Same
                    : Math.Abs(pct[i]) < (refv == 0 ? 0 : noise) ? BenchVerdict.Same
                    : (pct[i] > 0) ^ lowerBetter ? BenchVerdict.Better : BenchVerdict.Worse;
            }
            // -1 means no best; sensor rows never get one.
            int best = -1;
            if (!sensor)
            {
                for (int i = 0; i < vals.Length; i++)
                    if (vals[i] != null) { if (best < 0 || (lowerBetter ? vals[i]!.Value < vals[best]!.Value : vals[i]!.Value > vals[best]!.Value)) best = i; }
                double bv = vals[best]!.Value;
                // Nenhuma outra sessão se afasta do melhor além do ruído: empate, sem "melhor".
                if (!vals.Where((x, i) => x != null && i != best)
                        .Any(x => bv == 0 || x!.Value == 0 ? x!.Value != bv : Math.Abs(bv - x!.Value) / Math.Abs(x.Value) * 100.0 >= noise))
                    best = -1;
            }
            t.Rows.Add(new SessionRow { Label = label, Unit = unit, Decimals = dec, LowerIsBetter = lowerBetter,
                Values = vals, Percents = pct, Verdicts = ver, BestIndex = best, IsSensor = sensor, Neutral = neutral });
        }
    }

    /// <summary>
    /// Averages only the non-null readings, and returns null when there are none, so that session
    /// shows no value for the row.
    /// </summary>
    private static double? Avg(FpsResult f, Func<SensorSample, double?> get)
    {
        var vals = f.Samples.Select(get).Where(x => x != null).Select(x => x!.Value).ToList();
        return vals.Count == 0 ? null : vals.Average();
    }

    /// <summary>
    /// Same filtering as Avg, but takes the peak reading.
    /// </summary>
    private static double? Max(FpsResult f, Func<SensorSample, double?> get)
    {
        var vals = f.Samples.Select(get).Where(x => x != null).Select(x => x!.Value).ToList();
        return vals.Count == 0 ? null : vals.Max();
    }

    /// <summary>
    /// Compares the already-sorted sessions and appends human-readable warnings. It only flags
    /// differences and never removes sessions or rows.
    /// </summary>
    private void AddWarnings()
    {
        var ss = Sessions.Select(s => s.Fps).ToList();
        // Game names are only used for the message, while the check below compares process names,
        // case-insensitively.
        var engines = Sessions.Select(s => s.GameName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (ss.Select(x => x.Process).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            Warnings.Add("As sessões são de jogos diferentes (" + string.Join(", ", engines) + "): a comparação não vale.");
        // Empty resolution strings are ignored, so a session that did not record one never
        // triggers the warning.
        var res = ss.Select(x => x.Resolution).Where(x => x.Length > 0).Distinct().ToArray();
        if (res.Length > 1) Warnings.Add("A resolução do jogo mudou (" + string.Join(", ", res) + ").");
        var quality = ss.Select(x => x.Quality).Where(x => x.Length > 0).Distinct().ToArray();
        if (quality.Length > 1)
            Warnings.Add("A qualidade gráfica mudou (" + string.Join(", ", quality) + ").");
        // For example, 300 s and 700 s give a ratio of 2.33, which warns. A zero-length session
        // skips the check.
        double minSec = ss.Min(x => x.Seconds), maxSec = ss.Max(x => x.Seconds);
        if (minSec > 0 && maxSec / minSec > 2.0)
            Warnings.Add("Uma sessão durou mais que o dobro de outra: o 1% low e o 0,1% low pedem sessões parecidas em duração e cena.");
        // Sessions under 1,000 frames are listed by title, and the message is singular or plural
        // depending on the count.
        var tooFew = Sessions.Where(s => s.Fps.Frames < 1_000)
            .Select(s => s.Title).ToArray();
        if (tooFew.Length > 0)
            Warnings.Add((tooFew.Length == 1 ? "A sessão " + tooFew[0] + " tem" : "Mais de uma sessão tem")
                + " menos de 1.000 quadros: o 0,1% low "
                + (tooFew.Length == 1 ? "dela" : "delas") + " é só o pior quadro.");
    }

    /// <summary>
    /// For example, 5 stutters in 60 s is 5 per minute, but in 1,200 s it is 0.25. Zero seconds
    /// yields 0 instead of dividing.
    /// </summary>
    private static double PerMinute(int count, double seconds) => seconds > 0 ? count * 60.0 / seconds : 0;

    /// <summary>Tabela em texto, para colar em fórum.</summary>
    public string ToText()
    {
        // The pt-BR culture prints decimal commas, for example 59,9.
        var ci = CultureInfo.GetCultureInfo("pt-BR");
        var sb = new StringBuilder();
        sb.AppendLine(Reference.GameName + ": " + string.Join(" → ", Sessions.Select(s => s.Title))
            + "  (referência: " + Reference.Title + ")");
        foreach (var r in Rows.Where(r => !r.IsSensor))
        {
            var parts = new List<string>();
            for (int i = 0; i < r.Values.Length; i++)
            {
                // A missing value is shown as a dash, so the columns stay aligned with Sessions.
                if (r.Values[i] == null) { parts.Add("–"); continue; }
                // "0.#" keeps at most one decimal: 59.96 becomes "60".
                string v = r.Values[i]!.Value.ToString("0.#", ci);
                parts.Add(i == ReferenceIndex
                    ? v
                    : (double.IsInfinity(r.Percents[i])
                        ? v + " (de 0)"
                        : v + " (" + (r.Percents[i] >= 0 ? "+" : "") + r.Percents[i].ToString("0.#", ci) + "%)"));
            }
            sb.AppendLine(r.Label + ": " + string.Join(" → ", parts) + (r.Unit.Length > 0 ? " " + r.Unit : ""));
        }
        // TrimEnd strips the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
