/*
 * Turns a HealthInput of optional PC readings into a 0-100 score, a label, per-area scores, a list
 * of issues and a full checklist. Evaluate turns each non-null signal into a Factor scored 0-1,
 * mostly through Scale, and files it under one of the five areas in Weights. Areas with no factors
 * are left out, and their weight is spread over the rest. Each area's points are its average
 * factor score times its rescaled maximum, and every factor's share of the lost points becomes a
 * HealthItem. When that share reaches 0.5 it also becomes a HealthIssue.
 */
using System.Globalization;

namespace ObvoTor.SuperPack.Core.Health;

/// <summary>Sinais do PC e do SuperPack. Cada campo null = não deu pra ler (e é descontado do cálculo, nunca vira nota baixa por falta de leitura).</summary>
public sealed class HealthInput
{
    public int? TweaksOn { get; init; }
    public int? TweaksTotal { get; init; }
    public double? DiskFreePercent { get; init; }
    public long? JunkBytes { get; init; }
    public bool? DiskHealthy { get; init; }
    public bool? PendingReboot { get; init; }
    public int? RestorePointAgeDays { get; init; }
    /// <summary>
    /// Restore point age has its own known flag because a null age is meaningful here: when
    /// RestoreKnown is true and RestorePointAgeDays is null, Evaluate reads it as "no restore point
    /// exists" and scores it 0, not as a missing reading.
    /// </summary>
    public bool RestoreKnown { get; init; }
    public int? GpuDriverAgeDays { get; init; }
    public int? StartupItems { get; init; }
    public double? BootSeconds { get; init; }
    public double? RamPercent { get; init; }
    public int? Processes { get; init; }
    public double? CpuTemp { get; init; }
    public double? GpuTemp { get; init; }
    public int? ThermalAlertsWeek { get; init; }
}

/// <summary>Um ponto que está custando pontos — vira um problema com o que corrigir.</summary>
public sealed class HealthIssue
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public HealthArea Area { get; init; }
    public double Loss { get; init; }
    public string Target { get; init; } = "";
    public string Button { get; init; } = "Ver";
    /// <summary>
    /// Issues always show at least 1 point lost, so a loss of 0.5 (the smallest that becomes an
    /// issue) displays as 1.
    /// </summary>
    public int LossRounded => Math.Max(1, (int)Math.Round(Loss));
}

/// <summary>Um critério da tela "O que seu PC tem": verde passou, cinza ainda não tem leitura e cita a página do jeito, vermelho custa pontos.</summary>
public sealed class HealthItem
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public HealthArea Area { get; init; }
    public bool Ok { get; init; }
    /// <summary>Sem leitura nenhuma (SMART não respondeu, por exemplo). Aí não cabe nota nem "tudo bem" — cabe dizer que falta leitura.</summary>
    public bool NoData { get; init; }
    public double Loss { get; init; }
    public string Target { get; init; } = "";
    public string Button { get; init; } = "";
    /// <summary>
    /// Unlike HealthIssue, a passing item can show 0: losses up to 0.05 round to 0, and anything
    /// above shows at least 1.
    /// </summary>
    public int LossRounded => Loss <= 0.05 ? 0 : Math.Max(1, (int)Math.Round(Loss));
}

/// <summary>Nota de um bloco (0-100) e quanto ele puxa no total.</summary>
public sealed class AreaScore
{
    public string Name { get; init; } = "";
    public HealthArea Area { get; init; }
    /// <summary>
    /// MaxPoints is the area's weight after rescaling to the available areas, so it can exceed the
    /// value in Weights. Areas without data keep every number at 0 and Available false.
    /// </summary>
    public double MaxPoints { get; init; }
    public double Points { get; init; }
    public double Score { get; init; }
    public bool Available { get; init; }
}

public sealed class HealthReport
{
    public int Score { get; init; }
    public string Label { get; init; } = "";
    public IReadOnlyList<AreaScore> Areas { get; init; } = Array.Empty<AreaScore>();
    public IReadOnlyList<HealthIssue> Issues { get; init; } = Array.Empty<HealthIssue>();
    public IReadOnlyList<HealthItem> Items { get; init; } = Array.Empty<HealthItem>();
}

