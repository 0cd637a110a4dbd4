using System.Text.Json;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// O que a última aplicação da Otimização Técnica mudou, guardado para o botão Desfazer
/// poder voltar o que ele fez.
///
/// O timer é um estado à parte (o helper fica no Agendador de Tarefas, não no registro):
/// o Desfazer só o desliga quando ESTA aplicação o instalou.
/// </summary>
public sealed class TechOptRecord
{
    public DateTime WhenLocal { get; set; }
    /// <summary>
    /// The record is serialized with System.Text.Json by property name, so renaming a property
    /// loses it when an older file is loaded.
    /// </summary>
    public List<string> TweakIds { get; set; } = new();     // o que a tela marcou: o Desfazer volta o estado de antes destes tweaks
    public List<string> Services { get; set; } = new();     // desabilitados por esta aplicação
    public bool Timer { get; set; }          // esta aplicação LIGOU o helper do timer de 0,5 ms
    public bool DiskRenamed { get; set; }    // o rename do C: aconteceu nesta aplicação (o nome de antes está no campo de baixo): o Desfazer só volta quando este bit é verdadeiro
    public string? PreviousDiskLabel { get; set; }
}

public sealed class TechOptStore
{
    /// <summary>Caminho do arquivo do registro da última aplicação. Null: ProgramData.</summary>
    public static Func<string?>? DefaultPathProvider;
    private readonly string _path;
    public TechOptStore(string? path = null)
    {
        // An explicit path wins over the provider, and the provider wins over the ProgramData
        // default. A provider that returns null also falls back to the default.
        _path = path ?? DefaultPathProvider?.Invoke()
            ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "otimizacao-tecnica.json");
    }
    /// <summary>
    /// A missing, unreadable or malformed file all read as "no record", so Undo cannot tell them
    /// apart.
    /// </summary>
    public TechOptRecord? Load() { try { return File.Exists(_path) ? JsonSerializer.Deserialize<TechOptRecord>(File.ReadAllText(_path)) : null; } catch { return null; } }
    /// <summary>
    /// Save failures are swallowed, so Apply can succeed with nothing saved to undo.
    /// </summary>
    public void Save(TechOptRecord r) { try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, JsonSerializer.Serialize(r)); } catch { } }
    public void Clear() { try { if (File.Exists(_path)) File.Delete(_path); } catch { } }
}

/// <summary>
/// O ajudante do timer de 0,5 ms como tarefa do Windows: registra a tarefa SuperPack Timer
/// no Agendador (no login, elevada, com o programa e o --hold-timer) e a roda no mesmo
/// instante para o efeito não esperar o próximo login. O Desfazer acha e desliga a tarefa
/// pelo mesmo nome.
/// </summary>
public sealed class TaskTimerHelper : ITimerHelper
{
    public const string TaskName = "SuperPack Timer";
    public const string Argument = "--hold-timer";
    public const string MutexName = @"Global\SuperPackTimerHelper"; // o mesmo do TimerHelperProcess

    /// <summary>Monta o /Create da tarefa para o caminho dado (o caminho vai entre aspas).</summary>
    public static string BuildCreateArguments(string exePath)
        => "/Create /TN \"" + TaskName + "\" /TR \"\\\"" + exePath + "\\\" " + Argument + "\" /SC ONLOGON /RL HIGHEST /F";

    private static int Run(string args, out string output)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("schtasks.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Both streams are read to the end before waiting. This drains the pipes so schtasks
        // cannot block on a full buffer.
        using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("schtasks não abriu");
        string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        // If the 15 s wait times out, the method returns -1, which callers treat as failure.
        p.WaitForExit(15000);
        output = o.Trim();
        // Only exit code 0 means success to the callers.
        return p.HasExited ? p.ExitCode : -1;
    }

    public bool Installed()
    {
        try { return Run("/Query /TN \"" + TaskName + "\"", out _) == 0; }
        catch { return false; }
    }

    public bool Running()
    {
        try
        {
            // o mutex do helper dura enquanto ele segura o timer: sem ele = não está segurando agora
            if (System.Threading.Mutex.TryOpenExisting(MutexName, out var m)) { m.Dispose(); return true; }
            return false;
        }
        catch { return false; }
    }

