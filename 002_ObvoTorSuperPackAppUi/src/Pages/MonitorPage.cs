using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Monitor;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// A aba "Monitor": faixa de abas no topo e, embaixo, a tela da aba escolhida
/// (Visao geral, Jogo, Benchmark, Gargalo, Overlay, Alertas e Meu PC).
/// </summary>
public sealed class MonitorPage : UserControl
{
    private readonly AppShell? _shell;
    private readonly HardwareMonitorService? _monitor;
    private readonly TabStrip _tabs;
    private readonly Panel _content;
    private readonly Dictionary<string, Control> _views = new();

    /// <summary>
    /// Uma fabrica, nao uma instancia: a tela de Benchmark le o arquivo de cenarios ao
    /// ser criada. Trocavel em teste, apontando para um arquivo temporario.
    /// </summary>
    public static Func<SceneStore> BenchmarkStoreFactory = () => new SceneStore();

    public const string TabOverview = "Visão geral";
    public const string TabGame = "Jogo";
    public const string TabBenchmark = "Benchmark";
    public const string TabStress = "Gargalo";
    public const string TabOverlay = "Overlay";
    public const string TabAlerts = "Alertas";
    public const string TabMyPc = "Meu PC";

    private static readonly string[] Names =
    {
        TabOverview, TabGame, TabBenchmark, TabStress, TabOverlay, TabAlerts, TabMyPc
    };

    public MonitorPage(AppShell? shell, HardwareMonitorService? monitor = null)
    {
        _shell = shell;
        // Without an explicit monitor, the shell's is used; both may be null, and every later use
        // checks for that.
        _monitor = monitor ?? shell?.Monitor;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;

        var title = new Label
        {
            Text = "MONITOR DE HARDWARE",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle
        };

        // O topo fica so com a faixa de abas.
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 66,
            BackColor = Theme.Background,
            Padding = new Padding(32, 24, 32, 0)
        };
        // SelectedIndex indexes Names, so the tab order here is also the lookup order.
        _tabs = new TabStrip { Dock = DockStyle.Bottom, Tabs = Names };
        // O titulo fica fora do layout: escondido e sem altura.
        title.Visible = false;
        title.Height = 0;
        header.Controls.Add(title);
        header.Controls.Add(_tabs);

        _content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background
        };

        // The Fill panel is added before the header, so the Top-docked header gets its strip first
        // and the content takes the rest.
        Controls.Add(_content);
        Controls.Add(header);

        // Any index change, from a click or from SelectTab, goes through ShowTab.
        _tabs.SelectedChanged += (_, _) => ShowTab(Names[_tabs.SelectedIndex]);
        ShowTab(TabOverview);
    }

    /// <summary>Nomes das abas, para percorrer sem repetir a lista.</summary>
    public string[] TabNames => (string[])Names.Clone();

    public string CurrentTab => Names[_tabs.SelectedIndex];

    /// <summary>
    /// Abre a aba pelo nome; nomes desconhecidos sao ignorados.
    /// </summary>
    public void SelectTab(string name)
    {
        var i = Array.IndexOf(Names, name);
        if (i < 0) return;
        // Setting the same index raises no SelectedChanged, so the tab is shown directly in that
        // case.
        if (_tabs.SelectedIndex != i) _tabs.SelectedIndex = i;
        else ShowTab(name);
    }

    /// <summary>
    /// A tela de uma aba ja criada, para achar os controles (testes e codigo de navegacao).
    /// </summary>
    public T? ViewOf<T>(string tab) where T : Control
        => _views.TryGetValue(tab, out var v) ? v as T : null;

    /// <summary>
    /// Qual recurso a aba usa, com nomes <c>monitor.*</c>. Abas livres nao usam recurso.
    /// </summary>
    public static string? FeatureOf(string tab) => tab switch
    {
        TabGame => "monitor.game",
        TabBenchmark => "monitor.benchmark",
        TabStress => "monitor.stress",
        TabOverlay => "monitor.overlay",
        _ => null,
    };

    private Control Create(string name)
    {
        // Recurso bloqueado pela licenca: mostra o convite de upgrade em vez da tela real.
        var feature = FeatureOf(name);
        // The lock is checked only when the view is first created; a cached UpgradeView stays
        // until the page is rebuilt.
        return feature != null && UpgradeGate.Locked(feature) ? new UpgradeView(feature) : CreateReal(name);
    }

    private Control CreateReal(string name) => name switch
    {
        // O nome do processador vem do mesmo monitor de hardware do app.
        TabAlerts => new MonitorAlertsView(AppShell.MonitorStoreFactory(), () => _monitor?.CpuName)
        {
            TestAlert = () => _shell?.RaiseTestAlert()
        },
        TabMyPc => new MonitorMyPcView(),
        TabGame => _shell is null ? new ComingTab(name) : new MonitorGameView(_shell.GameMonitor),
        TabBenchmark => new MonitorBenchmarkView(BenchmarkStoreFactory(), _monitor),
        TabStress => new MonitorStressView(MonitorStressView.StoreFactory()),
        TabOverlay => _shell is null ? new ComingTab(name) : new MonitorOverlayView(_shell.OverlayHost()),
        TabOverview => new MonitorOverviewView(_monitor),
        _ => new ComingTab(name)
    };

    /// <summary>
    /// Cria a tela da aba na primeira vez, mostra so ela e traz para frente.
    /// </summary>
    private void ShowTab(string name)
    {
        // Views are created once per tab name and reused, keeping their state between tab
        // switches.
        if (!_views.TryGetValue(name, out var view))
        {
            view = Create(name);
            view.Dock = DockStyle.Fill;
            _views[name] = view;
            _content.Controls.Add(view);
        }

        // Esconde/mostra/traz-para-frente num unico passo de layout.
        _content.SuspendLayout();
        // Only the chosen view stays visible; the others stay in memory, hidden.
        foreach (Control c in _content.Controls) c.Visible = c == view;
        view.BringToFront();
        // After layout resumes, the monitor's fast reading is switched off on every tab except the
        // overview.
        _content.ResumeLayout(true);
        // A leitura rapida do monitor so vale com a Visao geral aberta.
        if (_monitor is not null) _monitor.Fast = name == TabOverview;
    }

    /// <summary>
    /// Tela provisoria para abas sem conteudo disponivel.
    /// </summary>
    private sealed class ComingTab : UserControl
    {
        public ComingTab(string name)
        {
            BackColor = Theme.Background;
            Padding = new Padding(32, 24, 32, 0);
            Controls.Add(new Label
            {
                Text = $"{name}: em construção.",
                Dock = DockStyle.Top,
                Height = 40,
                ForeColor = Theme.TextMuted,
                Font = Theme.FontBody
            });
        }
    }
}
