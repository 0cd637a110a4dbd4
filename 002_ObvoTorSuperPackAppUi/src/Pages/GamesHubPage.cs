using ObvoTor.SuperPack.Core.Filters;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Jogos: Biblioteca, Modo de Jogo, Filtros e Resposta em abas. Chaves de navegação
/// "n-jogos" e "n-jogos.biblioteca|modo|filtros|resposta" (<see cref="Open"/>).
/// Os vigias de fundo (Modo de Jogo e filtro por jogo) e o motor de cor são um só no app.
/// </summary>
public sealed class GamesHubPage : UserControl
{
    public const string TabLibrary = "Biblioteca", TabMode = "Modo de Jogo", TabFilters = "Filtros", TabInput = "Resposta";
    private static readonly (string Tab, string Key, string? Feature)[] Tabs =
        [(TabLibrary, "biblioteca", null), (TabMode, "modo", "games.mode"), (TabFilters, "filtros", "games.filters"), (TabInput, "resposta", "games.input")];

    /// <summary>Relatórios das sessões do Modo de Jogo (a Início lê daqui também).</summary>
    public static Func<GameModeLog> ModeLogFactory = () => new GameModeLog();
    public static Func<GameLibraryStore> LibraryFactory = () => new GameLibraryStore();

    private static FilterKit? _kit;
    private static GameModeEngine? _mode;
    private static GameLaunchWatcher? _launch;
    private static GameFilterWatcher? _filters;
    private static GameAffinityWatcher? _affinity;

    public static FilterKit Kit => _kit ??= FilterKit.Real();
    public static GameModeEngine Mode => _mode ??= new GameModeEngine(AppShell.ModeStoreFactory(), ModeLogFactory(),
        new RealProcessControl(), new RealServicePauser(), new RealMemoryCleaner());

    /// <summary>Jogo da biblioteca que o vigia do Modo de Jogo viu abrir e fechar (o AppShell liga e para os Clipes).</summary>
    public static event Action<GameEntry>? GameStarted, GameEnded;

    /// <summary>Jogo aberto que está com o filtro dele (a tecla do filtro usa o filtro deste jogo).</summary>
    public static GameEntry? FilterPlaying => _filters?.Playing.FirstOrDefault();

    /// <summary>Liga (uma vez) os vigias de fundo: o Modo de Jogo, os ajustes de CPU por jogo e o filtro de cor por jogo.</summary>
    public static void StartServices()
    {
        if (_launch is not null) return;
        var lib = LibraryFactory();
        Func<IReadOnlyList<GameEntry>> games = () => lib.Load();
        _launch = new GameLaunchWatcher(games);
        _launch.Started += (g, _) => Mode.Started(g);
        _launch.Ended += Mode.Ended;
        _launch.Started += (g, _) => GameStarted?.Invoke(g);
        _launch.Ended += g => GameEnded?.Invoke(g);
        _launch.Start();
        // Ajustes avançados por jogo (CPU 0, segundo CCD, SMT): valem com o app aberto.
        _affinity = new GameAffinityWatcher(() => lib.Load().Where(g => g.SpecificCount > 0).Select(g => new AffinityTarget
            { Id = g.Id, ExePath = g.ExePath, NoCpu0 = g.NoCpu0, SingleCcd = g.SingleCcd, NoSmt = g.NoSmt }).ToList());
        _affinity.Start();
        // Cores que ficaram de uma sessão que caiu voltam ao normal antes de tudo.
        Kit.Engine.RestorePending();
        _filters = new GameFilterWatcher(games, Kit.Store.Load, Kit.Engine);
        _filters.Start();
    }

    private readonly TabStrip _tabs = new() { Dock = DockStyle.Top, Tabs = Tabs.Select(t => t.Tab).ToArray() };
    private readonly Panel _host = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly Dictionary<string, Control> _views = new();

    public GamesHubPage(AppShell? shell = null)
    {
        StartServices();
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Library = new GameLibraryView(LibraryFactory());
        _tabs.SelectedChanged += (_, _) => Show(_tabs.Tabs[_tabs.SelectedIndex]);
        Controls.Add(_host);
        Controls.Add(_tabs);
        Show(TabLibrary);
    }

    public GameLibraryView Library { get; }
    /// <summary>A tela da aba aberta (a da função ou o aviso de upgrade do plano).</summary>
    public Control Current => _views[_tabs.Tabs[_tabs.SelectedIndex]];

    /// <summary>Abre a aba pelo nome ou pela chave ("modo", "n-jogos.filtros"...); desconhecida fica como está.</summary>
    public void Open(string? name)
    {
        var key = name is null ? TabLibrary : name.StartsWith("n-jogos.") ? name.Substring(8) : name;
        var i = Array.FindIndex(Tabs, t => t.Tab == key || t.Key == key);
        if (i < 0) return;
        if (i == _tabs.SelectedIndex) Show(Tabs[i].Tab);
        else _tabs.SelectedIndex = i;
    }

    private void Show(string tab)
    {
        if (!_views.TryGetValue(tab, out var view))
        {
            var feature = Tabs.First(t => t.Tab == tab).Feature;
            view = feature is not null && UpgradeGate.Locked(feature) ? new UpgradeView(feature) : Build(tab);
            view.Dock = DockStyle.Fill;
            _views[tab] = view;
            _host.Controls.Add(view);
        }
        foreach (var v in _views.Values) v.Visible = v == view;
    }

    private static bool ModeOn() => AppShell.ModeStoreFactory().Load().Active != ModeProfile.Normal;

    private Control Build(string tab) => tab switch
    {
        TabMode => new GameModeView(AppShell.ModeStoreFactory(), new RealProcessControl(),
            // Desligado com um jogo aberto: desfaz na hora o que o modo mudou.
            () => { if (!ModeOn()) Mode.EndAll(); }, () => Open(TabLibrary),
            () => Mode.Playing, () => ModeLogFactory().Load(), () => Library.Games, Library.Save, CpuTopologyReader.Read),
        TabFilters => new GameFiltersView(Kit, () => Library.Games),
        TabInput => new GameInputView(() => Library.Games, Library.Save, ModeOn),
        _ => Library,
    };
}
