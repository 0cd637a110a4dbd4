using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Games;

public sealed class AffinityTarget
{
    public string Id { get; init; } = "";       // id do preset
    public string ExePath { get; init; } = "";  // caminho do jogo/cliente a vigiar
    public bool NoCpu0 { get; init; }
    public bool SingleCcd { get; init; }
    public bool NoSmt { get; init; }
}

/// <summary>Acesso ao SO para ler/definir afinidade. Abstrato => testavel com fake.</summary>
public interface IAffinityProcesses
{
    /// <summary>PIDs (+ start ticks) dos processos com este nome de ficheiro.</summary>
    IReadOnlyList<(int pid, long startTicks)> Find(string exeFileName);
    /// <summary>
    /// May throw; the watcher treats a throw as "try again next tick".
    /// </summary>
    void SetAffinity(int pid, ulong mask);
}

public sealed class WindowsAffinityProcesses : IAffinityProcesses
{
    public IReadOnlyList<(int pid, long startTicks)> Find(string exeFileName)
    {
        var list = new List<(int, long)>();
        try
        {
            var name = Path.GetFileNameWithoutExtension(exeFileName);
            foreach (var p in Process.GetProcessesByName(name))
            {
                // StartTime throws for protected or exited processes; those are skipped.
                try { list.Add((p.Id, p.StartTime.Ticks)); } catch { }   // ignora processos sem acesso
                p.Dispose();
            }
        }
        catch { }
        return list;
    }

    public void SetAffinity(int pid, ulong mask)
    {
        using var p = Process.GetProcessById(pid);
        // The 64-bit mask is cast to IntPtr, matching the ProcessorAffinity type.
        p.ProcessorAffinity = (IntPtr)mask;
    }
}

/// <summary>
/// Vigia em background os jogos/clientes dos presets ativos. Sempre que um aparece,
/// aplica a afinidade. Nao repete processos ja tratados (controla por pid+starttime).
/// </summary>
public sealed class GameAffinityWatcher : IDisposable
{
    private readonly Func<IReadOnlyList<AffinityTarget>> _targets;
    private readonly IAffinityProcesses _procs;
    private readonly Func<CpuTopology> _topology;
    /// <summary>
    /// The key is pid plus start time, so a reused pid from a new process is treated as new.
    /// </summary>
    private readonly HashSet<(int, long)> _applied = new();
    private CancellationTokenSource? _cts;
    private CpuTopology? _cached;

    public event Action<string, ulong>? Applied;

    public GameAffinityWatcher(Func<IReadOnlyList<AffinityTarget>> targets, IAffinityProcesses? procs = null, Func<CpuTopology>? topology = null)
    {
        _targets = targets;
        _procs = procs ?? new WindowsAffinityProcesses();
        _topology = topology ?? CpuTopologyReader.Read;
    }

    /// <summary>Uma passagem de vigia. Devolve quantos processos atualizou.</summary>
    public int Tick()
    {
        int changed = 0;
        var targets = _targets();
        if (targets.Count == 0) return 0;
        // Topology is read once and cached for the life of the watcher.
        _cached ??= _topology();
        foreach (var t in targets)
        {
            var mask = AffinityPlanner.Mask(_cached, t.NoCpu0, t.SingleCcd, t.NoSmt);
            if (mask is null) continue; // filtro nao aplicavel nesta CPU => no-op
            foreach (var (pid, start) in _procs.Find(Path.GetFileName(t.ExePath)))
            {
                // Add returns false for a process already handled, so each process is set only
                // once.
                if (!_applied.Add((pid, start))) continue; // ja tratado
                try { _procs.SetAffinity(pid, mask.Value); changed++; Applied?.Invoke(t.Id, mask.Value); }
                catch { _applied.Remove((pid, start)); } // tenta de novo no proximo tick
            }
        }
        // Clearing can make old live processes get the same mask set again, which is harmless.
        if (_applied.Count > 500) _applied.Clear(); // limita a memoria de processos ja tratados
        return changed;
    }

    public void Start(int intervalMs = 3000)
    {
        // A second Start while running does nothing.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { Tick(); } catch { }
                // Cancellation throws inside Delay, which ends the loop.
                try { await Task.Delay(intervalMs, ct); } catch { break; }
            }
        }, ct);
    }

    /// <summary>
    /// After Stop, Start can begin a new loop.
    /// </summary>
    public void Stop() { try { _cts?.Cancel(); } catch { } _cts = null; }
    public void Dispose() => Stop();
}
