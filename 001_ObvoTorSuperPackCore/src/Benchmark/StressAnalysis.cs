using System.Globalization;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Lógica pura e síncrona do teste de estresse/estabilidade: dada a amostra de desempenho
/// coletada e os sensores de temperatura/clock/energia lidos durante os testes,
/// decide o veredito de cada componente e a conclusão geral.
/// </summary>
public static class StressAnalysis
{
    /// <summary>Perda de desempenho que o teste considera "o componente não aguentou".</summary>
    public const double ProblemDrop = 15;
    /// <summary>Perda que merece atenção mas ainda é marginal (estava perto do limite).</summary>
    public const double AttentionDrop = 5;
    /// <summary>Temperatura máxima que já merece atenção mesmo sem queda: folga curta.</summary>
    public const double HotAttention = 90;
    /// <summary>Queda de clock que merece atenção mesmo sem queda de desempenho (esquentou até limitar).</summary>
    public const double ClockAttention = 10;
    /// <summary>Queda de velocidade do SSD/disco em escrita contínua que merece atenção.</summary>
    public const double DiskDrop = 60;
    /// <summary>Velocidade de escrita contínua considerada "lenta" para SSD (parece um HDD doente).</summary>
    public const double DiskSlowMBs = 150;
    /// <summary>Leituras iniciais descartadas no veredito (aquecimento). Amostras da série
    /// continuam sendo mostradas, só não entram na média/queda.</summary>
    public const int WarmupSamples = 2;

    /// <summary>Títulos de cada componente.</summary>
    public static string Title(StressPart p) => p switch
    {
        StressPart.Cpu => "Processador (CPU)",
        StressPart.Gpu => "Placa de vídeo (GPU)",
        StressPart.Vram => "Memória de vídeo (VRAM)",
        StressPart.Ram => "Memória RAM",
        _ => "SSD ou disco do Windows",
    };

    public static string Unit(StressPart p) => p switch
    {
        StressPart.Cpu => "Gop/s",
        StressPart.Gpu => "GFLOPS",
        StressPart.Disk => "MB/s",
        _ => "GB/s",
    };

    /// <summary>Média do desempenho ao longo da série, descartando o aquecimento inicial
    /// (se a série for curta, não descarta nada). Null se não houver amostra.</summary>
    public static double? Average(IReadOnlyList<double> s)
    {
        if (s.Count == 0) return null;
        // With 4 or fewer readings nothing is dropped, so a 4-sample series averages all 4; with 5
        // samples the first 2 are skipped and 3 remain.
        int skip = s.Count > WarmupSamples * 2 ? WarmupSamples : 0;
        return s.Skip(skip).Average();
    }

    /// <summary>
    /// Queda (em %) do FIM do teste em relação ao COMEÇO: começo = ~1/6 da série a partir
    /// da 3ª leitura (depois do aquecimento); fim = ~1/5 final da série (no mínimo 3 leituras
    /// em cada janela). Null se a série for curta demais para comparar ou o começo for zero.
    /// </summary>
    public static double? Drop(IReadOnlyList<double> s)
    {
        // Needs at least 8 readings so both windows hold 3 each after the 2 warmup samples; a
        // 12-sample series uses start = samples 3–5 (12/6=2, raised to 3) and tail = last 3
        // (12/5=2, raised to 3).
        if (s.Count < WarmupSamples + 6) return null;
        int startN = Math.Max(3, s.Count / 6);
        int tailN = Math.Max(3, s.Count / 5);
        double start = s.Skip(WarmupSamples).Take(startN).Average();
        double tail = s.Skip(s.Count - tailN).Average();
        // A rise in performance is clamped to 0, so Drop never goes negative; a zero or negative
        // start would divide by zero and yields null instead.
        return start <= 0 ? null : Math.Max(0, (start - tail) / start * 100);
    }

    /// <summary>
    /// Média das 3 primeiras (começo) ou das 3 últimas (fim) leituras de clock.
    /// Null se não houver leitura.
    /// </summary>
    private static double? Window(IReadOnlyList<double> v, bool first) =>
        v.Count == 0 ? null : first
            ? v.Take(Math.Min(3, v.Count)).Average()
            : v.Skip(Math.Max(0, v.Count - 3)).Average();