    public bool Install(out string error)
    {
        error = "";
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // ProcessPath can be null; the empty string then fails File.Exists and is reported
            // instead of thrown.
            if (!File.Exists(exe)) { error = "Não achei o programa do SuperPack para registrar."; return false; }
            int rc = Run(BuildCreateArguments(exe), out var o);
            if (rc != 0) { error = o.Length > 0 ? o : "O Windows recusou (código " + rc + ")."; return false; }
            // The result of /Run is ignored. Install still succeeds if the immediate start fails,
            // and the task starts at the next logon.
            Run("/Run /TN \"" + TaskName + "\"", out _); // já começa a segurar, sem esperar o próximo login
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    public bool Uninstall(out string error)
    {
        error = "";
        try
        {
            // A task that is not installed counts as already uninstalled, so Undo is idempotent.
            if (!Installed()) return true;
            // /End goes before /Delete so the running holder exits and the resolution is given
            // back. Its failure is ignored.
            Run("/End /TN \"" + TaskName + "\"", out _); // mata a instância que está segurando
            int rc = Run("/Delete /TN \"" + TaskName + "\" /F", out var o);
            if (rc != 0) error = o.Length > 0 ? o : "O Windows recusou (código " + rc + ").";
            return rc == 0;
        }
        catch (Exception e) { error = e.Message; return false; }
    }
}

/// <summary>
/// O corpo da tarefa do SuperPack Timer: sem tela, segura a resolução do relógio do Windows
/// em 0,5 ms enquanto o processo vive e a devolve ao sair. Um mutex global garante uma só
/// instância segurando.
/// </summary>
public static class TimerHelperProcess
{
    /// <summary>
    /// Segura até o processo ser encerrado (logoff / /End) ou até <paramref name="stop"/> dizer
    /// que pare. Se outra instância já tem o mutex, sai na hora.
    /// </summary>
    public static int Run(ITimerResolution? timer = null, Func<bool>? stop = null, string? mutexName = null)
    {
        // Taking initial ownership makes the check and the claim atomic, so two holders started at
        // the same time cannot both hold.
        using var mutex = new Mutex(true, mutexName ?? TaskTimerHelper.MutexName, out bool createdNew);
        if (!createdNew) return 0; // outra instância já está segurando o timer

        var t = timer ?? new RealTimerResolution();
        // 5000 is in 100 ns units, which is 0.5 ms.
        t.Set(5000, true);

        // sem stop: dorme de minuto em minuto até o processo morrer; com stop: confere a cada 50 ms
        while (stop == null || !stop()) Thread.Sleep(stop == null ? 60000 : 50);

        // Only reached when stop is given. Without stop, the process is killed, and Windows
        // releases the request when the process ends.
        t.Set(5000, false); // devolve a resolução ao Windows
        return 0;
    }
}

/// <summary>
/// A medição da precisão do relógio: quanto tempo uma espera de 1 ms leva de verdade,
/// em várias amostras, e o nível que isso dá (Preciso até 2 ms, Médio até 4 ms, Grosso acima).
/// </summary>
public sealed class TimerPrecision
{
    public int Samples { get; init; }
    public double AvgMs { get; init; }        // média de quanto uma espera de 1 ms levou
    public double MinMs { get; init; }
    public double P99Ms { get; init; }
    public double MaxMs { get; init; }        // o pior
    public double? TimerMs { get; init; }     // resolução atual do relógio do Windows, se deu para ler
    public DateTime WhenLocal { get; init; }  // quando mediu

    /// <summary>A média em linguagem de técnico.</summary>
    public string Level => AvgMs <= 2.0 ? "Preciso" : AvgMs <= 4.0 ? "Médio" : "Grosso";

