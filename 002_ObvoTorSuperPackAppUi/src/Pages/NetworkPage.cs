/*
 * Builds a five-view network page: a tab strip switches between docked panels, and each panel has
 * its own build method and its own fields. Live monitoring starts `NetworkMonitor` from the power
 * button, rebuilds one card per target, and a 500 ms UI timer copies each target's stats into
 * labels and charts until monitoring stops or the page is hidden. The region and DNS tests start
 * one async probe per row at once, write each row as its result arrives, and then pick the
 * fastest. DNS apply and restore run on the thread pool and re-read the adapters after a short
 * wait. Busy flags, a shared cancellation source and a `_disposed` flag stop overlapping runs and
 * stop UI writes after disposal.
 */
using System.Linq;
using ObvoTor.SuperPack.App.Ui.Controls;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Network;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// A página "Rede": monitoramento da conexão em tempo real (latência,
/// oscilação e perda até o roteador e até a internet), scanner, ping até
/// regiões de jogos, troca do DNS de um adaptador do Windows (com opção de
/// restaurar) e ferramentas de reparo da rede do Windows.
/// </summary>
public sealed class NetworkPage : UserControl
{
    /// <summary>
    /// Tab order must match the `_views` indices: index 3 is the DNS view, which `ShowDnsTab` and
    /// the lazy adapter load in `ShowView` both rely on.
    /// </summary>
    private static readonly string[] TabNames = ["Monitoramento em tempo real", "Scanner", "Ping para jogos", "DNS", "Ferramentas"];

    /// <summary>Fonte da lista de adaptadores. Troca nos testes.</summary>
    public static Func<IReadOnlyList<AdapterInfo>> AdaptersProvider =
        NetworkAdapters.GetActive;

    /// <summary>Mede um servidor DNS. Troca nos testes.</summary>
    public static Func<string, CancellationToken, Task<DnsMeasurement>> DnsMeasurer =
        (server, ct) => DnsBenchmark.MeasureAsync(server, 2, 53, ct);

    /// <summary>Fábrica da lista de DNS do usuário. Troca nos testes para não gravar no perfil.</summary>
    public static Func<DnsCustomStore> CustomDnsFactory =
        () => new DnsCustomStore();

    private readonly TabStrip _tabs;
    /// <summary>
    /// One panel per tab, all docked to fill the same content panel; `ShowView` keeps exactly one
    /// of them visible.
    /// </summary>
    private readonly Panel[] _views = new Panel[5];
    private readonly SpeedScannerPanel _scanner = new(null);
    /// <summary>
    /// Cancelled only in `Dispose`; its token reaches the region and DNS probes, so tests still
    /// running when the page closes end with `OperationCanceledException`.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set first thing in `Dispose`; every async continuation checks it before touching a control.
    /// </summary>
    private bool _disposed;

    // fonte pequena
    private readonly Font _small = new(Theme.Family, 8.5f);

    // ─── Monitoramento em tempo real ──────────────────────────────────
    private readonly NetworkMonitor _monitor = new();
    private readonly ModernButton _stopButton;
    /// <summary>
    /// A WinForms timer raises `Tick` on the UI thread, so `RefreshMonitor` can write labels
    /// directly; it is started only by `StartMonitoring`.
    /// </summary>
    private readonly System.Windows.Forms.Timer _uiTimer = new() { Interval = 500 };
    /// <summary>
    /// `_monIdle` (switched off) and `_monLive` (switched on) share the monitor view;
    /// `StartMonitoring` and `StopMonitoring` swap their visibility.
    /// </summary>
    private readonly RoundedPanel _monIdle = new();
    private readonly PowerButton _power = new();
    private readonly Label _idleTitle = new();
    private readonly Label _idleDesc = new();
    private readonly Panel _monLive = new();
    private readonly Label _quality = new();
    private readonly Panel _cardsHost = new();
    /// <summary>
    /// Kept in the same order as `_monitor.Targets`; `LayoutCards` stacks them top to bottom in
    /// this order.
    /// </summary>
    private readonly List<TargetCard> _cards = [];

    /// <summary>
    /// Keeps a target together with the controls that show it, so each refresh updates them without
    /// searching the control tree.
    /// </summary>
    private sealed class TargetCard
    {
        public required MonitorTarget Target;
        public required RoundedPanel Panel;
        public required Label Now;
        public required Label Stats;
        public required LatencyChart Chart;
    }

    // ─── Regiões de jogos ─────────────────────────────────────────────
    private readonly DarkListView _regionList = new();
    private readonly Label _regionStatus = new();
    /// <summary>
    /// Assigned inside `BuildRegionsView` rather than in the constructor body, so it cannot be
    /// `readonly`; the DNS buttons below are the same.
    /// </summary>
    private ModernButton _regionButton;
    /// <summary>
    /// Stops a second region test from starting while one is running.
    /// </summary>
    private bool _regionBusy;

    // ─── DNS ──────────────────────────────────────────────────────────
    private readonly DnsChanger _dns = new();
    private readonly DarkSelect _adapterCombo = new();
    private readonly Label _currentDns = new();
    private readonly DarkListView _dnsList = new();
    private readonly TextBox _primary = new();
    private readonly TextBox _secondary = new();
    private readonly Label _dnsStatus = new();
    private readonly DarkSelect _dnsFilter = new();
    private readonly TextBox _dnsName = new();
    private readonly Label _dnsGroupNote = new();
    /// <summary>
    /// Created per page from the static factory, so tests can swap the store for one that does not
    /// write to the profile.
    /// </summary>
    private readonly DnsCustomStore _customDns = CustomDnsFactory();
    private ModernButton _dnsTest;
    private ModernButton _dnsApply;
    private ModernButton _dnsRestore;
    private ModernButton _dnsSave;
    private ModernButton _dnsRemove;
    /// <summary>
    /// Starts empty; `ShowView` uses an empty list to decide to load adapters the first time the
    /// DNS tab is shown.
    /// </summary>
    private IReadOnlyList<AdapterInfo> _adapters = Array.Empty<AdapterInfo>();
    /// <summary>
    /// Shared by test, apply and restore, so only one DNS operation runs at a time; `SetDnsButtons`
    /// and the Remove button both check it.
    /// </summary>
    private bool _dnsBusy;

    // ─── Ferramentas ──────────────────────────────────────────────────
    private readonly NetworkTools _tools = new();
    private readonly Label _toolsStatus = new();