    /// <summary>
    /// Monta o resultado de UM teste a partir do que ele reportou + as séries de sensor.
    /// Regras: queda ≥ 15% = problema; 5–15% = atenção; &lt; 5% = estável. Parar por
    /// temperatura é sempre problema. Teste que não rodou ou ficou curto demais vira
    /// Skipped com a razão.
    /// </summary>
    public static StressPartResult Evaluate(StressPart part, StressWorkloadResult wr,
        IReadOnlyList<double> series, IReadOnlyList<double> temps, IReadOnlyList<double> clocks,
        IReadOnlyList<double> powers, bool stoppedByTemp, double tempLimit, int plannedSeconds,
        IEnumerable<string>? notes = null)
    {
        var r = new StressPartResult
        {
            Part = part, Title = Title(part), Unit = Unit(part), Seconds = plannedSeconds,
            Series = series.ToList(), StoppedByTemp = stoppedByTemp,
        };
        // Caller notes come first, then the workload's own notes, so the order shown matches that
        // sequence.
        if (notes != null) r.Notes.AddRange(notes);
        r.Notes.AddRange(wr.Notes);
        // Later keys overwrite earlier ones; the RAM and VRAM branches below read their inputs
        // only from these copied extras.
        foreach (var kv in wr.Extras) r.Extras[kv.Key] = kv.Value;

        // A run that reported Ran but produced no samples is still Skipped, which keeps Average
        // and Window below from ever seeing an empty series.
        if (!wr.Ran || series.Count == 0)
        {
            r.Ran = false;
            r.Level = StressLevel.Skipped;
            r.Summary = wr.SkipReason.Length > 0
                ? wr.SkipReason
                : (wr.Ran ? "O teste terminou antes de medir (ficou curto demais)." : "Este teste não rodou neste PC.");
            return r;
        }

        r.Ran = true;
        r.Score = Average(series);
        r.DropPercent = Drop(series);
        if (temps.Count > 0) r.TempMax = temps.Max();
        if (powers.Count > 0) r.PowerMax = powers.Max();
        r.ClockStart = Window(clocks, first: true);
        r.ClockEnd = Window(clocks, first: false);
        // Clock drop needs a positive start to avoid dividing by zero; e.g. 4000 MHz to 3600 MHz
        // gives 10%, exactly ClockAttention.
        double? clockDrop = r.ClockStart is > 0 && r.ClockEnd != null
            ? Math.Max(0, (r.ClockStart.Value - r.ClockEnd.Value) / r.ClockStart.Value * 100)
            : null;

        string temp = r.TempMax == null ? "sem leitura de temperatura" : "temperatura máxima " + r.TempMax.Value.ToString("0", Br) + " °C";
        string drop = r.DropPercent == null ? "" : "perdeu " + r.DropPercent.Value.ToString("0", Br) + "% do desempenho ao longo do teste";

        switch (part)
        {
            case StressPart.Cpu:
            case StressPart.Gpu:
            case StressPart.Vram:
                // Temperature stop outranks any drop, since the series was cut short and its drop
                // is not comparable.
                if (stoppedByTemp)
                {
                    r.Level = StressLevel.Problem;
                    r.Summary = "Parou em " + (r.TempMax ?? tempLimit).ToString("0", Br)
                        + " °C: o teste foi interrompido para proteger o PC. "
                        + "Confira a refrigeração (ventoinhas, pasta térmica, poeira, fluxo de ar do gabinete).";
                }
                else if (r.DropPercent >= ProblemDrop)
                {
                    r.Level = StressLevel.Problem;
                    r.Summary = "Perdeu " + r.DropPercent.Value.ToString("0", Br) + "% do desempenho durante o teste"
                        + (clockDrop >= 3 ? " (o clock caiu " + clockDrop.Value.ToString("0", Br) + "%)" : "")
                        + "; " + temp + ". O componente reduz a velocidade quando esquenta ou bate no limite de energia.";
                }
                else if (r.DropPercent >= AttentionDrop || r.TempMax >= HotAttention || clockDrop >= ClockAttention)
                {
                    r.Level = StressLevel.Attention;
                    r.Summary = (drop.Length > 0 && r.DropPercent >= AttentionDrop ? drop + "; " : "")
                        + temp + (clockDrop >= ClockAttention ? "; o clock caiu " + clockDrop.Value.ToString("0", Br) + "%" : "")
                        + ". Ainda aguenta, mas está perto do limite.";
                }
                else
                {
                    r.Level = StressLevel.Ok;
                    r.Summary = "Estável: manteve o desempenho do começo ao fim; " + temp + ".";
                }
                // Runs after the level is set because ApplyVram only changes results that came out
                // Ok.
                if (part == StressPart.Vram) ApplyVram(r);
                break;

            case StressPart.Ram:
                // Missing extras count as 0, so a workload that reports no "ramErrors" is treated
                // as error-free.
                double errors = r.Extras.TryGetValue("ramErrors", out var e) ? e : 0;
                double totalMb = r.Extras.TryGetValue("ramTotalMb", out var t) ? t : 0;
                double availMb = r.Extras.TryGetValue("ramAvailMb", out var a) ? a : 0;
                // Without a total the free percentage stays null and the low-memory rule is
                // skipped.
                double? freePct = totalMb > 0 ? availMb / totalMb * 100 : null;

                if (errors > 0)
                {
                    r.Level = StressLevel.Problem;
                    r.Summary = errors.ToString("0", Br) + " verificações de memória falharam: dados foram lidos diferentes do que foram gravados. "
                        + "Pode ser XMP/EXPO instável ou pente com defeito.";
                }
                else if (r.DropPercent >= ProblemDrop)
                {
                    // A RAM speed drop is only Attention, never Problem; only failed verifications
                    // make RAM a Problem.
                    r.Level = StressLevel.Attention;
                    r.Summary = "A velocidade da memória caiu " + r.DropPercent.Value.ToString("0", Br)
                        + "% durante o teste (outro programa disputando a memória?).";
                }
                else if (freePct < 15)
                {
                    r.Level = StressLevel.Attention;
                    r.Summary = "Só " + freePct.Value.ToString("0", Br) + "% da RAM estava livre antes do teste: "
                        + "falta memória, e o Windows passa a usar o disco no lugar.";
                }
                else
                {
                    r.Level = StressLevel.Ok;
                    r.Summary = "Sem erros e sem queda de velocidade"
                        + (freePct == null ? "" : "; " + freePct.Value.ToString("0", Br) + "% da RAM livre") + ".";
                }
                break;

            case StressPart.Disk:
                // Safe to dereference: series is non-empty here, so Window returns a value.
                double lastWrite = Window(series, first: false)!.Value;
                // Slow sustained speed is checked before the drop, so a disk under 150 MB/s is
                // reported as slow even if it also dropped.
                if (lastWrite < DiskSlowMBs)
                {
                    r.Level = StressLevel.Attention;
                    r.Summary = "Escrita contínua de " + lastWrite.ToString("0", Br)
                        + " MB/s: lento para um SSD (parece um HDD, ou um SSD no limite).";
                }
                else if (r.DropPercent >= DiskDrop)
                {
                    r.Level = StressLevel.Attention;
                    r.Summary = "A velocidade de escrita caiu " + r.DropPercent.Value.ToString("0", Br)
                        + "% depois de alguns GB (o cache do SSD acabou). Normal em SSD comum, mas jogos que gravam muito sentem.";
                }
                else
                {
                    r.Level = StressLevel.Ok;
                    r.Summary = "Manteve " + lastWrite.ToString("0", Br) + " MB/s de escrita contínua, sem queda relevante.";
                }
                break;
        }
        return r;
    }