/// <summary>
/// The Weights order is also the order of Areas and Items in the report.
/// </summary>
public static class PcHealth
{
    /// <summary>Bloco do que pesa quando o bloco existe: soma dá 100.</summary>
    public static readonly (HealthArea Area, string Name, int Max)[] Weights =
    {
        (HealthArea.Optimizations, "Otimizações", 30),
        (HealthArea.Storage, "Armazenamento", 20),
        (HealthArea.Stability, "Estabilidade", 20),
        (HealthArea.Startup, "Inicialização e memória", 15),
        (HealthArea.Temperature, "Temperatura", 15)
    };

    /// <summary>
    /// Percentages and years are formatted in Brazilian Portuguese, so 1.5 years prints as "1,5".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>O que foi calculado por um fator, antes de virar falha ou ponto que passou — a mesma régua da nota e da tela de detalhes.</summary>
    private sealed class Factor
    {
        /// <summary>
        /// Score is the factor's own grade from 0 to 1, before area weighting.
        /// </summary>
        public double Score;
        public string Title = "";
        public string Detail = "";
        public string Target = "";
        public string Button = "";
        /// <summary>
        /// Name and OkDetail replace Title and Detail when the factor passes. When they are null,
        /// the failing texts are shown instead.
        /// </summary>
        public string? Name;
        public string? OkDetail;
    }

    /// <summary>
    /// Thresholds are inclusive: 90 is Excelente, 89 is Bom, 69 is Regular, 39 is Crítico.
    /// </summary>
    public static string Label(int score)
        => score >= 90 ? "Excelente" : score >= 70 ? "Bom" : score >= 40 ? "Regular" : "Crítico";

    /// <summary>1 no melhor e "floor" no pior. good/bad dizem onde começa o bom (1) e o ruim (floor) de cada sinal. 0-1.</summary>
    public static double Scale(double value, double good, double bad, double floor = 0)
    {
        // t is how far value has moved from good toward bad. It works in either direction, for
        // example Scale(15, 25, 5) gives t = (15-25)/(5-25) = 0.5 and a result of 0.5. If good
        // equals bad, t is 1 and the result is floor.
        var t = good == bad ? 1.0 : (value - good) / (bad - good);
        t = Math.Clamp(t, 0.0, 1.0);
        // floor keeps the worst result above zero: Scale(60, 30, 90, 0.3) gives t = 0.5, so 1 -
        // 0.5*0.7 = 0.65.
        return 1.0 - t * (1.0 - floor);
    }

