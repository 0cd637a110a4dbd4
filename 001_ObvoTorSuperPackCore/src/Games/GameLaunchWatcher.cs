using System.IO;

namespace ObvoTor.SuperPack.Core.Games;

/// Observa a biblioteca: dispara "iniciou" quando o EXE de um jogo passa a existir na lista de
/// processos e "encerrou" quando some. Compara por NOME do EXE, que e o que o ProcessControl traz.
public sealed class GameLaunchWatcher : IDisposable
{
    /// <summary>
    /// Called on every tick, so additions and removals show up on the next poll.
    /// </summary>
    private readonly Func<IReadOnlyList<GameEntry>> _library;
    private readonly IProcessControl _procs;
    /// <summary>
    /// Keyed by game Id. A game present here has already raised Started and has not yet raised
    /// Ended.
    /// </summary>
    private readonly Dictionary<string, GameEntry> _playing = new();
    private CancellationTokenSource? _cts;

    public IReadOnlyCollection<GameEntry> Playing { get { lock (_playing) return _playing.Values.ToList(); } }
    public event Action<GameEntry, ISet<string>>? Started;
    public event Action<GameEntry>? Ended;

    public GameLaunchWatcher(Func<IReadOnlyList<GameEntry>> library, IProcessControl? procs = null)
    {
        _library = library;
        _procs = procs ?? new RealProcessControl();
    }

    public void Tick()
    {
        var lib = _library();
        var running = _procs.RunningExeNames();
        // Program entries and entries without an EXE path are never tracked.
        foreach (var g in lib.Where(x => x.Type != GameType.Program && x.ExePath.Length > 0))
        {
            // Only the file name is compared, so two games whose EXEs share a name both count as
            // running.
            var isPlaying = running.Contains(Path.GetFileName(g.ExePath));
            if (isPlaying && !_playing.ContainsKey(g.Id))
            {
                lock (_playing) _playing[g.Id] = g;
                // The running set is passed so handlers can inspect other processes without a
                // second query.
                Started?.Invoke(g, running);
            }
            else if (!isPlaying && _playing.ContainsKey(g.Id))
            {
                lock (_playing) _playing.Remove(g.Id);
                Ended?.Invoke(g);
            }
        }
        // Jogo que saiu da biblioteca no meio da sessao nunca chega a "Ended" pelo laco acima:
        // encerra aqui pra nao ficar preso na lista de jogando.
        foreach (var id in _playing.Keys.Where(id => lib.All(x => x.Id != id)).ToList())
        {
            var g = _playing[id];
            lock (_playing) _playing.Remove(id);
            Ended?.Invoke(g);
        }
    }

    public void Start(int intervalMs = 3000)
    {
        // A second Start while running is ignored; Stop must be called first to change the
        // interval.
        if (_cts is not null)
            return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { Tick(); } catch { /* falha de leitura no poll nao pode derrubar o laco */ }
                // Cancellation during the delay throws and ends the loop.
                try { await Task.Delay(intervalMs, ct); } catch { break; }
            }
        }, ct);
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { /* ja cancelado/descartado */ }
        _cts = null;
    }

    public void Dispose() => Stop();
}
