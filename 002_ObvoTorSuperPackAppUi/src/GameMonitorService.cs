using System.Diagnostics;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>O monitor de jogo do app: grava a sessão (FPS pelo PresentMon, uso e sensores), mostra ao vivo, guarda
/// as sessões e abre o relatório no fim. Vive o tempo do app; as telas só assinam os eventos.</summary>
public sealed class GameMonitorService : IDisposable
{
    private const int ToggleKeyId = 7;
    private readonly GameMonitorSettingsStore _settingsStore;
    private SynchronizationContext _ui;
    private readonly Dictionary<string, (int Samples, int Count, double CpuSum, bool Background)> _procs = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<int, (string Name, TimeSpan Cpu, bool Background)> _lastCpu = new();
    private DateTime _lastCpuAt;
    private SessionMonitor? _monitor;
    private BenchmarkPage.GameProcess? _game;
    private string _label = "", _quality = "";
    private DateTime _started;
    private HotKeyWindow? _keys;

    /// <summary>Caminho do PresentMon (trocável em teste); null sem o medidor.</summary>
    public static Func<string?> PresentMonPath = ToolLocator.FindPresentMon;

    public GameMonitorService(GameSessionStore? store = null, GameMonitorSettingsStore? settings = null)
    {
        Store = store ?? new GameSessionStore();
        _settingsStore = settings ?? new GameMonitorSettingsStore();
        Settings = _settingsStore.Load();
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public GameSessionStore Store { get; }
    public GameMonitorSettings Settings { get; }
    public bool Recording => _monitor is { Running: true };
    public string? GameName => _game?.Name;
    public string LastMessage { get; private set; } = "";
    public SessionLive? LastLive { get; private set; }
    public bool FpsUnavailable { get; private set; }
    public string FpsUnavailableReason { get; private set; } = "";

    public event Action<SessionLive>? Live;
    public event Action? StateChanged;
    public event Action<GameSession>? Saved;
    public event Action<string>? Message;

    private void Post(Action a) => _ui.Post(_ => { try { a(); } catch { } }, null);

    private void Say(string text)
    {
        LastMessage = text;
        Post(() => Message?.Invoke(text));
    }

    /// <summary>Começa a gravar o jogo. Sem o PresentMon, grava só o hardware e avisa que o FPS não está disponível.</summary>
    public void Start(BenchmarkPage.GameProcess game, string label, string quality)
    {
        if (Recording) return;
        // The events go back to the thread that started the recording (the screen's), known only now.
        _ui = SynchronizationContext.Current ?? _ui;
        var pm = PresentMonPath();
        FpsUnavailable = pm is null;
        FpsUnavailableReason = pm is null ? "o medidor de FPS (PresentMon) não foi encontrado." : "";
        var monitor = new SessionMonitor(pm is null ? null! : new PresentMonStream(pm), null,
            Settings.Sensors ? () => new LhmSensorSource(null) : null)
        {
            HardwareOnly = pm is null,
            Latency = pm is not null && Settings.Latency ? new PresentMonLatencyStream(pm, Settings.LatencyAdvanced) : null,
            IsForeground = () => GameWindows.IsForeground(game.Exe),
        };
        monitor.Updated += l => { LastLive = l; Post(() => Live?.Invoke(l)); };
        monitor.Failed += msg =>
        {
            FpsUnavailable = true;
            FpsUnavailableReason = msg;
            Say(msg);
        };
        try { monitor.Start(game.Exe); }
        catch (Exception ex) { Say(ex.Message); return; }
        _monitor = monitor;
        _game = game; _label = label; _quality = quality; _started = DateTime.Now;
        _procs.Clear(); _lastCpu.Clear();
        LastLive = null;
        GameMonitorLog.Write($"Sessão: gravando {game.Exe}" + (pm is null ? " (sem PresentMon: só hardware)" : ""));
        Say(FpsUnavailable ? "Gravando só o hardware: " + FpsUnavailableReason : "Gravando " + game.Name + "…");
        Post(() => StateChanged?.Invoke());
    }

    /// <summary>Para, salva a sessão e abre o relatório se a opção estiver ligada. Null se nada foi gravado.</summary>
    public GameSession? Stop()
    {
        var monitor = _monitor;
        var game = _game;
        if (monitor is null || game is null) return null;
        _monitor = null;
        var cap = monitor.Stop();
        monitor.Dispose();
        GameSession? session = null;
        if (cap.Fps is null && cap.Samples.Count == 0)
            Say("Nada foi gravado: o jogo não desenhou quadros nem houve leitura do hardware.");
        else
        {
            var fps = cap.Fps ?? new FpsResult { Process = game.Exe };
            fps.GameName = game.Name;
            fps.Quality = _quality;
            fps.Resolution = GameWindows.ResolutionText(game.Exe, game.Window) ?? "";
            fps.Samples = cap.Samples;
            fps.Latency = cap.Latency;
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { running = new HashSet<string>(new RealProcessControl().RunningExeNames(), StringComparer.OrdinalIgnoreCase); } catch { }
            session = new GameSession
            {
                Label = _label,
                StartedLocal = _started,
                Fps = fps,
                WallSeconds = cap.WallSeconds - cap.PausedSeconds,
                MonitorHz = 0,
                Processes = _procs.Select(p => new SessionProcessRecord
                    { Name = p.Key, Count = p.Value.Count, AvgCpu = p.Value.CpuSum / Math.Max(1, p.Value.Samples), Background = p.Value.Background }).ToList(),
                AntiCheat = AntiCheatCatalog.Join(AntiCheatCatalog.Detect(running, game.Exe)),
            };
            try { session.Hardware = new WindowsBenchProbe().Hardware(); } catch { }
            Store.Add(session);
            Say("Sessão de " + game.Name + " salva.");
            var saved = session;
            Post(() =>
            {
                Saved?.Invoke(saved);
                if (Settings.AutoReport) SessionReportWindow.ShowFor(saved, null);
            });
        }
        _game = null;
        Post(() => StateChanged?.Invoke());
        return session;
    }

    /// <summary>Lê o uso de CPU de cada programa desde a leitura anterior e soma na sessão (apps com janela e
    /// segundo plano). Chamado pela janela de desempenho enquanto ela fica aberta.</summary>
    public ProcessSnapshot? SampleProcesses()
    {
        if (!Recording) return null;
        var now = DateTime.Now;
        var cur = new Dictionary<int, (string Name, TimeSpan Cpu, bool Background)>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { cur[p.Id] = (p.ProcessName + ".exe", p.TotalProcessorTime, p.MainWindowHandle == IntPtr.Zero); } catch { }
        var wall = (now - _lastCpuAt).TotalMilliseconds * Environment.ProcessorCount;
        var usage = new List<SessionProcessRecord>();
        if (_lastCpu.Count > 0 && wall > 0)
            foreach (var g in cur.Where(c => _lastCpu.ContainsKey(c.Key) && _game is not null && !c.Value.Name.Equals(_game.Exe, StringComparison.OrdinalIgnoreCase))
                         .GroupBy(c => c.Value.Name, StringComparer.OrdinalIgnoreCase))
            {
                double cpu = g.Sum(c => (c.Value.Cpu - _lastCpu[c.Key].Cpu).TotalMilliseconds) / wall * 100;
                bool bg = g.All(c => c.Value.Background);
                var old = _procs.TryGetValue(g.Key, out var o) ? o : (Samples: 0, Count: 0, CpuSum: 0.0, Background: bg);
                _procs[g.Key] = (old.Samples + 1, Math.Max(old.Count, g.Count()), old.CpuSum + cpu, bg);
            }
        _lastCpu = cur;
        _lastCpuAt = now;
        return SessionReportBuilder.ToSnapshot(_procs.Select(p => new SessionProcessRecord
            { Name = p.Key, Count = p.Value.Count, AvgCpu = p.Value.CpuSum / Math.Max(1, p.Value.Samples), Background = p.Value.Background }));
    }

    private void Save() => _settingsStore.Save(Settings);

    /// <summary>Troca o atalho que liga e desliga a gravação dentro do jogo. False se outro programa já usa a tecla
    /// (o atalho salvo continua o anterior).</summary>
    public bool SetToggleKey(HotKey key)
    {
        try
        {
            if (_keys is null) { _keys = new HotKeyWindow(); _keys.Pressed += _ => ToggleFromKey(); }
            if (!_keys.Register(ToggleKeyId, key)) { _keys.Register(ToggleKeyId, Settings.ToggleKey); return false; }
        }
        catch { }
        Settings.ToggleKey = key;
        Save();
        return true;
    }

    private void ToggleFromKey()
    {
        if (Recording) { Stop(); return; }
        var exe = GameWindows.ForegroundExe();
        if (exe is null) { Say("Abra o jogo e use o atalho com ele em primeiro plano."); return; }
        Start(new BenchmarkPage.GameProcess { Exe = exe, Name = Path.GetFileNameWithoutExtension(exe) }, "", "");
    }

    public void SetOverlay(bool on) { Settings.Overlay = on; Save(); }
    public void SetLatency(bool on) { Settings.Latency = on; Save(); }
    public void SetLatencyAdvanced(bool on) { Settings.LatencyAdvanced = on; Save(); }
    public void SetAutoRecord(bool on) { Settings.AutoRecord = on; Save(); }
    public void SetAutoWindow(bool on) { Settings.AutoWindow = on; Save(); }
    public void SetAutoReport(bool on) { Settings.AutoReport = on; Save(); }
    public void SetSensors(bool on) { Settings.Sensors = on; Save(); }

    public void Dispose()
    {
        try { if (Recording) Stop(); } catch { }
        try { _keys?.Dispose(); } catch { }
        _keys = null;
    }
}
