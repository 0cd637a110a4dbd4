/*
 * Reads Windows event-log entries through an IWinEventSource and turns the recognized ones into
 * TechErrorEvent records, each with a Portuguese title, explanation and grouping key; everything
 * else is dropped. ClassifyAll sorts the events by time and removes 6008 shutdown records that sit
 * close to a Kernel-Power event, and Group collapses events that share a Key into counted groups.
 * AfterTest, Recent and AfterInterruption each read a time range, split the events around the test
 * start into InWindow and Before, and call Judge. Judge fills in the verdict, headline, short text
 * and advice on that report, and AfterInterruption may then override what Judge wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Technician
{
    /// <summary>
    /// Tradução do que o Windows anotou sobre falha de PC pesado.
    /// Olha o log de eventos procurando queda e trava, explica em português claro o que cada
    /// sinal quer dizer e junta os repetidos para o relatório não virar lista de código assustador.
    /// </summary>
    public static class TechErrorAnalysis
    {
        /// <summary>Janela padrão do teste de estabilidade e da checagem de 7 dias.</summary>
        public const int RecentDays = 7;

        // Provedores e IDs de evento que interessam.
        public static bool Wanted(string provider, int id)
        {
            // Accepts every id from WHEA-Logger and only the listed ids from the other five
            // providers, so any other provider gives false; this is the same set of pairs for
            // which Classify returns an event.
            switch (provider)
            {
                case "Microsoft-Windows-WHEA-Logger": return true;
                case "Microsoft-Windows-Kernel-Power": return id == 41;
                case "Microsoft-Windows-WER-SystemErrorReporting": return id == 1001;
                case "EventLog": return id == 6008;
                case "Display": return id == 4101;
                case "nvlddmkm": return id == 13 || id == 14;
                default: return false;
            }
        }

        // ---------- Explicação em português claro ----------

        static readonly Dictionary<int, (string Name, string Why)> BugChecks = new()
        {
            [0x124] = ("WHEA_UNCORRECTABLE_ERROR", "Um erro de hardware que o processador não conseguiu corrigir. É o sinal clássico de overclock ou undervolt (Curve Optimizer) instável. Também pode ser memória, fonte ou placa-mãe."),
            [0x101] = ("CLOCK_WATCHDOG_TIMEOUT", "Um núcleo do processador parou de responder. Quase sempre é overclock ou undervolt (Curve Optimizer) agressivo demais."),
            [0x9C] = ("MACHINE_CHECK_EXCEPTION", "O processador acusou um erro grave de hardware. Costuma ser overclock, undervolt, calor ou fonte fraca."),
            [0x1A] = ("MEMORY_MANAGEMENT", "Problema na memória: pente com defeito, ou RAM forçada demais (XMP/EXPO, frequência ou tensão)."),
            [0x4E] = ("PFN_LIST_CORRUPT", "A memória foi lida errada. Pode ser pente ruim ou RAM instável."),
            [0x50] = ("PAGE_FAULT_IN_NONPAGED_AREA", "O Windows buscou na memória algo que não estava lá. Pode ser RAM instável ou driver com defeito."),
            [0x3B] = ("SYSTEM_SERVICE_EXCEPTION", "Um programa do sistema falhou. Pode ser driver, mas também CPU ou RAM instáveis."),
            [0x0A] = ("IRQL_NOT_LESS_OR_EQUAL", "Um driver ou a memória fez algo que não podia. Pode ser driver com defeito ou RAM instável."),
            [0xD1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "Um driver acessou a memória do jeito errado. Costuma ser driver (rede, vídeo, som) ou RAM instável."),
            [0x133] = ("DPC_WATCHDOG_VIOLATION", "Algum driver travou o sistema por tempo demais. Costuma ser driver de SSD, rede ou vídeo."),
            [0x116] = ("VIDEO_TDR_FAILURE", "A placa de vídeo parou de responder e não voltou. Pode ser overclock da GPU, driver ou calor."),
            [0x117] = ("VIDEO_TDR_TIMEOUT_DETECTED", "A placa de vídeo demorou demais para responder. Pode ser overclock da GPU, driver ou calor."),
            [0x119] = ("VIDEO_SCHEDULER_INTERNAL_ERROR", "A placa de vídeo teve um erro interno. Pode ser overclock da GPU, driver ou defeito."),
            [0xEF] = ("CRITICAL_PROCESS_DIED", "Um programa essencial do Windows morreu. Pode ser disco com problema, memória ruim ou arquivo do sistema estragado."),
            [0x7E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "Um driver falhou. Costuma ser driver com defeito."),
            [0x139] = ("KERNEL_SECURITY_CHECK_FAILURE", "O Windows achou algo estragado na memória. Pode ser driver ou RAM instável."),
            [0xF4] = ("CRITICAL_OBJECT_TERMINATION", "Um processo vital parou. Pode ser disco com problema ou memória ruim.")
        };

        /// <summary>
        /// Gpu and Other kinds are left out, so a critical PCIe error (WHEA 20, kind Other) never
        /// counts as a serious hardware error in Judge.
        /// </summary>
        static bool IsHardware(TechErrorEvent e) =>
            e.Kind is TechErrorKind.Cpu or TechErrorKind.Memory or TechErrorKind.Crash;

        /// <summary>
        /// A code missing from the table is shown as uppercase hex, for example 0x1E becomes
        /// "0x1E", and a code of 0 becomes "0x0".
        /// </summary>
        public static string BugCheckName(int code) =>
            BugChecks.TryGetValue(code, out var x) ? x.Name : "0x" + code.ToString("X");

        /// <summary>
        /// A code missing from the table gets a generic blue-screen explanation that asks the user
        /// to search for the code.
        /// </summary>
        public static string BugCheckWhy(int code) =>
            BugChecks.TryGetValue(code, out var x) ? x.Why
                : "O Windows travou com uma tela azul. O código ajuda a achar a causa: procure por ele na internet junto com o nome do seu processador.";

        /// <summary>
        /// Captures one to eight hex digits after a lowercase "0x" prefix, because there is no
        /// IgnoreCase option; only the first match is used by Classify.
        /// </summary>
        static readonly Regex HexCode = new(@"0x([0-9A-Fa-f]{1,8})", RegexOptions.Compiled);

        /// <summary>Explica um evento em português claro. null = pode ignorar.</summary>
        public static TechErrorEvent? Classify(RawWinEvent e)
        {
            // A null message becomes empty, and line breaks become spaces so the detail reads as a
            // single line in the report.
            var detail = (e.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

            // The local function captures the variable detail and reads it only when called, so
            // the truncation to 220 characters plus an ellipsis, which runs after this
            // declaration, is still applied to every event built here.
            TechErrorEvent Make(TechErrorKind kind, TechErrorSeverity sev, string key, string title, string why) =>
                new()
                {
                    TimeLocal = e.TimeLocal, Source = e.Provider, Id = e.Id,
                    Kind = kind, Severity = sev, Key = key, Title = title,
                    Explanation = why, Detail = detail
                };

            // Trunca detalhe muito longo.
            if (detail.Length > 220) detail = detail[..220] + "…";

            // Dispatches on the provider first and then on the event id; any combination not
            // handled below returns null, and ClassifyAll filters those out.
            switch (e.Provider)
            {
                case "Microsoft-Windows-WHEA-Logger":
                    // Ids 18 and 19 are processor errors (kind Cpu), while 20 and 17 are PCIe
                    // errors (kind Other); only the Cpu kind is counted by IsHardware.
                    switch (e.Id)
                    {
                        case 18:
                            return Make(TechErrorKind.Cpu, TechErrorSeverity.Critical, "whea-18",
                                "Erro grave de hardware no processador",
                                "O processador avisou o Windows de um erro interno que ele não conseguiu corrigir. É o sinal mais claro de overclock ou undervolt (Curve Optimizer) instável. Também pode ser memória, calor ou fonte fraca.");
                        case 19:
                            return Make(TechErrorKind.Cpu, TechErrorSeverity.Warning, "whea-19",
                                "Erro de hardware corrigido no processador",
                                "O processador errou uma conta e se corrigiu sozinho. Uma ou outra vez é normal. Se aparece várias vezes durante o teste, o ajuste (overclock, undervolt ou memória) está no limite e pode travar o PC.");
                        case 20:
                            return Make(TechErrorKind.Other, TechErrorSeverity.Critical, "whea-20",
                                "Erro grave em uma peça ligada ao PCIe",
                                "Uma peça ligada ao PCIe (placa de vídeo ou SSD NVMe) teve um erro que não foi corrigido. Pode ser PCIe forçado demais, peça mal encaixada ou defeito.");
                        case 17:
                            return Make(TechErrorKind.Other, TechErrorSeverity.Warning, "whea-17",
                                "Erro corrigido em uma peça ligada ao PCIe",
                                "Uma peça ligada ao PCIe (placa de vídeo ou SSD NVMe) teve um erro de comunicação e se corrigiu. Pode ser peça mal encaixada, riser ou PCIe forçado demais.");
                    }
                    // Any other WHEA id falls back to a warning whose key embeds the id, so for
                    // example id 47 forms its own "whea-47" group.
                    return Make(TechErrorKind.Other, TechErrorSeverity.Warning, "whea-" + e.Id,
                        "Erro de hardware registrado pelo Windows",
                        "O Windows registrou um erro de hardware (WHEA). Os detalhes dizem qual peça avisou. Se você mexeu em overclock ou undervolt, volte um passo e teste de novo.");

                case "Microsoft-Windows-Kernel-Power":
                    if (e.Id != 41) return null;
                    // The stop code is read as a decimal integer from the first property. When the
                    // property is missing or not a number, TryParse leaves stop at 0. For example
                    // "292" gives stop 0x124 and the key "power-41-292", so each stop code forms a
                    // separate group.
                    int stop = 0;
                    if (e.Props.Length > 0) int.TryParse(e.Props[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out stop);
                    // A stop code of 0 means no blue-screen code was recorded, so the wording
                    // points to a sudden power-off instead of naming a bug check.
                    var why = stop == 0
                        ? "O PC desligou ou reiniciou sozinho, sem avisar o Windows. Quando acontece durante um teste pesado, costuma ser overclock ou undervolt instável, fonte fraca ou calor. Também pode ser queda de energia."
                        : "O PC reiniciou sozinho com uma tela azul (" + BugCheckName(stop) + "). " + BugCheckWhy(stop);
                    return Make(TechErrorKind.Crash, TechErrorSeverity.Critical, "power-41-" + stop,
                        "O PC reiniciou ou desligou sozinho", why);

                case "Microsoft-Windows-WER-SystemErrorReporting":
                    if (e.Id != 1001) return null;
                    int code = 0;
                    // Searches the first property, or the message when there are no properties.
                    // For example "0x00000124" captures "00000124", which parses as hex to 292,
                    // giving the key "bugcheck-292" and the title "Tela azul:
                    // WHEA_UNCORRECTABLE_ERROR". With no match, code stays 0, the title reads
                    // "Tela azul: 0x0" and the explanation is the generic one.
                    var bmatch = HexCode.Match((e.Props.Length > 0 ? e.Props[0] : e.Message) ?? "");
                    if (bmatch.Success) int.TryParse(bmatch.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);
                    return Make(TechErrorKind.Crash, TechErrorSeverity.Critical, "bugcheck-" + code,
                        "Tela azul: " + BugCheckName(code),
                        "O Windows travou e reiniciou. " + BugCheckWhy(code));

                // This is a Warning, not Critical, so it does not raise the hardware count in
                // Judge; ClassifyAll also removes it when it sits near a Kernel-Power 41.
                case "EventLog":
                    if (e.Id != 6008) return null;
                    return Make(TechErrorKind.Crash, TechErrorSeverity.Warning, "shutdown-6008",
                        "Desligamento inesperado",
                        "O Windows registrou que o PC foi desligado de forma inesperada (travou, caiu a energia ou foi desligado no botão).");

                case "Display":
                    if (e.Id != 4101) return null;
                    return Make(TechErrorKind.Gpu, TechErrorSeverity.Warning, "tdr-4101",
                        "A placa de vídeo parou de responder e se recuperou",
                        "O driver da placa de vídeo travou e o Windows o reiniciou (a tela pode ter piscado). Com overclock ou undervolt da GPU pode ser instabilidade; também pode ser driver ou calor.");

                // The when guard sends every other nvlddmkm id to the default branch, which
                // returns null.
                case "nvlddmkm" when e.Id is 13 or 14:
                    return Make(TechErrorKind.Gpu, TechErrorSeverity.Warning, "gpu-nv-" + e.Id,
                        "A placa de vídeo NVIDIA acusou um erro de processamento",
                        "A GPU errou ao processar um trabalho gráfico. Costuma ser overclock ou undervolt da placa de vídeo forçado demais; também pode ser driver ou calor. Se você mexeu no clock ou na tensão da GPU, volte um passo.");

                default:
                    return null;
            }
        }

        // ---------- Lista e agrupamento ----------

        public static List<TechErrorEvent> ClassifyAll(IEnumerable<RawWinEvent> raw)
        {
            // Null results from Classify are dropped; the ! only tells the compiler that no null
            // remains. Sorting oldest first means Group's First() is the earliest event of each
            // key.
            var all = raw.Select(Classify).Where(x => x != null).Select(x => x!).OrderBy(x => x.TimeLocal).ToList();
            // Collects the times of Kernel-Power events (only id 41 survives Classify). An event
            // with id 6008 is removed when any of these times is within 10 minutes on either side:
            // with a power event at 14:00, a 6008 at 14:07 is dropped and one at 14:12 is kept.
            var power = all.Where(x => x.Source == "Microsoft-Windows-Kernel-Power").Select(x => x.TimeLocal).ToList();
            // O 6008 nasce junto com o 41: é o mesmo desligamento visto pelos dois lados.
            all.RemoveAll(x => x.Id == 6008 && power.Any(t => Math.Abs((t - x.TimeLocal).TotalMinutes) <= 10));
            return all;
        }

        /// <summary>
        /// Title, explanation, kind and detail come from the group's first element, which is the
        /// earliest when the input comes from ClassifyAll. Severity is the largest enum value in
        /// the group, so the enum's declared order decides which level wins. Groups are ordered by
        /// severity (highest first), then by count (largest first), then by first occurrence
        /// (oldest first).
        /// </summary>
        public static List<TechErrorGroup> Group(IEnumerable<TechErrorEvent> events) =>
            events.GroupBy(e => e.Key)
                .Select(g => new TechErrorGroup
                {
                    Title = g.First().Title,
                    Explanation = g.First().Explanation,
                    Kind = g.First().Kind,
                    Severity = g.Max(x => x.Severity),
                    Count = g.Count(),
                    First = g.Min(x => x.TimeLocal),
                    Last = g.Max(x => x.TimeLocal),
                    Detail = g.First().Detail
                })
                .OrderByDescending(g => g.Severity)
                .ThenByDescending(g => g.Count)
                .ThenBy(g => g.First)
                .ToList();
        // ---------- Veredito (pt-BR para o usuário final) ----------

        static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

        // O Windows às vezes marca a hora do evento um pouquinho diferente do relógio do SuperPack.
        static readonly TimeSpan Slack = TimeSpan.FromSeconds(45);

        /// <summary>Antes e depois do teste de estabilidade: aquilo que apareceu durante o teste pesa mais.</summary>
        public static TechErrorReport AfterTest(IWinEventSource src, DateTime testStart, DateTime testEnd)
        {
            // Adds one extra minute after the test so that events Windows stamps slightly late are
            // still inside the window.
            var until = testEnd.AddMinutes(1);
            var rep = new TechErrorReport { From = testStart, To = testEnd };
            // The read always spans the seven days before the current clock, not before testStart,
            // and ends one minute after now.
            var all = ClassifyAll(src.Read(DateTime.Now.AddDays(-RecentDays), DateTime.Now.AddMinutes(1)));
            // Taken right after Read, so it describes the read that was just made.
            rep.ReadError = src.LastError;
            // Window example: a test from 14:00 to 14:30 covers 13:59:15 through 14:31:00. An
            // event after 14:31 lands in neither list.
            rep.InWindow = all.Where(e => e.TimeLocal >= testStart - Slack && e.TimeLocal <= until).ToList();
            // Events earlier than the 45-second slack go to Before, which Judge uses only for the
            // extra advice about earlier errors.
            rep.Before = all.Where(e => e.TimeLocal < testStart - Slack).ToList();

            Judge(rep, duringTest: true);
            return rep;
        }

        /// <summary>Checagem fora do teste: conta os últimos <paramref name="days"/> dias.</summary>
        public static TechErrorReport Recent(IWinEventSource src, DateTime now, int days = RecentDays)
        {
            // Every event goes to Before, because Judge with duringTest false judges that list.
            var rep = new TechErrorReport { From = now.AddDays(-days), To = now };
            rep.Before = ClassifyAll(src.Read(rep.From, now.AddMinutes(1)));
            rep.ReadError = src.LastError;
            Judge(rep, duringTest: false);
            return rep;
        }

        /// <summary>
        /// Depois de um teste que não terminou: confere se o Windows registrou queda do PC
        /// desde o início do teste. Com queda, o veredito vira problema; sem queda, vira
        /// atenção com o conselho de rodar o teste de novo.
        /// </summary>
        public static TechErrorReport AfterInterruption(IWinEventSource src, DateTime testStart, DateTime now)
        {
            var rep = new TechErrorReport { From = testStart, To = now };
            // The read starts seven days before the test started, so Before can cover that whole
            // week.
            var all = ClassifyAll(src.Read(testStart.AddDays(-RecentDays), now.AddMinutes(1)));
            rep.ReadError = src.LastError;
            // There is no upper limit here: everything from 45 seconds before the test start up to
            // now counts as in the window.
            rep.InWindow = all.Where(e => e.TimeLocal >= testStart - Slack).ToList();
            rep.Before = all.Where(e => e.TimeLocal < testStart - Slack).ToList();

            // Computed before Judge runs. Crash covers Kernel-Power 41, blue-screen reports and
            // any 6008 that survived the duplicate removal in ClassifyAll.
            bool sawCrash = rep.InWindow.Any(e => e.Kind == TechErrorKind.Crash);
            // Judge runs first so its advice and counts stay in the report; the branches below
            // only replace the verdict and texts.
            Judge(rep, duringTest: true);

            // Formats the start time in 24-hour form, for example "14:05".
            var at = testStart.ToString("HH:mm", Br);
            // Any crash forces Problem with a crash headline, replacing whatever headline Judge
            // chose, while Judge's advice is kept.
            if (sawCrash)
            {
                rep.Verdict = TechVerdict.Problem;
                rep.Headline = "O PC reiniciou ou travou no meio do teste das " + at;
                rep.Short = "o PC reiniciou ou travou durante o teste";
            }
            else if (rep.Verdict != TechVerdict.Problem
                     && !(rep.ReadError != null && rep.InWindow.Count == 0 && rep.Before.Count == 0))
            {
                // Reached only when there was no crash, Judge did not already say Problem (as it
                // would for a critical WHEA 18), and the case is not the "could not read the log"
                // one, whose message is kept. The advice is inserted at position 0 so it appears
                // first.
                rep.Verdict = TechVerdict.Attention;
                rep.Headline = "O teste das " + at + " não terminou, mas o Windows não registrou queda";
                rep.Short = "o teste anterior não terminou";
                rep.Advice.Insert(0,
                    "Provavelmente o SuperPack foi fechado no meio do teste. Se o PC travou e você reiniciou à mão, o Windows pode não ter guardado o motivo: rode o teste de novo e deixe terminar.");
            }
            return rep;
        }

        static void Judge(TechErrorReport rep, bool duringTest)
        {
            // Sem leitura do Windows e sem nenhum evento = não dá para afirmar nada.
            if (rep.ReadError != null && rep.InWindow.Count == 0 && rep.Before.Count == 0)
            {
                rep.Verdict = TechVerdict.Attention;
                rep.Headline = "Não consegui ler o registro de erros do Windows";
                rep.Short = "";
                rep.Advice.Add(
                    "O Windows não deixou o SuperPack ler o registro de eventos (" + rep.ReadError + "). Abra o SuperPack como administrador e tente de novo.");
                // Returns early so no counting runs, and the report keeps only the read-failure
                // message.
                return;
            }

            // Test modes judge only the events inside the test window, while the recent check
            // judges everything it read.
            var bucket = duringTest ? rep.InWindow : rep.Before;
            // Counts critical events of kind Cpu, Memory or Crash: WHEA 18, Kernel-Power 41 and
            // blue-screen reports. A 6008 is only a Warning and is not counted.
            int hw = bucket.Count(e => e.Severity == TechErrorSeverity.Critical && IsHardware(e));
            // Counts corrected processor errors by provider and id rather than by key.
            int whea19 = bucket.Count(e => e.Id == 19 && e.Source == "Microsoft-Windows-WHEA-Logger");
            int gpu = bucket.Count(e => e.Kind == TechErrorKind.Gpu);
            int other = bucket.Count(e => e.Kind == TechErrorKind.Other);

            // Days are rounded and kept at a minimum of 1. For example, Recent with 7 days prints
            // "nos últimos 7 dias", and a span of 0.3 days prints 1.
            string period = duringTest ? "durante o teste"
                : "nos últimos " + Math.Max(1, (int)Math.Round((rep.To - rep.From).TotalDays)) + " dias";

            // One critical hardware event or three corrected processor errors is enough. Outside a
            // test the verdict stops at Attention instead of Problem.
            if (hw > 0 || whea19 >= 3)
            {
                rep.Verdict = duringTest ? TechVerdict.Problem : TechVerdict.Attention;
                // Looks for any Crash kind, Warning included. For example, one WHEA 18 plus one
                // surviving 6008 gives the "queda do PC" headline instead of the processor-error
                // one.
                if (hw > 0 && bucket.Any(e => e.Kind == TechErrorKind.Crash))
                {
                    rep.Headline = "O Windows registrou queda do PC " + period;
                    rep.Short = duringTest ? "o PC reiniciou ou travou durante o teste" : "";
                }
                else if (hw > 0)
                {
                    rep.Headline = "O processador registrou erro grave de hardware " + period;
                    rep.Short = duringTest ? "erro grave de hardware no processador durante o teste" : "";
                }
                else
                {
                    // Reached only when hw is 0, so here whea19 is at least 3.
                    rep.Headline = "O processador errou e se corrigiu " + whea19 + " vezes " + period;
                    rep.Short = duringTest ? "o processador errou " + whea19 + " vezes durante o teste" : "";
                }

                // These three advice lines are added whichever of the three headlines above was
                // chosen.
                rep.Advice.Add(
                    "Em palavras simples: a peça errou uma conta no meio do trabalho. Se for só o PC sendo forçado além do que aguenta, ele não trava sempre, mas pode travar a qualquer momento (e estragar arquivos).");
                rep.Advice.Add(
                    "O que fazer: se você mexeu em overclock ou undervolt (Curve Optimizer, PBO, tensão), volte um passo e teste de novo. Se usa XMP ou EXPO na memória, teste desligado: se o erro sumir, a memória estava forçada demais.");
                rep.Advice.Add(
                    "Se você não mexeu em nada, suspeite de calor, fonte fraca ou peça com defeito.");
            }
            else if (whea19 > 0 || gpu > 0 || other > 0 || bucket.Count > 0)
            {
                // Any event left in the bucket leads here, including one or two WHEA 19 events.
                // For example, 2 events during a test give "O Windows registrou 2 aviso(s) durante
                // o teste".
                rep.Verdict = TechVerdict.Attention;
                rep.Headline = duringTest
                    ? "O Windows registrou " + bucket.Count + " aviso(s) " + period
                    : "O Windows registrou " + bucket.Count + " aviso(s) " + period;
                rep.Short = duringTest ? "o Windows registrou aviso(s) durante o teste" : "";
                rep.Advice.Add(
                    "Avisos soltos não derrubam o PC, mas vale ler a explicação de cada um abaixo. Se aparecerem de novo, trate como sinal de instabilidade.");
            }
            else
            {
                // Reached only when the judged list is empty. In test modes, Before may still hold
                // events, which the block below reports.
                rep.Verdict = TechVerdict.Ok;
                rep.Headline = duringTest
                    ? "Nenhum erro de hardware registrado pelo Windows durante o teste"
                    : "Nenhum erro de hardware registrado pelo Windows nos últimos " + Math.Max(1, (int)Math.Round((rep.To - rep.From).TotalDays)) + " dias";
                rep.Short = "";
            }

            // Only in test modes: critical hardware events from the earlier days add a note that
            // the problem already existed before the test.
            if (duringTest && rep.Before.Count > 0)
            {
                int before = rep.Before.Count(e => e.Severity == TechErrorSeverity.Critical && IsHardware(e));
                if (before > 0)
                {
                    rep.Advice.Add(
                        "Antes do teste, nos últimos " + RecentDays + " dias, o Windows já tinha registrado " + before +
                        " erro(s) grave(s) neste PC (veja a lista acima). Isso sugere que o problema já existia.");
                }
            }
        }
    }
}