    /// <summary>
    /// The fill-docked content panel is added first, and the top-docked controls after it, so they
    /// claim their strips before content fills the rest.
    /// </summary>
    public NetworkPage(AppShell shell)
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label { Text = "Rede", Dock = DockStyle.Top, Height = 44, ForeColor = Theme.Text, Font = new Font(Theme.Family, 20, FontStyle.Bold) };
        var desc = new Label
        {
            Text = "Meça a qualidade da conexão e escolha o melhor DNS. Só as abas DNS e Ferramentas alteram o Windows.",
            Dock = DockStyle.Top, Height = 26, ForeColor = Theme.TextMuted, Font = Theme.FontBody,
        };

        _tabs = new TabStrip { Dock = DockStyle.Top, Tabs = TabNames };
        // Changing tab only toggles panel visibility; monitoring and running tests continue in
        // hidden views.
        _tabs.SelectedChanged += (_, _) => ShowView(_tabs.SelectedIndex);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(0, 12, 0, 0) };
        for (var i = 0; i < _views.Length; i++)
        {
            // Only view 0 starts visible, to match the tab strip's first tab.
            _views[i] = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = i == 0 };
            content.Controls.Add(_views[i]);
        }

        // Must be created before `BuildMonitorView`, which places this button in the live view's
        // top bar; it is assigned here because the field is `readonly`.
        _stopButton = MakeButton("Parar monitoramento", primary: false, () => StopMonitoring());

        BuildMonitorView(_views[0]);
        _views[1].Controls.Add(_scanner);
        BuildRegionsView(_views[2]);
        BuildDnsView(_views[3]);
        BuildToolsView(_views[4]);

        Controls.Add(content);
        Controls.Add(_tabs);
        // The title and description are still added, but with zero height and hidden, so they take
        // no space above the tabs.
        desc.Height = 0;
        desc.Visible = false;
        Controls.Add(desc);
        title.Height = 0;
        title.Visible = false;
        Controls.Add(title);

        // The tick is wired here, but nothing refreshes until `StartMonitoring` starts the timer.
        _uiTimer.Tick += (_, _) => RefreshMonitor();
    }

    public void ShowDnsTab()
    {
        // `ShowView` is also called directly; running it twice is harmless because it only sets
        // visibility and loads adapters while none are loaded.
        _tabs.SelectedIndex = 3;
        ShowView(3);
    }

    /// <summary>
    /// One tuple per row: name, primary, secondary and the "Tipo" column (index 5). After a test,
    /// the fastest row's name carries a "★ " prefix.
    /// </summary>
    public IReadOnlyList<(string, string, string, string)> DnsRows =>
        _dnsList.Items.Cast<ListViewItem>()
            .Select(i => (i.SubItems[0].Text, i.SubItems[1].Text, i.SubItems[2].Text, i.SubItems[5].Text))
            .ToList();

    public DarkSelect DnsFilter => _dnsFilter;

    public TextBox DnsName => _dnsName;

    public TextBox DnsPrimary => _primary;

    public TextBox DnsSecondary => _secondary;

    public ModernButton DnsSaveButton => _dnsSave;

    public ModernButton DnsTestButton => _dnsTest;

    public ModernButton DnsRemoveButton => _dnsRemove;

    public string DnsStatusText => _dnsStatus.Text;

    public string DnsGroupNoteText => _dnsGroupNote.Text;

    /// <summary>
    /// Matches the whole row text, so after a test the starred fastest row is not found by its
    /// plain name.
    /// </summary>
    public void SelectDnsRow(string name) => SelectDnsByName(name);

    private void ShowView(int index)
    {
        for (var i = 0; i < _views.Length; i++)
        {
            _views[i].Visible = i == index;
        }

        // The adapter list loads lazily, on first entry to the DNS tab; if the provider returned
        // none, each later visit to the tab tries again.
        if (index == 3 && _adapters.Count == 0)
        {
            RefreshAdapters();
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Monitoramento em tempo real
    // ─────────────────────────────────────────────────────────────────────

    private void BuildMonitorView(Panel view)
    {
        // estado DESLIGADO: um interruptor grande no meio
        _monIdle.Radius = 14;
        _monIdle.BackColor = Theme.Surface;
        _monIdle.BorderColor = Theme.Border;
        _monIdle.Dock = DockStyle.Fill;

        // The power button only starts monitoring; `StartMonitoring` ignores clicks while it is
        // running, and stopping goes through `_stopButton`.
        _power.Click += (_, _) => StartMonitoring();

        _idleTitle.Text = "Clique para ativar o monitoramento em tempo real";
        _idleTitle.Font = new Font(Theme.Family, 11, FontStyle.Bold);
        _idleTitle.ForeColor = Theme.Text;
        _idleTitle.TextAlign = ContentAlignment.MiddleCenter;
        _idleTitle.AutoSize = false;

        _idleDesc.Text = "Veja a qualidade da sua conexão ao vivo: latência, oscilação (jitter) e perda de pacotes até o seu roteador e a internet.";
        _idleDesc.Font = _small;
        _idleDesc.ForeColor = Theme.TextMuted;
        _idleDesc.TextAlign = ContentAlignment.TopCenter;
        _idleDesc.AutoSize = false;

        _monIdle.Controls.Add(_power);
        _monIdle.Controls.Add(_idleTitle);
        _monIdle.Controls.Add(_idleDesc);
        // Re-centres the switch, title and description every time the idle panel is resized.
        _monIdle.Resize += (_, _) => LayoutIdle();

        // estado LIGADO: uma linha por destino + o indicador de qualidade
        _monLive.Dock = DockStyle.Fill;
        _monLive.BackColor = Theme.Background;
        // Hidden until `StartMonitoring`, so the page opens in the switched-off state.
        _monLive.Visible = false;

        var top = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Background };
        _quality.AutoSize = false;
        _quality.Location = new Point(0, 0);
        _quality.Size = new Size(420, 38);
        _quality.TextAlign = ContentAlignment.MiddleLeft;
        _quality.Font = new Font(Theme.Family, 12, FontStyle.Bold);
        _quality.ForeColor = Theme.TextMuted;
        _quality.Text = "Conexão: medindo…";
        _stopButton.Size = new Size(190, 38);
        _stopButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        top.Controls.Add(_quality);
        top.Controls.Add(_stopButton);
        // Keeps the stop button flush with the bar's right edge; e.g. a 900 px bar with the 190 px
        // button puts it at x = 710.
        top.Resize += (_, _) => _stopButton.Location =
            new Point(top.Width - _stopButton.Width, 0);

        _cardsHost.Dock = DockStyle.Fill;
        _cardsHost.BackColor = Theme.Background;
        // Card widths follow the host, so resizing the window re-lays every card.
        _cardsHost.Resize += (_, _) => LayoutCards();

        // Fill host added before the top bar, so the 46 px bar docks first and the cards take what
        // is left.
        _monLive.Controls.Add(_cardsHost);
        _monLive.Controls.Add(top);

        // Both states live in the same view; only their `Visible` flags decide which one shows.
        view.Controls.Add(_monLive);
        view.Controls.Add(_monIdle);
    }

    /// <summary>
    /// The button sits 110 px above the centre but never above y = 20, and the description is at
    /// most 660 px wide, centred. E.g. an 800 × 600 panel gives button top 190, description x = 70
    /// and width 660; a 200 px-high panel gives cy − 110 = −10, so the button is clamped to 20.
    /// </summary>
    private void LayoutIdle()
    {
        var cx = _monIdle.Width / 2;
        var cy = _monIdle.Height / 2;
        _power.Location = new Point(cx - _power.Width / 2, Math.Max(20, cy - 110));
        _idleTitle.Bounds = new Rectangle(20, _power.Bottom + 18, Math.Max(40, _monIdle.Width - 40), 28);
        _idleDesc.Bounds = new Rectangle(Math.Max(20, cx - 330), _idleTitle.Bottom + 4, Math.Min(660, Math.Max(40, _monIdle.Width - 40)), 44);
    }

    /// <summary>
    /// Returning early while running means repeated clicks cannot restart the monitor or duplicate
    /// the cards.
    /// </summary>
    private void StartMonitoring()
    {
        if (_monitor.IsRunning)
        {
            return;
        }

        _monitor.Start();
        _power.On = true;

        // recria os cards (um por destino: roteador na LAN + internet fora)
        foreach (var card in _cards)
        {
            // `Controls.Clear` removes controls without disposing them, so the old card panels are
            // disposed explicitly first.
            card.Panel.Dispose();
        }

        _cards.Clear();
        _cardsHost.Controls.Clear();
        // Targets are read after `Start`, and one card is built for each target the monitor then
        // reports.
        foreach (var target in _monitor.Targets)
        {
            _cards.Add(BuildCard(target));
        }

        LayoutCards();
        _monIdle.Visible = false;
        _monLive.Visible = true;
        _quality.Text = "Conexão: medindo…";
        _quality.ForeColor = Theme.TextMuted;
        // The timer starts last, so the first tick finds the cards built and the live panel
        // visible.
        _uiTimer.Start();
    }

    private void StopMonitoring()
    {
        // The timer stops before the monitor, so no further refresh runs. The cards stay in place
        // until the next `StartMonitoring` rebuilds them.
        _uiTimer.Stop();
        _monitor.Stop();
        _power.On = false;
        _power.Invalidate();
        _monLive.Visible = false;
        _monIdle.Visible = true;
        LayoutIdle();
    }

    /// <summary>
    /// Each card goes straight into `_cardsHost` at a fixed 600 × 104 size; `LayoutCards` gives it
    /// its real position and width afterwards.
    /// </summary>
    private TargetCard BuildCard(MonitorTarget t)
    {
        var panel = new RoundedPanel { Radius = 12, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(600, 104) };

        var name = new Label { Text = t.Name, Location = new Point(16, 10), AutoSize = true, ForeColor = Theme.Text, Font = new Font(Theme.Family, 10, FontStyle.Bold) };
        var addr = new Label { Text = t.Host, Location = new Point(16, 32), AutoSize = true, ForeColor = Theme.TextMuted, Font = _small };

        var now = new Label
        {
            Text = "— ms", Location = new Point(16, 52), Size = new Size(190, 40),
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 20, FontStyle.Bold),
        };

        var stats = new Label { Text = "", Location = new Point(216, 10), Size = new Size(360, 18), ForeColor = Theme.TextMuted, Font = _small };

        var chart = new LatencyChart { Location = new Point(216, 32), Size = new Size(360, 62), BackColor = Theme.Surface };

        panel.Controls.Add(name);
        panel.Controls.Add(addr);
        panel.Controls.Add(now);
        panel.Controls.Add(stats);
        panel.Controls.Add(chart);
        _cardsHost.Controls.Add(panel);

        return new TargetCard { Target = t, Panel = panel, Now = now, Stats = stats, Chart = chart };
    }

    /// <summary>
    /// Cards are 104 px high on a 116 px step, so there is a 12 px gap. Card width is the host
    /// width, at least 300, and the stats and chart fill from x = 216 to 16 px before the edge.
    /// E.g. an 800 px host gives a card width of 800, a chart width of 568, and a second card at y
    /// = 116.
    /// </summary>
    private void LayoutCards()
    {
        var y = 0;
        var inner = Math.Max(300, _cardsHost.ClientSize.Width);
        foreach (var card in _cards)
        {
            card.Panel.SetBounds(0, y, inner, 104);
            card.Stats.Width = Math.Max(100, inner - 232);
            card.Chart.SetBounds(216, 32, Math.Max(100, inner - 232), 62);
            y += 116;
        }
    }

    /// <summary>
    /// Relational patterns never match null, so null falls to the last arm. Above 120 ms and no
    /// value both give the danger colour. E.g. 45 → accent, 75 → warning, 300 → danger.
    /// </summary>
    private static Color ColorFor(double? ms) => ms switch
    {
        <= 60 => Theme.Accent,
        <= 120 => Theme.StatusWarning,
        not null => LatencyChart.Danger,
        _ => LatencyChart.Danger,
    };

    private void RefreshMonitor()
    {
        if (_disposed || !_monitor.IsRunning)
        {
            return;
        }

        foreach (var card in _cards)
        {
            // Each tick reads the live statistics object of the card's target; nothing is cached
            // between ticks.
            var stats = card.Target.Stats;
            var last = stats.Last;

            // número grande: valor da última resposta
            card.Now.Text = last is null
                ? (stats.TotalSent == 0 ? "— ms" : "sem resposta")
                : $"{last:0} ms";
            // Three cases. Nothing sent yet shows "— ms" in muted colour. Sent but the last probe
            // failed shows "sem resposta" at 13 pt, so it fits the 190 px label. A value shows it
            // rounded, e.g. 42.6 → "43 ms", coloured by `ColorFor`.
            card.Now.ForeColor = stats.TotalSent == 0 ? Theme.TextMuted : ColorFor(last);
            card.Now.Font = new Font(Theme.Family, last is null && stats.TotalSent > 0 ? 13 : 20, FontStyle.Bold);

            // The summary waits for a first average; a missing jitter prints as 0.0.
            card.Stats.Text = stats.Average is null
                ? "aguardando respostas…"
                : $"Média {stats.Average:0} ms   ·   Mín {stats.Min:0}   ·   Máx {stats.Max:0}   ·   Jitter {stats.Jitter.GetValueOrDefault():0.0} ms   ·   Perda {stats.LossPercent:0}%";

            // The chart line is coloured by the running average, while the big number is coloured
            // by the last sample.
            card.Chart.LineColor = ColorFor(stats.Average);
            card.Chart.SetSamples(stats.Samples);
        }

        var overall = _monitor.Overall();
        _quality.Text = "Conexão: " + NetworkQuality.Text(overall);
        // Excellent and Good share the OK colour; any level not listed stays muted.
        _quality.ForeColor = overall switch
        {
            NetworkQualityLevel.Excellent or NetworkQualityLevel.Good => Theme.StatusOk,
            NetworkQualityLevel.Regular => Theme.StatusWarning,
            NetworkQualityLevel.Bad => LatencyChart.Danger,
            _ => Theme.TextMuted,
        };
    }

    // ─────────────────────────────────────────────────────────────────────
    // Regiões de jogos
    // ─────────────────────────────────────────────────────────────────────

    private void BuildRegionsView(Panel view)
    {
        var top = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.Background };
        // The returned task is discarded; `TestRegionsAsync` guards against re-entry itself with
        // `_regionBusy`.
        _regionButton = MakeButton("Testar agora", primary: true, () => { _ = TestRegionsAsync(); });
        _regionButton.Location = new Point(0, 0);
        _regionStatus.Location = new Point(_regionButton.Width + 16, 0);
        _regionStatus.Size = new Size(700, 38);
        _regionStatus.TextAlign = ContentAlignment.MiddleLeft;
        _regionStatus.ForeColor = Theme.TextMuted;
        _regionStatus.Font = _small;
        _regionStatus.Text = "Mede o tempo de resposta até regiões de nuvem onde ficam muitos servidores de jogo.";
        top.Controls.Add(_regionButton);
        top.Controls.Add(_regionStatus);

        _regionList.Dock = DockStyle.Fill;
        _regionList.Resize += (_, _) => FitLastColumn(_regionList);
        _regionList.Columns.Add("Região", 260);
        _regionList.Columns.Add("Servidor de referência", 300);
        _regionList.Columns.Add("Ping", 110);
        _regionList.Columns.Add("Qualidade", 140);
        // Rows are added in `GameRegions.All` order, and `TestRegionsAsync` writes results to row
        // i by that same index, so this list must never be re-sorted or refilled.
        foreach (var (name, host) in GameRegions.All)
        {
            _regionList.Items.Add(new ListViewItem(new[] { name, host, "—", "" }) { ForeColor = Theme.TextMuted });
        }

        var note = new Label
        {
            Dock = DockStyle.Bottom, Height = 36, ForeColor = Theme.TextMuted, Font = _small,
            Text = "É uma referência de rota e distância até a região, não o ping exato do servidor de um jogo específico.",
        };

        // Fill list first, then the bottom note and the top bar, so both docked strips claim their
        // space before the list fills the rest.
        view.Controls.Add(_regionList);
        view.Controls.Add(note);
        view.Controls.Add(top);
    }

    private async Task TestRegionsAsync()
    {
        // Returns at once if a test is running or the page is gone.
        if (_regionBusy || _disposed)
        {
            return;
        }

        _regionBusy = true;
        _regionButton.Enabled = false;
        _regionStatus.Text = "Testando…";
        // Every row is reset before probing, so stale results from an earlier run never sit beside
        // new ones.
        foreach (ListViewItem it in _regionList.Items)
        {
            it.SubItems[2].Text = "testando…";
            it.SubItems[3].Text = "";
            it.ForeColor = Theme.TextMuted;
        }

        var ct = _cts.Token;
        var results = new double?[GameRegions.All.Length];
        try
        {
            // All regions are probed at once, and each continuation resumes on the UI thread, so
            // rows update as each region finishes. Per region: resolve the endpoint, make 5 TCP
            // connection attempts to port 443 with a 120 ms pause after each one, then take the
            // median of the attempts that answered.
            await Task.WhenAll(GameRegions.All.Select(async (r, i) =>
            {
                double? median = null;
                var ip = await PingProbe.ResolveAsync(r.Endpoint, ct);
                if (ip is not null)
                {
                    var samples = new List<double>();
                    for (var k = 0; k < 5; k++)
                    {
                        var ms = await PingProbe.TcpAsync(ip, 443, 2000, ct);
                        if (ms is not null)
                        {
                            samples.Add((double)ms);
                        }

                        await Task.Delay(120, ct);
                    }

                    median = PingProbe.Median(samples);
                }

                // Stored before the disposal check, so the fastest-region search below sees every
                // region that finished.
                results[i] = median;
                if (_disposed)
                {
                    return;
                }

                var item = _regionList.Items[i];
                item.SubItems[2].Text = median is null ? "sem resposta" : $"{median:0} ms";
                item.SubItems[3].Text = RegionQuality(median);
                item.ForeColor = median is null ? LatencyChart.Danger : ColorFor(median);
            }));

            if (_disposed)
            {
                return;
            }

            // marca o mais rápido
            var best = -1;
            for (var i = 0; i < results.Length; i++)
            {
                if (results[i] is not null && (best < 0 || results[i] < results[best]))
                {
                    best = i;
                }
            }

            _regionStatus.Text = best >= 0
                ? $"Menor ping: {GameRegions.All[best].Name} ({results[best]:0} ms)."
                : "Nenhuma região respondeu. Verifique a conexão.";
        }
        catch (OperationCanceledException)
        {
            // página fechada no meio do teste
        }
        finally
        {
            // The busy flag is cleared even after cancellation, but the button is only touched
            // while the page still exists.
            _regionBusy = false;
            if (!_disposed)
            {
                _regionButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Arm order matters: the numeric patterns skip null, so no answer shows "—" and only values
    /// above 160 ms fall to "Alto". E.g. 85 → "Bom", 161 → "Alto".
    /// </summary>
    private static string RegionQuality(double? ms) => ms switch
    {
        <= 40 => "Ótimo",
        <= 90 => "Bom",
        <= 160 => "Regular",
        null => "—",
        _ => "Alto",
    };

    // ─────────────────────────────────────────────────────────────────────
    // DNS
    // ─────────────────────────────────────────────────────────────────────

    private void BuildDnsView(Panel view)
    {
        // The top strip holds two rows: the adapter selector and current DNS at y ≈ 22, and the
        // type filter and its note at y ≈ 84.
        var top = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Theme.Background };
        top.Controls.Add(new Label { Text = "Adaptador", Location = new Point(0, 4), AutoSize = true, ForeColor = Theme.TextMuted, Font = _small });
        top.Controls.Add(new Label { Text = "Tipo de DNS", Location = new Point(0, 66), AutoSize = true, ForeColor = Theme.TextMuted, Font = _small });

        _dnsFilter.Location = new Point(0, 84);
        _dnsFilter.Width = 320;
        _dnsFilter.SetItems(new object[] { "Todos" }.Concat(DnsGroups.All).ToList(), 0);
        // The list can only be rebuilt once an adapter is selected, but the explanatory note is
        // updated on every change.
        _dnsFilter.SelectedIndexChanged += (_, _) =>
        {
            var adapter = SelectedAdapter;
            if (adapter is not null)
            {
                RebuildDnsList(adapter);
            }

            UpdateGroupNote();
        };
        _dnsGroupNote.Location = new Point(340, 90);
        _dnsGroupNote.Size = new Size(700, 24);
        _dnsGroupNote.ForeColor = Theme.TextMuted;
        _dnsGroupNote.Font = _small;
        top.Controls.Add(_dnsFilter);
        top.Controls.Add(_dnsGroupNote);
        // Sets the note's initial text, because no selection-change event has fired yet.
        UpdateGroupNote();

        _adapterCombo.Location = new Point(0, 22);
        _adapterCombo.Width = 320;
        // Choosing an adapter rewrites the current-DNS line and rebuilds the list with that
        // adapter's servers in the first row.
        _adapterCombo.SelectedIndexChanged += (_, _) => OnAdapterChanged();
        _currentDns.Location = new Point(340, 26);
        _currentDns.Size = new Size(700, 24);
        _currentDns.ForeColor = Theme.TextMuted;
        _currentDns.Font = _small;
        top.Controls.Add(_adapterCombo);
        top.Controls.Add(_currentDns);

        _dnsList.Dock = DockStyle.Fill;
        _dnsList.Resize += (_, _) => FitLastColumn(_dnsList);
        _dnsList.Columns.Add("Provedor", 170);
        _dnsList.Columns.Add("Primário", 130);
        _dnsList.Columns.Add("Secundário", 140);
        _dnsList.Columns.Add("Resposta", 100);
        _dnsList.Columns.Add("Falhas", 70);
        _dnsList.Columns.Add("Tipo", 100);
        // Column indices are relied on elsewhere: 1 primary, 2 secondary, 3 response time, 4
        // failures, 5 type. `FillFieldsFromSelection`, `TestDnsAsync` and `DnsRows` read them by
        // number.
        _dnsList.Columns.Add("Observação", 260);
        // Clicking a row copies its addresses into the edit boxes, which is what Apply sends.
        _dnsList.SelectedIndexChanged += (_, _) => FillFieldsFromSelection();

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 170, BackColor = Theme.Background };

        StyleBox(_primary, "Primário");
        StyleBox(_secondary, "Secundário");
        StyleBox(_dnsName, "Nome (para salvar)");
        // Set after `StyleBox`, so the name box allows 40 characters instead of the 15 applied to
        // the address boxes.
        _dnsName.MaxLength = 40;
        _dnsName.Width = 230;
        _primary.Location = new Point(0, 24);
        _secondary.Location = new Point(176, 24);
        _dnsName.Location = new Point(352, 24);
        bottom.Controls.Add(new Label { Text = "DNS primário", Location = new Point(0, 4), AutoSize = true, ForeColor = Theme.TextMuted, Font = _small });
        bottom.Controls.Add(new Label { Text = "DNS secundário (opcional)", Location = new Point(176, 4), AutoSize = true, ForeColor = Theme.TextMuted, Font = _small });
        bottom.Controls.Add(new Label { Text = "Nome (só para salvar na lista)", Location = new Point(352, 4), AutoSize = true, ForeColor = Theme.TextMuted, Font = _small });

        _dnsTest = MakeButton("Testar todos", primary: false, () => { _ = TestDnsAsync(); });
        _dnsApply = MakeButton("Aplicar", primary: true, () => { _ = ApplyDnsAsync(); });
        _dnsRestore = MakeButton("Restaurar original", primary: false, () => { _ = RestoreDnsAsync(); });
        _dnsSave = MakeButton("Salvar na lista", primary: false, SaveCustomDns);
        _dnsRemove = MakeButton("Remover da lista", primary: false, RemoveCustomDns);
        _dnsSave.Location = new Point(_dnsName.Right + 10, 20);
        _dnsRemove.Location = new Point(_dnsSave.Right + 10, 20);
        // Stays disabled until a row saved by the user is selected; `FillFieldsFromSelection`
        // switches it.
        _dnsRemove.Enabled = false;
        _dnsTest.Location = new Point(0, 70);
        _dnsApply.Location = new Point(_dnsTest.Width + 10, 70);
        _dnsRestore.Location = new Point(_dnsApply.Right + 10, 70);
        _dnsStatus.Location = new Point(0, 122);
        _dnsStatus.Size = new Size(1000, 40);
        _dnsStatus.ForeColor = Theme.TextMuted;
        _dnsStatus.Font = _small;
        _dnsStatus.Text = "Selecione um provedor, clique em \"Testar todos\" e depois em \"Aplicar\". Dá para voltar ao DNS original.";
        bottom.Controls.AddRange(new Control[] { _primary, _secondary, _dnsName, _dnsSave, _dnsRemove, _dnsTest, _dnsApply, _dnsRestore, _dnsStatus });

        view.Controls.Add(_dnsList);
        view.Controls.Add(bottom);
        view.Controls.Add(top);
    }

    private static void StyleBox(TextBox tb, string placeholder)
    {
        tb.Width = 164;
        tb.BorderStyle = BorderStyle.FixedSingle;
        tb.BackColor = Color.FromArgb(18, 18, 22);
        tb.ForeColor = Theme.Text;
        tb.Font = new Font(Theme.Family, 10);
        tb.PlaceholderText = placeholder;
        tb.MaxLength = 15;
    }

    /// <summary>
    /// Gives the last column whatever width the others leave, at least 90 px. E.g. a 1200 px DNS
    /// list whose first six columns total 710 gives the last one 490. It skips a zero-width list,
    /// which has not been laid out yet.
    /// </summary>
    private static void FitLastColumn(ListView lv)
    {
        if (lv.Columns.Count == 0 || lv.ClientSize.Width <= 0)
        {
            return;
        }

        var used = 0;
        for (var i = 0; i < lv.Columns.Count - 1; i++)
        {
            used += lv.Columns[i].Width;
        }

        lv.Columns[^1].Width = Math.Max(90, lv.ClientSize.Width - used);
    }

    /// <summary>
    /// Null when nothing is selected or the selected item is not an `AdapterInfo`.
    /// </summary>
    private AdapterInfo SelectedAdapter => _adapterCombo.SelectedItem as AdapterInfo;

    private void RefreshAdapters()
    {
        // Remembers the selected adapter by Id, so a refresh after apply or restore keeps the same
        // adapter selected.
        var keepId = SelectedAdapter?.Id;
        _adapters = AdaptersProvider();

        // An Id that is no longer present makes `FindIndex` return −1, which `Math.Max` turns into
        // 0, the first adapter.
        var index = keepId is null
            ? 0
            : Math.Max(0, _adapters.ToList().FindIndex(a => a.Id == keepId));
        _adapterCombo.SetItems(_adapters.Cast<object>(), index);

        // With no adapters, the current-DNS line is cleared and test, apply and restore are
        // disabled until a later refresh finds one.
        if (_adapters.Count == 0)
        {
            _currentDns.Text = "";
            _dnsStatus.Text = "Nenhum adaptador com acesso à internet foi encontrado.";
            SetDnsButtons(enabled: false);
            return;
        }

        SetDnsButtons(enabled: true);
    }

    /// <summary>
    /// Covers test, apply and restore only; they stay off while `_dnsBusy` is set, whatever the
    /// caller asks. Save and remove are not touched.
    /// </summary>
    private void SetDnsButtons(bool enabled)
    {
        _dnsTest.Enabled = _dnsApply.Enabled = _dnsRestore.Enabled = enabled && !_dnsBusy;
    }

    private void OnAdapterChanged()
    {
        var adapter = SelectedAdapter;
        if (adapter is null)
        {
            return;
        }

        var kind = adapter.DnsIsStatic ? "fixo" : "automático (DHCP)";
        // The note about a saved original appears only when the changer holds a backup for this
        // adapter Id; `RestoreDnsAsync` works from that backup.
        var backup = _dns.HasBackup(adapter.Id) ? "  ·  original guardado, dá para restaurar" : "";
        _currentDns.Text = $"DNS atual: {adapter.DnsText}  ·  {kind}{backup}";
        RebuildDnsList(adapter);
    }

    /// <summary>
    /// Row 0 is always the adapter's own DNS, tagged "current", then the user's saved entries, then
    /// the built-in providers. Row 0 is selected at the end, which refills the edit boxes with the
    /// current servers.
    /// </summary>
    private void RebuildDnsList(AdapterInfo adapter)
    {
        _dnsList.Items.Clear();
        // An adapter with no servers gives blank cells; `TestDnsAsync` then marks the row as
        // failed without sending a query.
        var current = adapter.DnsServers.ElementAtOrDefault(0) ?? "";
        var currentSecondary = adapter.DnsServers.ElementAtOrDefault(1) ?? "";

        var filter = _dnsFilter.SelectedItem as string ?? "Todos";
        var all = filter == "Todos";

        // primeira linha: o DNS que o adaptador usa hoje
        _dnsList.Items.Add(new ListViewItem(new[]
        {
            "DNS atual do adaptador", current, currentSecondary, "—", "", "Atual",
            adapter.DnsIsStatic ? "fixo" : "automático",
        })
        {
            Tag = "current",
        });

        // os DNS guardados pelo usuário aparecem em "Todos" e no filtro "Meus DNS"
        if (all || filter == "Meus DNS")
        {
            // The store is reloaded on each rebuild, so saves and removals show up straight away;
            // entries are sorted by name, ignoring case.
            foreach (var custom in _customDns.Load().OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                _dnsList.Items.Add(new ListViewItem(new[]
                {
                    custom.Name, custom.Primary, custom.Secondary, "—", "", "Meus DNS", "salvo por você",
                })
                {
                    Tag = custom,
                });
            }
        }

        foreach (var provider in DnsProviders.All)
        {
            if (!all && provider.Group != filter)
            {
                continue;
            }

            _dnsList.Items.Add(new ListViewItem(new[]
            {
                provider.Name, provider.Primary, provider.Secondary, "—", "", provider.Group, provider.Note,
            })
            {
                Tag = provider,
            });
        }

        // Row 0 always exists because the current-adapter row is added unconditionally.
        _dnsList.Items[0].Selected = true;
    }

    private void UpdateGroupNote()
    {
        _dnsGroupNote.Text = _dnsFilter.SelectedItem is string f && f != "Todos"
            ? DnsGroups.Explain(f)
            : "Escolha um tipo para ver só os DNS dele.";
    }

    private void SaveCustomDns()
    {
        // Validation lives in the store: `Add` returns an error message, or null on success.
        var error = _customDns.Add(_dnsName.Text, _primary.Text, _secondary.Text);
        _dnsStatus.ForeColor = error is null ? Theme.StatusOk : Theme.StatusWarning;
        _dnsStatus.Text = error ?? $"\"{_dnsName.Text.Trim()}\" salvo na lista (tipo Meus DNS).";
        if (error is null)
        {
            var adapter = SelectedAdapter;
            // The trimmed name is captured before the rebuild, because selecting row 0 during the
            // rebuild can refill the edit boxes.
            var saved = _dnsName.Text.Trim();
            if (adapter is not null)
            {
                RebuildDnsList(adapter);
                // Under a provider-group filter the saved entry is not in the list, so nothing
                // matches and the selection stays on row 0.
                SelectDnsByName(saved);
            }
        }
    }

    private void RemoveCustomDns()
    {
        // Only rows tagged with a `CustomDns` can be removed; built-in providers and the current
        // row are ignored.
        if (_dnsList.SelectedItems.Count == 0
            || _dnsList.SelectedItems[0].Tag is not CustomDns custom)
        {
            return;
        }

        var ok = _customDns.Remove(custom.Name);
        _dnsStatus.ForeColor = ok ? Theme.StatusOk : Theme.StatusWarning;
        _dnsStatus.Text = ok ? $"\"{custom.Name}\" saiu da lista." : "Não consegui remover da lista.";
        if (ok)
        {
            var adapter = SelectedAdapter;
            if (adapter is not null)
            {
                RebuildDnsList(adapter);
                // Clears the name box so the removed name is not saved again by accident.
                _dnsName.Text = "";
            }
        }
    }

    private void SelectDnsByName(string name)
    {
        // Selects the first row whose text matches under current-culture, case-insensitive
        // comparison, and scrolls it into view.
        foreach (ListViewItem it in _dnsList.Items)
        {
            if (it.Text.Equals(name, StringComparison.CurrentCultureIgnoreCase))
            {
                it.Selected = true;
                it.EnsureVisible();
                return;
            }
        }
    }

    private void FillFieldsFromSelection()
    {
        if (_dnsList.SelectedItems.Count == 0)
        {
            return;
        }

        var it = _dnsList.SelectedItems[0];
        // Addresses are copied from any row, including the current-adapter row, so Apply sends
        // exactly what the selected row shows.
        _primary.Text = it.SubItems[1].Text;
        _secondary.Text = it.SubItems[2].Text;

        // só um DNS salvo pelo usuário pode ser removido.
        var mine = it.Tag is CustomDns;
        // The name box is filled only for saved rows; selecting a provider row leaves the previous
        // name in place.
        if (mine)
        {
            _dnsName.Text = it.Text;
        }

        _dnsRemove.Enabled = mine && !_dnsBusy;
    }

    private async Task TestDnsAsync()
    {
        // Nothing to compare against without an adapter, and only one DNS operation runs at a
        // time.
        if (_dnsBusy || _disposed || SelectedAdapter is null)
        {
            return;
        }

        _dnsBusy = true;
        SetDnsButtons(false);
        _dnsStatus.Text = "Testando os servidores (cada um responde a 16 consultas)…";
        foreach (ListViewItem it in _dnsList.Items)
        {
            it.SubItems[3].Text = "testando…";
            it.SubItems[4].Text = "";
            it.ForeColor = Theme.TextMuted;
            // Strips the "★ " prefix left by the previous run, so names do not pile up stars.
            it.Text = it.Text.TrimStart('★', ' ');
        }

        var ct = _cts.Token;
        try
        {
            // Snapshot of the rows; results go into `measured` by the same index, independent of
            // later list changes.
            var rows = _dnsList.Items.Cast<ListViewItem>().ToArray();
            var measured = new DnsMeasurement[rows.Length];

            await Task.WhenAll(rows.Select(async (it, i) =>
            {
                var server = it.SubItems[1].Text;
                // A blank server counts as one failure without calling the measurer. The other
                // rows are measured concurrently and each updates as soon as it finishes.
                var result = string.IsNullOrWhiteSpace(server)
                    ? new DnsMeasurement { Server = server, Failed = 1 }
                    : await DnsMeasurer(server, ct);
                measured[i] = result;

                if (_disposed)
                {
                    return;
                }

                it.SubItems[3].Text = result.MedianMs is null ? "sem resposta" : $"{result.MedianMs:0.0} ms";
                it.SubItems[4].Text = result.Failed.ToString();
                // The median is doubled before colouring, which turns the 60 and 120 ms thresholds
                // into 30 and 60 ms for DNS. E.g. 25 ms → 50 → accent, 45 → 90 → warning, 70 → 140
                // → danger.
                it.ForeColor = ColorFor(result.MedianMs is { } m ? m * 2 : null);
            }));

            if (_disposed)
            {
                return;
            }

            // a lista foi refeita durante o teste: as medições não batem mais com as linhas.
            if (!rows.SequenceEqual(_dnsList.Items.Cast<ListViewItem>()))
            {
                _dnsStatus.Text = "A lista mudou durante o teste. Clique em \"Testar todos\" de novo.";
                return;
            }

            // quem não respondeu vai para o fim, quem respondeu mais rápido para o topo.
            var order = rows
                .Select((it, i) => (it, m: measured[i], i))
                .OrderBy(x => x.m is null || x.m.MedianMs is null ? 1 : 0)
                .ThenBy(x => x.m?.MedianMs ?? 0)
                .ThenBy(x => x.Item3)
                .ToList();

            // The same item objects are re-added in the new order inside
            // `BeginUpdate`/`EndUpdate`, so the list repaints once.
            _dnsList.BeginUpdate();
            _dnsList.Items.Clear();
            _dnsList.Items.AddRange(order.Select(x => x.it).ToArray());
            _dnsList.EndUpdate();
            // Reordered with the rows, so `measured[best]` refers to the same server as
            // `Items[best]`.
            measured = order.Select(x => x.m).ToArray()!;

            // After sorting, only row 0 can be the fastest, and only if it answered; otherwise no
            // server answered at all.
            var best = order.Count > 0 && order[0].m?.MedianMs is not null ? 0 : -1;
            if (best >= 0)
            {
                var name = _dnsList.Items[best].Text;
                _dnsList.Items[best].Text = "★ " + name;
                _dnsList.Items[best].Selected = true;
                // Uses the name captured before the star was added, so the status text shows the
                // plain name.
                _dnsStatus.Text = $"Mais rápido: {name} ({measured[best]!.MedianMs:0.0} ms). Clique em \"Aplicar\" para usar.";
            }
            else
            {
                _dnsStatus.Text = "Nenhum servidor respondeu. Verifique a conexão ou se o firewall bloqueia DNS (porta 53).";
            }
        }
        catch (OperationCanceledException)
        {
            // página fechada no meio do teste
        }
        finally
        {
            _dnsBusy = false;
            if (!_disposed)
            {
                // Buttons come back only when adapters exist, matching what `RefreshAdapters`
                // would allow.
                SetDnsButtons(_adapters.Count > 0);
            }
        }
    }

    private async Task ApplyDnsAsync()
    {
        var adapter = SelectedAdapter;
        if (adapter is null || _dnsBusy || _disposed)
        {
            return;
        }

        var primary = _primary.Text.Trim();
        var secondary = _secondary.Text.Trim();
        _dnsBusy = true;
        SetDnsButtons(false);
        _dnsStatus.Text = "Aplicando…";
        try
        {
            // `Apply` runs on the thread pool so the UI stays responsive. A blank secondary is
            // passed as null, not as an empty string.
            var (ok, message) = await Task.Run(() => _dns.Apply(adapter, primary, string.IsNullOrEmpty(secondary) ? null : secondary));
            if (_disposed)
            {
                return;
            }

            _dnsStatus.Text = message;
            _dnsStatus.ForeColor = ok ? Theme.StatusOk : Theme.StatusWarning;
        }
        finally
        {
            // The busy flag is cleared before the wait, but the buttons stay disabled until
            // `RefreshAdapters` re-enables them after the 1.2 s pause.
            _dnsBusy = false;
            if (!_disposed)
            {
                await Task.Delay(1200); // dá um respiro para o Windows aplicar
                // Re-reads the adapters, so the current-DNS line and row 0 show what Windows now
                // reports.
                RefreshAdapters();
            }
        }
    }

    private async Task RestoreDnsAsync()
    {
        var adapter = SelectedAdapter;
        if (adapter is null || _dnsBusy || _disposed)
        {
            return;
        }

        _dnsBusy = true;
        SetDnsButtons(false);
        _dnsStatus.Text = "Restaurando…";
        try
        {
            // Same flow as apply: the restore runs off the UI thread, the message is shown, and
            // the adapters are re-read after a 1.2 s pause.
            var (ok, message) = await Task.Run(() => _dns.Restore(adapter));
            if (_disposed)
            {
                return;
            }

            _dnsStatus.Text = message;
            _dnsStatus.ForeColor = ok ? Theme.StatusOk : Theme.StatusWarning;
        }
        finally
        {
            _dnsBusy = false;
            if (!_disposed)
            {
                await Task.Delay(1200);
                RefreshAdapters();
            }
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Ferramentas
    // ─────────────────────────────────────────────────────────────────────

    private void BuildToolsView(Panel view)
    {
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        // cada card acompanha a largura do painel e o botão fica colado à
        // direita, para nunca sair da tela em janela estreita
        host.Resize += (_, _) =>
        {
            // Each card is stretched to the host width, at least 320 px, and its button is pinned
            // 16 px from the right edge.
            foreach (Control card in host.Controls)
            {
                card.Width = Math.Max(320, host.ClientSize.Width);
                foreach (var child in card.Controls)
                {
                    if (child is ModernButton b)
                    {
                        b.Left = card.Width - b.Width - 16;
                    }
                }
            }
        };

        // Passed by reference, so each card lands below the previous one: y = 0, 104, 208 for 92
        // px cards with 12 px gaps.
        var y = 0;
        AddToolCard(host, ref y, "Limpar cache DNS",
            "Apaga o cache de nomes do Windows. Resolve sites que não abrem depois de trocar de DNS. Não derruba a conexão.",
            "Limpar cache", () => Task.Run(_tools.FlushDns));
        AddToolCard(host, ref y, "Renovar IP",
            "Solta e pede um IP novo ao roteador. Ajuda quando a conexão trava ou o IP entrou em conflito.",
            "Renovar IP", () => Task.Run(_tools.RenewIp),
            confirm: "A conexão cai por alguns segundos enquanto o IP é renovado.\n\nContinuar?");
        AddToolCard(host, ref y, "Reiniciar pilha de rede (Winsock e TCP/IP)",
            "Volta a pilha de rede do Windows ao padrão. Conserta falhas persistentes de conexão. Só vale depois de reiniciar o computador.",
            "Reiniciar pilha", () => Task.Run(_tools.ResetStack),
            confirm: "Isso reinicia o Winsock e o TCP/IP (as configurações de IP fixo podem voltar ao padrão) e exige reiniciar o PC para valer.\n\nContinuar?");

        _toolsStatus.Dock = DockStyle.Bottom;
        _toolsStatus.Height = 36;
        _toolsStatus.ForeColor = Theme.TextMuted;
        _toolsStatus.Font = _small;

        // The fill host goes in first, so the bottom status strip takes its 36 px before the cards
        // fill the rest.
        view.Controls.Add(host);
        view.Controls.Add(_toolsStatus);
    }

    private void AddToolCard(Panel host, ref int y, string title, string desc, string button, Func<Task<NetworkToolResult>> action, string? confirm = null)
    {
        var card = new RoundedPanel { Radius = 12, BackColor = Theme.Surface, BorderColor = Theme.Border, Location = new Point(0, y), Size = new Size(900, 92) };
        card.Controls.Add(new Label { Text = title, Location = new Point(16, 12), AutoSize = true, ForeColor = Theme.Text, Font = new Font(Theme.Family, 10.5f, FontStyle.Bold) });
        card.Controls.Add(new Label { Text = desc, Location = new Point(16, 38), Size = new Size(640, 46), ForeColor = Theme.TextMuted, Font = _small });
        // The click handler is attached below instead of through `MakeButton`, because it must be
        // async and await the tool.
        var btn = MakeButton(button, primary: false, null);
        // Positioned against the initial 900 px card width; the host's resize handler moves it
        // once the real width is known.
        btn.Location = new Point(card.Width - btn.Width - 16, 26);
        btn.Click += async (_, _) =>
        {
            // When a warning is given, the No button is the default, so pressing Enter cancels the
            // tool.
            if (confirm is not null
                && AppDialog.Show(this, confirm, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // Only this card's button is disabled, so different tools can run at the same time;
            // the status shows whichever finishes last.
            btn.Enabled = false;
            _toolsStatus.Text = "Executando…";
            try
            {
                var result = await action();
                if (_disposed)
                {
                    return;
                }

                _toolsStatus.Text = result.Message;
                _toolsStatus.ForeColor = result.Ok ? Theme.StatusOk : Theme.StatusWarning;
            }
            finally
            {
                // Re-enabled even when the tool throws, unless the page has been disposed in the
                // meantime.
                if (!_disposed)
                {
                    btn.Enabled = true;
                }
            }
        };
        card.Controls.Add(btn);
        host.Controls.Add(card);
        y += card.Height + 12;
    }

    private ModernButton MakeButton(string text, bool primary, Action onClick)
    {
        // Width is the measured text width plus 36 px, at least 130 px. E.g. text measuring 120 px
        // gives 156; text measuring 60 px gives 130.
        var b = new ModernButton
        {
            Text = text,
            Size = new Size(Math.Max(130, TextRenderer.MeasureText(text, Theme.FontStrong).Width + 36), 38),
            Radius = 10,
            FillColor = primary ? Theme.Accent : Color.Transparent,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
            Font = new Font(Theme.Family, 9, FontStyle.Bold),
        };
        // Callers may pass null and attach their own handler, as `AddToolCard` does.
        if (onClick is not null)
        {
            b.Click += (_, _) => onClick();
        }

        return b;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Hiding the page stops monitoring and the scanner; region and DNS tests keep running
        // until they finish or `Dispose` cancels them. Monitoring does not restart when the page
        // is shown again.
        if (!Visible)
        {
            if (_monitor.IsRunning)
            {
                StopMonitoring();
            }

            _scanner.CancelRun();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Set before anything is torn down, so continuations resuming afterwards skip their UI
            // writes.
            _disposed = true;
            _uiTimer.Stop();
            _uiTimer.Dispose();
            _monitor.Dispose();
            _scanner.CancelRun();
            // Cancelling makes the region and DNS probes end through their
            // `OperationCanceledException` handlers.
            try { _cts.Cancel(); } catch { /* já descartado */ }
            _cts.Dispose();
            _small.Dispose();
        }

        base.Dispose(disposing);
    }
}
