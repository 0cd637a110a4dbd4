using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>
/// Liga o filtro do jogo ao detectar o jogo rodando; desliga ao parar. Acompanha
/// vários ao mesmo tempo e só desliga quando a última partida termina.
/// </summary>
public sealed class GameFilterWatcher : IDisposable
{
    private readonly Func<IReadOnlyList<GameEntry>> _library;
    private readonly Func<FilterSettings> _settings;
    private readonly FilterEngine _engine;
    private readonly IProcessControl _procs;
    private bool _autoOn;

    /// <summary>Partidas ativas já divulgadas: evita repetir o aviso a cada tick.</summary>
    private readonly Dictionary<string, GameEntry> _tracked = new();
    public event Action<string, bool, string>? Changed; // (jogo, ligou?, nome do filtro)

    public IReadOnlyCollection<GameEntry> Playing { get { lock (_tracked) return _tracked.Values.ToList(); } }
    public bool AutoOn => _autoOn;
    private CancellationTokenSource? _cts;

    public GameFilterWatcher(Func<IReadOnlyList<GameEntry>> library, Func<FilterSettings> settings,
        FilterEngine engine, IProcessControl? procs = null)
    {
        _library = library; _settings = settings; _engine = engine;
        _procs = procs ?? new RealProcessControl();
    }

    /// <summary>Qual filtro o jogo pede: o dele, ou o filtro geral de jogo.
    /// Neutro = nem é um filtro de verdade.</summary>
    public static ColorFilter? Resolve(GameEntry game, FilterSettings s)
    {
        var pick = s.PerGame.TryGetValue(game.Id, out var id) && !string.IsNullOrWhiteSpace(id)
            ? id : s.GameFilter;
        var f = FilterPresets.Find(pick, s.Custom)
             ?? FilterPresets.Find(s.GameFilter, s.Custom);
        return f != null && !f.IsNeutral ? f : null;
    }

    public void Tick()
    {
        var s = _settings();
        // Turning auto off undoes only a filter this watcher applied, then forgets all tracked
        // games.
        if (!s.AutoApply) { if (_autoOn) { _engine.Reset(); _autoOn = false; } lock (_tracked) _tracked.Clear(); return; }

        var library = _library();
        var running = _procs.RunningExeNames();
        // Matched by file name only, so any running process with the same exe name counts; entries
        // of type Program are ignored.
        var now = library.Where(g => g.Type != GameType.Program && g.ExePath.Length > 0
                && running.Contains(Path.GetFileName(g.ExePath)))
            .ToDictionary(g => g.Id, g => g);

        // Divulga jogos que pararam (sumiram da lista).
        foreach (var gone in _tracked.Keys.Where(id => !now.ContainsKey(id)).ToList())
        {
            var g = _tracked[gone];
            lock (_tracked) _tracked.Remove(gone);
            Changed?.Invoke(g.Name, false, "");
        }
        // Divulga novos jogos e aplica o filtro de cada um.
        foreach (var (id, g) in now)
        {
            if (_tracked.ContainsKey(id)) continue;
            lock (_tracked) _tracked[id] = g;
            var filter = Resolve(g, s);
            var name = "";
            // With several games, the last newly started one sets the active filter.
            if (filter != null) { _engine.Apply(filter); _autoOn = true; name = filter.Name; }
            else if (_autoOn) { _engine.Reset(); _autoOn = false; }
            Changed?.Invoke(g.Name, true, name);
        }

        // The filter stays on until the last tracked game ends.
        if (_tracked.Count == 0 && _autoOn) { _engine.Reset(); _autoOn = false; }
        else if (_tracked.Count > 0 && _autoOn) _engine.Reassert();
    }

    public void Start(int intervalMs = 3000)
    {
        // Calling Start again is ignored, so only one loop runs.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { Tick(); } catch { /* uma falha não derruba o app */ }
                // Cancelling interrupts the wait and ends the loop.
                try { await Task.Delay(intervalMs, ct); } catch { break; }
            }
        }, ct);
    }

    public void Stop() { try { _cts?.Cancel(); } catch { } _cts = null; }

    /// <summary>O app fechou: se um filtro automático estava ligado, devolve o Windows ao
    /// normal antes de sair (só quando ELE ligou; o do usuário nao é desligado aqui).</summary>
    public void Dispose()
    {
        Stop();
        if (_autoOn) { try { _engine.Reset(); } catch { } _autoOn = false; }
    }
}