    /// <summary>Explicação em português para a tela.</summary>
    public string Explanation => Level switch
    {
        "Preciso" => $"O relógio está fino: uma espera de 1 ms leva cerca de {AvgMs.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} ms. Jogos, mouse e áudio acordam na hora certa.",
        "Médio" => $"O relógio está no meio do caminho: uma espera de 1 ms leva cerca de {AvgMs.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} ms. Dá para melhorar com o timer de 0,5 ms.",
        _ => $"O relógio está no padrão do Windows: uma espera de 1 ms leva cerca de {AvgMs.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} ms (ele só bate a cada 15,6 ms). O timer de 0,5 ms deixa isso bem mais regular.",
    };
}

public static class TimerMeasure
{
    /// <summary>
    /// Tira as medidas: dorme 1 ms várias vezes e mede com o Stopwatch quanto cada espera
    /// levou. Os parâmetros permitem trocar a espera e a leitura do relógio nos testes.
    /// </summary>
    public static TimerPrecision Run(int samples = 300, Func<double>? sleepOnceMs = null,
                                     Func<double?>? timerNowMs = null, CancellationToken ct = default)
    {
        sleepOnceMs ??= () =>
        {
            var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            Thread.Sleep(1);
            return (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        };
        // Null when the resolution could not be read; it is passed through to TimerMs unchanged.
        timerNowMs ??= () => { var r = TimerQuery.Read(); return r?.CurrentMs; };

        var list = new List<double>(samples);
        for (int i = 0; i < samples && !ct.IsCancellationRequested; i++)
            list.Add(sleepOnceMs());
        // Cancelling before the first sample leaves one zero sample, so Average and indexing never
        // throw on an empty list. The result then shows as Preciso.
        if (list.Count == 0) list.Add(0);

        list.Sort();
        // This is the nearest-rank percentile. For 300 samples, ceil(297) - 1 = 296, the 297th
        // value. For 1 sample the index is 0.
        int p99 = Math.Min(list.Count - 1, (int)Math.Ceiling(list.Count * 0.99) - 1);
        return new TimerPrecision
        {
            Samples = list.Count,
            AvgMs = list.Average(),
            MinMs = list[0],
            MaxMs = list[^1],
            P99Ms = list[Math.Max(0, p99)],
            TimerMs = timerNowMs(),
            WhenLocal = DateTime.Now,
        };
    }
}

/// <summary>
/// O relógio do Windows em milissegundos: a resolução atual, a mais fina e a mais grossa
/// que o sistema aceita.
/// </summary>
public readonly record struct TimerReading(double CurrentMs, double FinestMs, double CoarsestMs);

public static class TimerQuery
{
    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint minimum, out uint maximum, out uint current);

    /// <summary>A resolução atual do relógio do Windows (menor é melhor). Null se o Windows recusar.</summary>
    public static TimerReading? Read()
    {
        try
        {
            // as 3 saídas vêm em unidades de 100 ns: o "minimum" é a resolução mais grossa, o "maximum" a mais fina
            if (NtQueryTimerResolution(out var max, out var min, out var cur) != 0) return null;
            // Dividing by 10000 turns 100 ns units into ms, so 156250 becomes 15.625 ms.
            return new(cur / 10_000.0, min / 10_000.0, max / 10_000.0);
        }
        catch { return null; }
    }

    // programas conhecidos que mexem no relógio do Windows, procurados pelo nome do processo
    private static readonly string[] KnownTools = { "ISLC", "Intelligent standby list cleaner", "SetTimerResolution", "TimerResolution", "TimerTool", "TimerSet" };

    /// <summary>
    /// Programas conhecidos que estão mexendo no relógio agora, pelo nome do processo em
    /// execução. O parâmetro permite trocar a lista de processos nos testes.
    /// </summary>
    public static List<string> KnownHolders(Func<IEnumerable<string>>? processNames = null)
    {
        IEnumerable<string> names;
        // Names of processes that cannot be read become "", and "" contains none of the tool
        // names.
        try { names = (processNames ?? (() => System.Diagnostics.Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } })))().ToList(); }
        catch { return new(); }

        // Matching is by substring, case-insensitive. A process whose name contains
        // "TimerResolution" also matches "TimerResolution" in a longer name.
        return KnownTools
            .Where(k => names.Any(n => n.Contains(k, StringComparison.OrdinalIgnoreCase)))
            .Select(k => k == "Intelligent standby list cleaner" ? "ISLC" : k) // o nome longo é o próprio ISLC
            .Distinct()
            .ToList();
    }
}