    public static HealthReport Evaluate(HealthInput x)
    {
        var factors = new Dictionary<HealthArea, List<Factor>>();
        // Every area gets an empty list up front, so the indexed lookups below and the Count
        // checks later never miss a key.
        foreach (var (area, _, _) in Weights) factors[area] = new List<Factor>();

        // Needs a positive total and a known "on" count. The ratio is clamped, so more on than
        // total scores 1, and the missing count never goes negative.
        if (x.TweaksTotal is { } todasOt and > 0 && x.TweaksOn is { } ligadasOt)
        {
            var faltam = Math.Max(0, todasOt - ligadasOt);
            factors[HealthArea.Optimizations].Add(new Factor
            {
                Score = Math.Clamp((double)ligadasOt / todasOt, 0, 1),
                Title = $"{faltam}{(faltam == 1 ? " otimização desligada" : " otimizações desligadas")}",
                Detail = $"{ligadasOt} de {todasOt} recomendadas estão ligadas.",
                Target = "n-otimizacoes",
                Button = "Aplicar",
                Name = "Otimizações recomendadas",
                OkDetail = $"{ligadasOt} de {todasOt} estão ligadas."
            });
        }
        // 25% free or more scores 1, and 5% or less scores 0.
        if (x.DiskFreePercent is { } livre)
            factors[HealthArea.Storage].Add(new Factor
            {
                Score = Scale(livre, 25, 5, 0),
                Title = "Pouco espaço livre no disco",
                Detail = $"{livre.ToString("0", Br)}% livre. Abaixo de 25% o Windows e os jogos ficam mais lentos.",
                Target = "n-impulso", Button = "Liberar espaço",
                Name = "Espaço livre no disco",
                OkDetail = $"{livre.ToString("0", Br)}% livre: espaço de sobra."
            });
        if (x.JunkBytes is { } lixo)
        {
            // Bytes become MiB. 200 MB or less scores 1 and 5000 MB or more scores 0, so 2600 MB
            // scores 0.5.
            var mb = lixo / 1048576.0;
            factors[HealthArea.Storage].Add(new Factor
            {
                Score = Scale(mb, 200, 5000, 0),
                Title = $"Dá para liberar {Boost.BoostFormat.Bytes(lixo)}",
                Detail = "Temporários, caches e restos de atualização que o Impulso limpa.",
                Target = "n-impulso", Button = "Limpar",
                Name = "Arquivos temporários e caches",
                OkDetail = $"Só {Boost.BoostFormat.Bytes(lixo)} acumulados: pouco lixo."
            });
        }
        // A failing SMART check scores 0.2, not 0, so it costs 80% of its share.
        if (x.DiskHealthy is { } saudeBoa)
            factors[HealthArea.Storage].Add(new Factor
            {
                Score = saudeBoa ? 1.0 : 0.2,
                Title = "O disco pede atenção",
                Detail = "O SMART do disco avisou que algo não está normal. Faça backup do que importa.",
                Target = "n-monitor", Button = "Ver",
                Name = "Saúde do disco (SMART)",
                OkDetail = "O disco não mostra nenhum aviso."
            });

        // A pending reboot is all-or-nothing: 0 when one is pending, 1 when not.
        if (x.PendingReboot is { } reboot)
            factors[HealthArea.Stability].Add(new Factor
            {
                Score = reboot ? 0 : 1,
                Title = "O Windows espera um reinício",
                Detail = "Atualizações ou ajustes só terminam depois de reiniciar.",
                Target = "_reboot", Button = "Reiniciar",
                Name = "Reinício pendente",
                OkDetail = "O Windows não está esperando reinício."
            });
        if (x.RestoreKnown)
        {
            // A missing age becomes double.MaxValue, so "no restore point" falls into the 0
            // bracket.
            var idade = x.RestorePointAgeDays is { } d ? d : double.MaxValue;
            // Steps, not a slope: up to 7 days scores 1, 8-30 days scores 0.5, and older scores 0.
            var dia = idade <= 7 ? 1.0 : idade <= 30 ? 0.5 : 0.0;
            factors[HealthArea.Stability].Add(new Factor
            {
                Score = dia,
                Title = x.RestorePointAgeDays == null ? "Nenhum ponto de restauração" : "Ponto de restauração antigo",
                Detail = x.RestorePointAgeDays is { } d2 ? $"O último tem {d2} dia{(d2 == 1 ? "" : "s")}. Crie um para poder voltar atrás." : "Crie um para poder voltar o Windows ao estado de hoje se algo der errado.",
                Target = "n-restauracao", Button = "Criar ponto",
                Name = "Ponto de restauração",
                OkDetail = x.RestorePointAgeDays is { } d3 ? $"O último tem {d3} dia{(d3 == 1 ? "" : "s")}." : ""
            });
        }
        // Up to 365 days scores 1, and 1095 days or more hits the 0.3 floor. At 730 days t is 0.5,
        // giving 0.65, and the text shows "2" years.
        if (x.GpuDriverAgeDays is { } driver)
            factors[HealthArea.Stability].Add(new Factor
            {
                Score = Scale(driver, 365, 1095, 0.3),
                Title = "Driver de vídeo desatualizado",
                Detail = $"O driver instalado tem {Math.Round(driver / 365.0, 1).ToString("0.#", Br)} ano(s). Versões novas costumam trazer FPS e correções.",
                Target = "n-drivers", Button = "Atualizar",
                Name = "Driver de vídeo",
                OkDetail = $"O driver instalado tem {Math.Round(driver / 365.0, 1).ToString("0.#", Br)} ano(s): está em dia."
            });

        // 8 items or fewer score 1, and 25 or more hit the 0.2 floor.
        if (x.StartupItems is { } itens)
            factors[HealthArea.Startup].Add(new Factor
            {
                Score = Scale(itens, 8, 25, 0.2),
                Title = $"{itens} programas abrem junto com o Windows",
                Detail = "Desligar os que você não usa acelera o boot e libera memória.",
                Target = "n-otimizacoes.inicializacao", Button = "Ver lista",
                Name = "Programas que abrem com o Windows",
                OkDetail = $"{itens} programas: número razoável."
            });
        // 30 s or less scores 1, and 90 s or more hits 0.3.
        if (x.BootSeconds is { } boot)
            factors[HealthArea.Startup].Add(new Factor
            {
                Score = Scale(boot, 30, 90, 0.3),
                Title = $"O PC leva {Math.Round(boot)} s para ligar",
                Detail = "Acima de 30 s costuma ser excesso de programas na inicialização.",
                Target = "n-otimizacoes.inicializacao", Button = "Ver lista",
                Name = "Tempo para ligar o PC",
                OkDetail = $"{Math.Round(boot)} s: rápido."
            });
        // 60% RAM or less scores 1, and 90% or more hits 0.3.
        if (x.RamPercent is { } ram)
            factors[HealthArea.Startup].Add(new Factor
            {
                Score = Scale(ram, 60, 90, 0.3),
                Title = $"RAM em {ram.ToString("0", Br)}% sem jogo aberto",
                Detail = "Programas em segundo plano ocupam memória que os jogos poderiam usar.",
                Target = "n-impulso", Button = "Limpar",
                Name = "Memória RAM em repouso",
                OkDetail = $"{ram.ToString("0", Br)}% em uso sem jogo aberto: tem folga."
            });
        // 150 processes or fewer score 1, and 320 or more hit 0.4.
        if (x.Processes is { } procs)
            factors[HealthArea.Startup].Add(new Factor
            {
                Score = Scale(procs, 150, 320, 0.4),
                Title = $"{procs} processos em execução",
                Detail = "Muitos processos disputam CPU e memória.",
                Target = "n-otimizacoes.inicializacao", Button = "Ver lista",
                Name = "Processos em execução",
                OkDetail = $"{procs} processos: número normal."
            });

        // The CPU falls from 1 at 70 °C to 0 at 90 °C. The GPU below uses 72 to 88 °C.
        if (x.CpuTemp is { } cpu)
            factors[HealthArea.Temperature].Add(new Factor
            {
                Score = Scale(cpu, 70, 90, 0.0),
                Title = $"CPU em {Math.Round(cpu)} °C",
                Detail = "Acima de 70 °C em repouso é alto. Veja a ventilação do PC.",
                Target = "n-monitor", Button = "Ver",
                Name = "Temperatura do processador",
                OkDetail = $"{Math.Round(cpu)} °C: tranquilo."
            });
        if (x.GpuTemp is { } gpu)
            factors[HealthArea.Temperature].Add(new Factor
            {
                Score = Scale(gpu, 72, 88, 0.0),
                Title = $"GPU em {Math.Round(gpu)} °C",
                Detail = "Acima de 72 °C em repouso é alto. Veja a ventilação do PC.",
                Target = "n-monitor", Button = "Ver",
                Name = "Temperatura da placa de vídeo",
                OkDetail = $"{Math.Round(gpu)} °C: tranquilo."
            });
        // Zero alerts scores 1, and five or more hit 0.2.
        if (x.ThermalAlertsWeek is { } quentes)
            factors[HealthArea.Temperature].Add(new Factor
            {
                Score = Scale(quentes, 0, 5, 0.2),
                Title = $"{quentes} aviso{(quentes == 1 ? "" : "s")} de calor nos últimos dias",
                Detail = "O PC esquentou além do normal durante o uso.",
                Target = "n-monitor", Button = "Ver",
                Name = "Avisos de calor",
                OkDetail = quentes == 0 ? "Nenhum aviso de calor nos últimos dias." : $"{quentes} aviso(s) de calor: pouco."
            });

        // Peso somado só dos blocos com informação: assim o mesmo PC dá a mesma nota de manhã
        // (WMI ainda não respondeu) e à tarde, sem penalizar o que ainda não foi lido.
        var available = Weights.Where(w => factors[w.Area].Count > 0).Sum(w => w.Max);
        // Only happens when no signal at all was read. Areas are all unavailable, and Issues and
        // Items stay empty.
        if (available == 0)
        {
            // PC sem nenhum dado seu ainda: não existe "Crítico", existe "vou calcular".
            return new HealthReport { Score = 0, Label = "Calculando",
                Areas = Weights.Select(w => new AreaScore { Area = w.Area, Name = w.Name }).ToList() };
        }

        // Rescales the weights of the areas that have data so they sum to 100. Without
        // temperature, available is 85 and Optimizations is worth 30*100/85 ≈ 35.3.
        var unit = 100.0 / available;
        var areas = new List<AreaScore>();
        var issues = new List<HealthIssue>();
        var points = new List<HealthItem>();
        double score = 0;
        foreach (var (area, name, max) in Weights)
        {
            var list = factors[area];
            if (list.Count == 0)
            {
                // An area without factors adds no points and no issues. It appears only as a gray
                // NoData item that points to where the reading comes from.
                areas.Add(new AreaScore { Area = area, Name = name });
                var (okDetail, target, button) = NoDataNote(area);
                points.Add(new HealthItem { Area = area, Title = "Ainda sem dados", Detail = okDetail, NoData = true, Target = target, Button = button });
                continue;
            }
            // All factors in an area weigh the same, whatever the signal.
            var avg = list.Average(f => f.Score);
            var maxPts = max * unit;
            score += avg * maxPts;
            areas.Add(new AreaScore { Area = area, Name = name, MaxPoints = maxPts, Points = avg * maxPts, Score = avg, Available = true });
            foreach (var f in list)
            {
                // The area's points are split evenly among its factors, and each factor loses its
                // share times (1 - score). With Storage at 20 points, three factors and one
                // scoring 0.5, the loss is 20/3*0.5 ≈ 3.33. The losses of an area add up to maxPts
                // minus its points.
                var loss = maxPts / list.Count * (1 - f.Score);
                // Losses under half a point count as passed: the item shows Name and OkDetail, has
                // no button, and creates no issue.
                var issue = loss >= 0.5;
                points.Add(new HealthItem
                {
                    Area = area,
                    Title = issue ? f.Title : f.Name ?? f.Title,
                    Detail = issue ? f.Detail : f.OkDetail ?? f.Detail,
                    Ok = !issue, Loss = loss,
                    Target = issue ? f.Target : "",
                    Button = issue ? f.Button : ""
                });
                if (!issue) continue;
                issues.Add(new HealthIssue { Area = area, Title = f.Title, Detail = f.Detail, Loss = loss, Target = f.Target, Button = f.Button });
            }
        }
        // The sum cannot exceed 100 when every factor is within 0-1. The clamp only guards the
        // rounding into the label's range.
        var total = (int)Math.Round(Math.Clamp(score, 0, 100));
        // Issues are sorted with the biggest loss first, while Items keep the area order of
        // Weights.
        return new HealthReport { Score = total, Label = Label(total), Areas = areas, Issues = issues.OrderByDescending(i => i.Loss).ToList(), Items = points };
    }
    /// <summary>
    /// Gives the text and the destination page for an area with no readings. Startup falls into the
    /// default, so its item has no target or button.
    /// </summary>
    private static (string okDetail, string target, string button) NoDataNote(HealthArea area)
        => area switch
        {
            HealthArea.Temperature => ("Sem leitura de temperatura ainda. Abra o Monitor de Hardware para o SuperPack medir CPU e GPU; depois esta parte entra na nota.", "n-monitor", "Abrir o Monitor"),
            HealthArea.Optimizations => ("O SuperPack ainda está lendo quais otimizações estão ligadas.", "n-otimizacoes", "Ver"),
            HealthArea.Storage => ("O SuperPack ainda está lendo o espaço do disco.", "n-impulso", "Ver"),
            HealthArea.Stability => ("O SuperPack ainda está lendo o estado do Windows.", "n-restauracao", "Ver"),
            _ => ("O SuperPack ainda está lendo esta parte do PC.", "", "")
        };
}