    /// <summary>
    /// Ajusta o resultado estável da VRAM: se outros programas já ocupavam mais de 25% da
    /// memória de vídeo antes do teste, o alerta é "feche programas para o jogo ter espaço";
    /// senão o resumo diz quanto foi reservado do total.
    /// </summary>
    private static void ApplyVram(StressPartResult r)
    {
        if (!r.Extras.TryGetValue("vramTotalMb", out double total) || total <= 0) return;
        r.Extras.TryGetValue("vramAllocatedMb", out double allocated);
        r.Extras.TryGetValue("vramOthersMb", out double others);
        string totalGb = (total / 1024).ToString("0.#", Br) + " GB";

        // 25% rule: with 8192 MB total, more than 2048 MB used by others turns an Ok into
        // Attention.
        if (r.Level == StressLevel.Ok && others > total * 0.25)
        {
            r.Level = StressLevel.Attention;
            r.Summary = "Outros programas já usavam " + (others / 1024).ToString("0.#", Br) + " GB dos "
                + totalGb + " de memória de vídeo antes do teste. Feche o que não precisa para o jogo ter mais espaço.";
        }
        else if (r.Level == StressLevel.Ok)
        {
            r.Summary = "Estável: reservou " + (allocated / 1024).ToString("0.#", Br) + " GB dos " + totalGb
                + " e manteve a velocidade; "
                + (r.TempMax.HasValue ? "temperatura máxima " + r.TempMax.Value.ToString("0", Br) + " °C." : "sem leitura de temperatura.");
        }
    }

    private static int Rank(StressLevel l) => l switch
    {
        StressLevel.Problem => 3,
        StressLevel.Attention => 2,
        StressLevel.Ok => 1,
        _ => 0,
    };

    /// <summary>
    /// Conclusão unificada: o ponto fraco é o teste com pior situação (depois, entre os de
    /// mesmo nível, o de maior queda %); se tudo foi estável, a mensagem diz isso.
    /// </summary>
    public static void Conclude(StressReport rep)
    {
        var ran = rep.Parts.Where(p => p.Ran).ToList();
        // Ties in level go to the larger drop; a null drop sorts as 0.
        var worst = ran.OrderByDescending(p => Rank(p.Level)).ThenByDescending(p => p.DropPercent ?? 0).FirstOrDefault();
        // Only parts that ran are ranked; with none, the report level is Skipped.
        rep.Level = worst?.Level ?? StressLevel.Skipped;

        // Cancellation with nothing finished gets its own headline before the "nothing ran" case.
        if (rep.Cancelled && ran.Count == 0)
        {
            rep.Headline = "Teste interrompido antes de terminar o primeiro componente.";
            return;
        }
        if (worst == null)
        {
            rep.Headline = "Nenhum teste rodou neste PC.";
            return;
        }
        if (worst.Level is StressLevel.Problem or StressLevel.Attention)
        {
            rep.Bottleneck = worst.Part;
            string what = worst.Level == StressLevel.Problem ? "O ponto fraco do PC é" : "O ponto que merece atenção é";
            rep.Headline = what + ": " + worst.Title + ". " + worst.Summary;
        }
        else
        {
            rep.Headline = "Nenhum componente perdeu desempenho: " + (rep.Cancelled ? "até onde o teste foi, " : "") + "o PC aguentou a carga de forma estável.";
        }
    }

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
}
