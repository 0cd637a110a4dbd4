/*
 * Builds the start page as a WinForms user control: a health score card, a live hardware panel,
 * and cards for benchmark, game sessions, recommended actions, license and PC summary, all placed
 * on one scrolling canvas. Every value comes from a StartData object. Reload fills the in-memory
 * parts at once and, when slow, starts background reads through Bg; each result lands on the UI
 * thread and calls Rebuild. Rebuild feeds one StartInput to StartAdvisor and then runs
 * UpdateHealth on the same fields, so the suggestions and the score describe one state. Three
 * timers refresh usage, rotate suggestions and hide the score-gain badge, and they run only while
 * the page is shown.
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Health;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Restore;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Início sob a linguagem nova: duas colunas — à esquerda o foco principal (o que fazer agora) e, em
/// tudo, ações curtas. À direita tudo o que explica o PC: uso em tempo real e o benchmark. Os cartões
/// tomam a metade da coluna também na horizontal, para a tela não ficar com áreas em branco.
/// </summary>
/// <remarks>
/// O estado vem de <see cref="StartData"/>, que produção preenche e testes trocam por fakes.
/// </remarks>
public sealed class StartPage : UserControl
{
    /// <summary>
    /// Margin is the outer page margin; LayoutHero also uses it as a 32-pixel y offset and button
    /// height. Gap is the spacing between cards.
    /// </summary>
    private const int Margin = 32, Gap = 16;

    /// <summary>Fábrica usada pelo construtor sem dados (o que <see cref="AppShell"/> chama). Testes trocam isto pelo fake.</summary>
    public static Func<AppShell, StartData>? DataFactory;

    /// <summary>
    /// Every use goes through ?., so without a shell the restart, key-card and navigation actions
    /// do nothing.
    /// </summary>
    private readonly AppShell? _shell;
    private readonly StartData _data;
    /// <summary>
    /// Every click on the page that leads elsewhere goes through this delegate with a string key.
    /// </summary>
    private readonly Action<string> _navigate;

    // Cabeçalho.
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Holds every card. DoLayout sizes it to the full content height, which is what lets _scroll
    /// scroll.
    /// </summary>
    private readonly Panel _canvas = new();
    private readonly Label _title, _sub;

    // Pontuação e o que tira pontos.
    private readonly RoundedPanel _hero;
    private readonly HealthRing _ring;
    private readonly Label _hHead, _hSub, _hDelta, _hIssuesTitle, _hIssuesEmpty;
    /// <summary>
    /// Fixed at five. UpdateHealth assigns report.Areas by index and gives null to any bar beyond
    /// the report's count.
    /// </summary>
    private readonly HealthAreaBar[] _areaBars = new HealthAreaBar[5];
    /// <summary>
    /// Only the three heaviest issues get rows; the rest are reached through the details panel.
    /// </summary>
    private readonly HealthIssueRow[] _issueRows = new HealthIssueRow[3];
    private readonly ModernButton _hSeeAll;
    private readonly HealthDetailsPanel _hDetails = new();
    /// <summary>
    /// One-shot in practice: the Tick handler stops it. It is restarted on each new score gain, so
    /// the badge stays 12 s after the latest gain.
    /// </summary>
    private readonly System.Windows.Forms.Timer _deltaTimer = new() { Interval = 12000 };

    // Esquerda — recomendações de cima a baixo.
    private readonly RoundedPanel _actions;
    private readonly Label _actionTitle, _actionDetail, _counter;
    private readonly ModernButton _primary, _prev, _next;
    private readonly ShortcutRow _rowTweaks, _rowBoost, _rowRestore;
    /// <summary>
    /// Auto-advances the suggestion every 9 s. A manual Step restarts it, so the user gets a full
    /// interval after clicking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _rotate = new() { Interval = 9000 };
    /// <summary>
    /// Replaced on every Rebuild. Rebuild and Step keep _index inside its bounds while the list has
    /// items.
    /// </summary>
    private List<StartSuggestion> _suggestions = [];
    private int _index;

    // Direita — o que explica o PC.
    private readonly RoundedPanel _hardware;
    private readonly UsageBar _cpu, _ram, _gpu, _disk, _temp;
    private readonly ResourceChart _chart;
    private readonly FpsTile _fps;
    private readonly Label _hwFoot;
    private readonly RoundedPanel _bench;
    private readonly ArcGauge _gauge;
    private readonly Label _benchHead, _benchBody;
    private readonly ModernButton _benchRun, _benchAll;
    private readonly RoundedPanel _sessions;
    private readonly Panel _sessionList = new();
    /// <summary>
    /// Titles of the sessions currently listed (at most three), rebuilt with the list.
    /// </summary>
    private readonly List<string> _sessionTitles = [];
    private readonly ModernButton _sessionReports, _widget;

    // Embaixo, largura total.
    private readonly RoundedPanel _license;
    private readonly Label _licHead, _licBody;
    private readonly ModernButton _licKey, _licRenew;
    private readonly RoundedPanel _pc;
    private readonly Label[] _pcLabels = new Label[5], _pcValues = new Label[5];

    private readonly System.Windows.Forms.Timer _usageTimer = new() { Interval = 1000 };
    /// <summary>
    /// MinValue makes the first OnShown see more than 60 s elapsed, so the first time the page is
    /// shown it always does a slow reload.
    /// </summary>
    private DateTime _loaded = DateTime.MinValue;

    // Estado da saúde: separado do usado para desenhar, para ser possível recalcular sem reler o Windows.
    private HealthReport? _health;
    /// <summary>
    /// Baseline for the gain badge within this page's life. Before the first recording it falls
    /// back to the stored last score.
    /// </summary>
    private int? _lastShownScore;
    /// <summary>
    /// Null in these fields means the background read has not answered yet, or it failed and
    /// SafeFetch returned default.
    /// </summary>
    private bool? _diskHealthy;
    private int? _gpuAge;
    private (int on, int total)? _tweakCounts;
    /// <summary>
    /// Issue-row count used by the last layout. UpdateHealth re-runs DoLayout when it changes,
    /// because the narrow hero height depends on it.
    /// </summary>
    private int _heroRows;

    /// <summary>Fatos do Windows lidos em segundo plano.</summary>
    private SystemFacts? _facts;
    private long? _junk;
    private bool? _recentRestore;
    private DateTime? _lastRestore;
    /// <summary>
    /// True once RestorePoints returns a list, even an empty one. A null list keeps the restore
    /// state unknown.
    /// </summary>
    private bool _restoreKnown;
    /// <summary>
    /// Incremented by each slow Reload. Bg captures it, and a result whose captured value no longer
    /// matches is dropped.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Read-only views of inner controls and their current texts, so callers can inspect the page
    /// without touching its fields.
    /// </summary>
    public HealthReport? Health => _health;
    public HealthRing Ring => _ring;
    public string HealthHeadline => _hHead.Text;
    public string HealthSubtitle => _hSub.Text;
    /// <summary>
    /// Empty while the badge is hidden, even if the label still holds the old text.
    /// </summary>
    public string DeltaText => _hDelta.Visible ? _hDelta.Text : "";
    public IReadOnlyList<HealthAreaBar> AreaBars => _areaBars;
    /// <summary>
    /// Builds a new list on each call, containing only the rows UpdateHealth made visible.
    /// </summary>
    public IReadOnlyList<HealthIssueRow> IssueRows => _issueRows.Where(r => r.Visible).ToList();
    public bool NoIssuesShown => _hIssuesEmpty.Visible;
    public ModernButton SeeAllButton => _hSeeAll;
    public HealthDetailsPanel HealthDetails => _hDetails;
    public IReadOnlyList<StartSuggestion> Suggestions => _suggestions;
    public int SuggestionIndex => _index;
    public ModernButton PrimaryButton => _primary;
    public ModernButton PrevButton => _prev;
    public ModernButton NextButton => _next;
    public string ActionTitle => _actionTitle.Text;
    public string ActionDetail => _actionDetail.Text;
    public string CounterText => _counter.Text;
    /// <summary>
    /// A new array on each call, in top-to-bottom order.
    /// </summary>
    public IReadOnlyList<ShortcutRow> Shortcuts => new[] { _rowTweaks, _rowBoost, _rowRestore };
    public UsageBar CpuBar => _cpu;
    public UsageBar RamBar => _ram;
    public UsageBar GpuBar => _gpu;
    public UsageBar DiskBar => _disk;
    public UsageBar TempBar => _temp;
    public ResourceChart Chart => _chart;
    public FpsTile FpsCard => _fps;
    public string HardwareFooter => _hwFoot.Text;
    public ArcGauge Gauge => _gauge;
    public string BenchHead => _benchHead.Text;
    public string BenchBody => _benchBody.Text;
    public ModernButton BenchRunButton => _benchRun;
    public ModernButton BenchAllButton => _benchAll;
    public IReadOnlyList<string> SessionTitles => _sessionTitles;
    public ModernButton ReportsButton => _sessionReports;
    public ModernButton WidgetButton => _widget;
    public string LicenseHead => _licHead.Text;
    public string LicenseBody => _licBody.Text;
    public ModernButton LicenseKeyButton => _licKey;
    public ModernButton LicenseRenewButton => _licRenew;
    /// <summary>
    /// Snapshot of the five value texts, in the same order as the captions.
    /// </summary>
    public IReadOnlyList<string> PcValues => _pcValues.Select(l => l.Text).ToList();
    public IReadOnlyList<Control> Cards => new Control[] { _hero, _hardware, _bench, _sessions, _actions, _license, _pc };

    /// <summary><paramref name="shell"/> é opcional só para os testes, que passam <paramref name="data"/> com fakes.</summary>
    public StartPage(AppShell? shell = null, StartData? data = null, Action<string>? navigate = null)
    {
        _shell = shell;

        // Sem shell (teste), o fallback vazio deixa tudo sem dado.
        var resolved = data;
        // Resolution order: the explicit data; otherwise an empty StartData when there is no
        // shell; otherwise the factory, falling back to StartData.Real.
        if (data is null)
            resolved = shell is null ? new StartData() : DataFactory?.Invoke(shell) ?? StartData.Real(shell);
        _data = resolved!;
        // Default navigator. Two special keys are handled here and every other key is forwarded to
        // the shell.
        _navigate = navigate ?? (key =>
        {
            // Opens a fixed download address. Any exception is swallowed, so a failed launch
            // leaves the page unchanged.
            if (key == "_update") { try { Core.Tools.SystemActions.OpenUrl("https://downloads.example/setup.exe"); } catch { } return; }
            if (key == "_reboot") { _shell?.RequestRestart(); return; }
            _shell?.NavigateTo(key);
        });

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;

        _scroll.BackColor = Theme.Background;
        // Only hooks HandleCreated; the theme is applied once the scroll panel has a window
        // handle.
        DarkScrollbar(_scroll);
        _canvas.BackColor = Theme.Background;
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);

        // DoLayout hides this label and _sub on every pass, so neither takes space on the canvas.
        _title = new Label
        {
            Text = "Início", AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 20F, FontStyle.Bold), BackColor = Theme.Background
        };
        _sub = new Label
        {
            Text = "O estado do seu PC e o que vale a pena fazer agora.", AutoSize = false, Size = new Size(560, 22),
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5F), BackColor = Theme.Background
        };
        _canvas.Controls.AddRange([_title, _sub]);

        // --- Pontuação e o que tira pontos ---
        _hero = new RoundedPanel
        {
            Radius = 18, BackColor = Theme.Mix(Theme.Surface, Theme.Accent, 0.05f),
            BorderColor = Theme.Mix(Theme.Border, Theme.Accent, 0.35f)
        };
        _canvas.Controls.Add(_hero);

        _ring = new HealthRing { Name = "ring" };
        _hHead = new Label
        {
            AutoSize = false, AutoEllipsis = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 17F, FontStyle.Bold), BackColor = _hero.BackColor, Height = 34,
            Text = "Calculando a saúde do seu PC…"
        };
        _hSub = new Label
        {
            AutoSize = false, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5F),
            BackColor = _hero.BackColor, Height = 54
        };
        // Starts hidden and is shown only by UpdateHealth when the score rises. It sits over the
        // ring's top-right corner.
        _hDelta = new Label
        {
            AutoSize = true, Visible = false, ForeColor = Theme.OnAccent, BackColor = Theme.Accent,
            Font = new Font(Theme.Family, 9F, FontStyle.Bold), Padding = new Padding(8, 3, 8, 3), Name = "delta"
        };
        _hIssuesTitle = new Label
        {
            Text = "O QUE ESTÁ TIRANDO PONTOS", AutoSize = false, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold), BackColor = _hero.BackColor, Height = 20
        };
        // Shown only when the evaluation has data and lists no issues; the issues title is shown
        // in the opposite case.
        _hIssuesEmpty = new Label
        {
            Text = "Nada tirando pontos agora. Continue assim.", AutoSize = false, ForeColor = Theme.StatusOk,
            Font = new Font(Theme.Family, 10F, FontStyle.Bold), BackColor = _hero.BackColor, Height = 30, Visible = false
        };
        _hero.Controls.AddRange([_ring, _hHead, _hSub, _hDelta, _hIssuesTitle, _hIssuesEmpty]);

        for (var i = 0; i < _areaBars.Length; i++)
        {
            _areaBars[i] = new HealthAreaBar { Name = "area" + i };
            _hero.Controls.Add(_areaBars[i]);
        }
        for (var i = 0; i < _issueRows.Length; i++)
        {
            var row = new HealthIssueRow { Name = "issue" + i, Visible = false };
            // Reads row.Issue at click time, so the click follows whatever UpdateHealth last
            // assigned. A row with no issue or an empty target does nothing.
            row.Click += (_, _) => { if (row.Issue is { Target.Length: > 0 } issue) _navigate(issue.Target); };
            _issueRows[i] = row;
            _hero.Controls.Add(row);
        }
        // Hidden until a report has at least one item. Its text then carries the item count.
        _hSeeAll = new ModernButton
        {
            Name = "health-see-all", Text = "Ver tudo", Radius = 10, Size = new Size(190, 32),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9F, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border,
            ForeColor = Theme.Text, BackColor = _hero.BackColor, Visible = false
        };
        // Before the first report, _health is null and the click does nothing.
        _hSeeAll.Click += (_, _) => { if (_health is not null) _hDetails.Open(_health); };
        _hero.Controls.Add(_hSeeAll);

        _hDetails.CloseRequested += () => _hDetails.ClosePanel();
        // The panel is closed before navigating, so it does not stay open over the destination.
        _hDetails.Navigate += key => { _hDetails.ClosePanel(); _navigate(key); };
        // Added to the page itself, not the canvas, so it is not placed or scrolled with the
        // cards.
        Controls.Add(_hDetails);

        _deltaTimer.Tick += (_, _) => { _deltaTimer.Stop(); _hDelta.Visible = false; };

        // --- Esquerda: recomendações de cima a baixo ---
        _actions = Card("Ações recomendadas", "optimize");

        _counter = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9F, FontStyle.Bold), BackColor = Theme.Surface, Size = new Size(50, 28)
        };
        _prev = Small("‹", "prev");
        _next = Small("›", "next");
        // Manual steps pass auto = false, which restarts the rotation timer.
        _prev.Click += (_, _) => Step(-1);
        _next.Click += (_, _) => Step(1);

        _actionTitle = new Label
        {
            AutoSize = false, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 15F, FontStyle.Bold), BackColor = Theme.Surface, Height = 56
        };
        _actionDetail = new Label
        {
            AutoSize = false, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5F),
            BackColor = Theme.Surface, Height = 44
        };
        // Starts empty; ShowSuggestion sets the text and hides the button when a suggestion has no
        // button text.
        _primary = Btn("", 200, true, "primary");
        // Guards an empty list and a suggestion without a target, so the click never indexes an
        // empty list.
        _primary.Click += (_, _) => { if (_suggestions.Count > 0 && _suggestions[_index].Target.Length > 0) _navigate(_suggestions[_index].Target); };

        _rowTweaks = new ShortcutRow { Name = "rowTweaks", IconKey = "optimize" };
        _rowBoost = new ShortcutRow { Name = "rowBoost", IconKey = "boost" };
        _rowRestore = new ShortcutRow { Name = "rowRestore", IconKey = "restore" };
        _rowTweaks.Click += (_, _) => _navigate("n-otimizacoes");
        _rowBoost.Click += (_, _) => _navigate("n-impulso");
        _rowRestore.Click += (_, _) => _navigate("n-restauracao");
        _actions.Controls.AddRange([_counter, _prev, _next, _actionTitle, _actionDetail, _primary, _rowTweaks, _rowBoost, _rowRestore]);

        // --- Direita: o que explica o PC ---
        _hardware = new RoundedPanel { Radius = 1, BackColor = Theme.Background, BorderColor = Color.Transparent };
        _canvas.Controls.Add(_hardware);

        _cpu = new UsageBar { Caption = "CPU", Name = "cpu", IconKey = "cpu" };
        _ram = new UsageBar { Caption = "RAM", Name = "ram", IconKey = "ram" };
        _gpu = new UsageBar { Caption = "GPU", Name = "gpu", IconKey = "gpu" };
        _disk = new UsageBar { Caption = "Disco", Name = "disk", IconKey = "disk" };
        // The temperature tile shows a °C unit and uses a warning threshold of 85.
        _temp = new UsageBar { Caption = "Temperatura", Name = "temp", IconKey = "thermo", Unit = " °C", WarnAt = 85 };
        // Every tile is switched to tile mode on the page background before being added to the
        // panel.
        foreach (var bar in new[] { _cpu, _ram, _gpu, _disk, _temp }) { bar.Tile = true; bar.BackColor = Theme.Background; }
        _chart = new ResourceChart { Name = "chart", BackColor = Theme.Background };
        _fps = new FpsTile { Name = "fps", BackColor = Theme.Background };
        _hwFoot = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9F), BackColor = Theme.Background, Height = 22
        };
        // Only these seven children are placed in the panel; LayoutHardware positions the four
        // tiles in the order cpu, gpu, ram, temp.
        _hardware.Controls.AddRange([_cpu, _gpu, _ram, _temp, _chart, _fps, _hwFoot]);
        _hero.AccentTop = true;

        _bench = Card("Último benchmark", "compare");
        _gauge = new ArcGauge { Name = "gauge" };
        _benchHead = new Label
        {
            AutoSize = false, ForeColor = Theme.Text, Font = new Font(Theme.Family, 13F, FontStyle.Bold),
            BackColor = Theme.Surface, Height = 52
        };
        _benchBody = new Label
        {
            AutoSize = false, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5F),
            BackColor = Theme.Surface, Height = 90
        };
        _benchRun = Btn("Executar benchmark", 190, true, "benchRun");
        _benchAll = Btn("Ver tudo  ›", 120, false, "benchAll");
        // Both benchmark buttons lead to the same key.
        _benchRun.Click += (_, _) => _navigate("n-monitor.benchmark");
        _benchAll.Click += (_, _) => _navigate("n-monitor.benchmark");
        _bench.Controls.AddRange([_gauge, _benchHead, _benchBody, _benchRun, _benchAll]);

        _sessions = Card("Sessões de jogo", "gamepad");
        _sessionList.BackColor = Theme.Surface;
        _sessionReports = Btn("Relatórios de sessão  ›", 200, false, "reports");
        _widget = Btn("Abrir widget de hardware", 210, false, "widget");
        _sessionReports.Click += (_, _) => _navigate("n-jogos.modo");
        _widget.Click += (_, _) => _navigate("n-monitor.overlay");
        _sessions.Controls.AddRange([_sessionList, _sessionReports, _widget]);

        // --- Embaixo, largura total ---
        _license = Card("Sua licença", "subscription");
        _licHead = new Label
        {
            AutoSize = false, ForeColor = Theme.Text, Font = new Font(Theme.Family, 14F, FontStyle.Bold),
            BackColor = Theme.Surface, Height = 30
        };
        _licBody = new Label
        {
            AutoSize = false, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5F),
            BackColor = Theme.Surface, Height = 64
        };
        _licKey = Btn("Ver a chave", 150, false, "licKey");
        _licRenew = Btn("Renovar", 130, true, "licRenew");
        // The key card is opened by the shell. Without a shell the button does nothing.
        _licKey.Click += (_, _) => _shell?.OpenKeyCard();
        _licRenew.Click += (_, _) => _navigate("assinatura");
        _license.Controls.AddRange([_licHead, _licBody, _licKey, _licRenew]);

        _pc = Card("Seu PC", "diagnostics");
        // Caption order must match the value order in UpdatePc: processor, graphics, memory,
        // storage, system.
        var pcKeys = new[] { "Processador", "Placa de vídeo", "Memória", "Armazenamento", "Windows" };
        for (var i = 0; i < pcKeys.Length; i++)
        {
            _pcLabels[i] = new Label
            {
                Text = pcKeys[i], AutoSize = false, ForeColor = Theme.TextMuted,
                Font = new Font(Theme.Family, 8.5F), BackColor = Theme.Surface, Height = 16
            };
            _pcValues[i] = new Label
            {
                Text = "…", AutoSize = false, ForeColor = Theme.Text, Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
                BackColor = Theme.Surface, Height = 20, AutoEllipsis = true
            };
            _pc.Controls.Add(_pcLabels[i]);
            _pc.Controls.Add(_pcValues[i]);
        }

        _usageTimer.Tick += (_, _) => UpdateUsage();
        // With zero or one suggestion the tick does nothing. Otherwise it steps forward with auto
        // set, which does not restart the timer.
        _rotate.Tick += (_, _) => { if (_suggestions.Count > 1) Step(1, auto: true); };

        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Both events route to OnShown, which starts or stops the timers depending on handle and
        // visibility.
        VisibleChanged += (_, _) => OnShown();
        HandleCreated += (_, _) => OnShown();

        // Quick reload only: there is no handle yet, and slow reads start later from OnShown.
        // DoLayout then places everything at the initial size.
        Reload(slow: false);
        DoLayout();
    }

    private static void DarkScrollbar(Control c)
    {
        // Uses the uxtheme dark Explorer theme on the control's handle. Any failure is ignored and
        // the default scrollbar stays.
        c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };
    }

    /// <summary>
    /// Cartão arredondado com ícone e título, já posto no canvas.
    /// </summary>
    private RoundedPanel Card(string title, string icon)
    {
        // Each card gets its icon at (22,21) and its title at (50,19), then is placed on the
        // canvas. Callers add their own children below y≈60.
        var panel = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border };
        panel.Controls.Add(new IconGlyph { Key = icon, GlyphColor = Theme.TextMuted, Size = new Size(20, 20), Location = new Point(22, 21), BackColor = Theme.Surface });
        panel.Controls.Add(new Label
        {
            Text = title, AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 11F, FontStyle.Bold), BackColor = Theme.Surface, Location = new Point(50, 19)
        });
        _canvas.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// A primary button uses the accent fill and border with contrasting text; any other button
    /// uses the surface colors. All are 40 px high.
    /// </summary>
    private static ModernButton Btn(string text, int w, bool primary, string name) => new()
    {
        Text = text, Name = name, Radius = 10, Size = new Size(w, 40),
        Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
        FillColor = primary ? Theme.Accent : Theme.Surface, HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
        BorderColor = primary ? Theme.Accent : Theme.Border,
        ForeColor = primary ? Theme.OnAccent : Theme.Text, BackColor = Theme.Surface
    };

    private static ModernButton Small(string text, string name)
    {
        // Reuses Btn for the colors, then shrinks it to 28 px with a larger font for the arrow
        // glyphs.
        var b = Btn(text, 30, false, name);
        b.Height = 28;
        b.Radius = 8;
        b.Font = new Font(Theme.Family, 11F, FontStyle.Bold);
        return b;
    }

    private void OnShown()
    {
        // When the page is hidden or has no handle yet, both refresh timers stop, so nothing ticks
        // off-screen.
        if (!IsHandleCreated || !Visible) { _usageTimer.Stop(); _rotate.Stop(); return; }
        UpdateUsage();
        _usageTimer.Start();
        _rotate.Start();
        // A slow reload happens only if the last one was over 60 s ago. Returning within a minute
        // shows cached facts without rereading Windows.
        Reload(slow: (DateTime.Now - _loaded).TotalSeconds > 60);
    }

    /// <summary>Postagem segura para a thread da interface — no-op se o controle foi dispensado.</summary>
#pragma warning disable CA1031 // dispensada no meio: descarta silenciosamente.
    private void Post(Action a)
    {
        // BeginInvoke needs a live handle, so the action is skipped once the control is gone.
        if (IsDisposed || !IsHandleCreated) return;
        // The handle can still be destroyed between the check and the call; the exception is
        // swallowed and the action is lost.
        try { BeginInvoke(a); } catch { }
    }
#pragma warning restore CA1031

    /// <summary>
    /// Roda <paramref name="work"/> fora da thread da interface e aplica <paramref name="done"/>
    /// nela. Descarta o resultado se a requisição foi superada por outra (<see cref="_generation"/>) ou
    /// se a tela foi dispensada — evita gravar estado velho sobre controle morto.
    /// </summary>
#pragma warning disable CA1031 // falhas de leitura não podem derrubar a tela.
    private void Bg<T>(Func<T> work, Action<T> done)
    {
        // Synchronous path, used when Async is off or there is no handle: done runs inline with no
        // generation check.
        if (!Async || !IsHandleCreated) { done(SafeFetch(work)); return; }
        // Captured before the task starts, so the comparison below detects any slow Reload that
        // happened meanwhile.
        var gen = _generation;
        _ = Task.Run(() =>
        {
            var r = SafeFetch(work);
            // The generation is compared on the UI thread, where _generation is written, so a
            // stale result never overwrites newer state.
            Post(() => { if (gen == _generation) done(r); });
        });
    }

    private static T SafeFetch<T>(Func<T> work)
    {
        // Any exception becomes default(T), which is null for reference and nullable results, so a
        // failed read looks the same as one not yet answered.
        try { return work(); }
        catch { return default!; }
    }
#pragma warning restore CA1031

    /// <summary>
    /// Recarrega o que a tela mostra. <c>slow = false</c> é a volta instantânea a uma tela já vista
    /// (tudo que é memória); <c>slow = true</c> relê o Windows e costuma passar de um segundo.
    /// </summary>
    public void Reload(bool slow)
    {
        // Tweak counts are reread on every reload, quick or slow, because they come from memory.
        _tweakCounts = _data.TweakCounts();
        UpdateUsage();
        UpdateBenchmark();
        UpdateSessions();
        UpdateLicense();
        UpdatePc();
        // Runs last, after the other cards are updated, so the suggestions and the score see this
        // reload's tweak counts.
        Rebuild();

        if (!slow) return;
        // Bumping the generation invalidates every background fetch still in flight from an
        // earlier slow Reload, so late results from that call are discarded. A quick Reload (the
        // page shown again) must not drop them: it starts no fetch of its own.
        _generation++;
        // Records when the slow read started; OnShown compares against it for the 60-second rule.
        _loaded = DateTime.Now;

        // Each background result stores its field and calls Rebuild, so the score and suggestions
        // fill in as answers arrive, in any order.
        Bg(() => _data.DiskHealthy(), h => { _diskHealthy = h; Rebuild(); });
        Bg(() => _data.GpuDriverAgeDays(), a => { _gpuAge = a; Rebuild(); });
        // Facts also feed the PC card and the usage footer, so those are refreshed before Rebuild.
        Bg(() => _data.Facts(), f => { _facts = f; UpdatePc(); UpdateUsage(); Rebuild(); });
        Bg(() => _data.JunkBytes(), j => { _junk = j; Rebuild(); });
        Bg(() => _data.RestorePoints(), pts =>
        {
            // Null means the read failed or returned nothing, and the restore state stays unknown.
            // An empty list means known, with no points.
            _restoreKnown = pts is not null;
            _lastRestore = pts?.Count > 0 ? pts.Max(p => p.CreatedLocal) : null;
            // Null when the list is null. Otherwise true if any point is at most 30 days old by
            // _data.Now(); a single point 31 days old gives false.
            _recentRestore = pts?.Any(p => (_data.Now() - p.CreatedLocal).TotalDays <= 30);
            Rebuild();
        });
    }

    private void UpdateUsage()
    {
        // A null sample sets every bar value to null and every extra text to empty.
        var u = _data.Usage();
        _cpu.Value = u?.Cpu;
        _gpu.Value = u?.Gpu;
        _disk.Value = u?.Disk;
        // RAM is shown only when the total is positive. A zero total yields null instead of a
        // meaningless percentage.
        _ram.Value = u is { RamTotalMb: > 0 } ? u.RamPercent : null;

        // Extra diferente por métrica.
        _cpu.Extra = u is null ? "" : string.Join("  ·  ", new[] {
            u.CpuTemp is { } tc ? $"{Math.Round(tc)} °C" : "",
            u.CpuClockMhz is { } cc ? $"{(cc / 1000.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))} GHz" : ""
        }.Where(s => s.Length > 0));
        _gpu.Extra = u is null ? "" : string.Join("  ·  ", new[] {
            u.GpuTemp is { } tg ? $"{Math.Round(tg)} °C" : "",
            u.GpuClockMhz is { } cg ? $"{Math.Round(cg)} MHz" : ""
        }.Where(s => s.Length > 0));
        // For example, 8192 used of 16384 MB gives "8,0 de 16,0 GB em uso".
        _ram.Extra = u is { RamTotalMb: > 0 }
            ? $"{(u.RamUsedMb / 1024.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))} de {(u.RamTotalMb / 1024.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"))} GB em uso"
            : "";

        // Empty until facts arrive. Boot time is appended only when the facts include it.
        _hwFoot.Text = _facts is null ? "" : _facts.Processes + " processos em execução" + (_facts.BootSeconds is { } bs ? $"  ·  ligou em {Math.Round(bs)} s" : "");

        // The tile prefers the CPU temperature and falls back to the GPU's. Its extra line
        // explains which sensor is missing or shows the GPU reading.
        _temp.Value = u?.CpuTemp ?? u?.GpuTemp;
        _temp.Extra = u?.CpuTemp is null && u?.GpuTemp is null ? "sem sensor de temperatura"
            : u?.CpuTemp is null && u?.GpuTemp is not null ? "só a placa de vídeo informa"
            : u?.GpuTemp is { } gt ? $"GPU: {Math.Round(gt)} °C" : "";

        var hist = _data.History();
        // The chart gets three series of equal length. RAM points with a zero total become null,
        // so they appear as gaps rather than zero.
        _chart.SetData(hist.Select(h => (double?)h.Cpu).ToList(), hist.Select(h => (double?)h.Gpu).ToList(),
            hist.Select(h => (double?)(h.RamTotalMb > 0 ? h.RamPercent : (double?)null)).ToList());

        var (fps, low1, source) = _data.Fps();
        _fps.SetData(fps, low1, source);
    }

    private void UpdateBenchmark()
    {
        var session = _data.Scene();
        var b = session.Before;
        var a = session.After;
        var culture = CultureInfo.GetCultureInfo("pt-BR");

        // Neither measurement exists: the gauge is empty, and the card invites a first run.
        if (b is null && a is null)
        {
            _gauge.Fill = 0; _gauge.Center = "—"; _gauge.Sub = "sem medição";
            _benchHead.Text = "Ainda sem benchmark";
            _benchBody.Text = "Meça o PC antes de otimizar e de novo depois, para ter a prova do resultado em números.";
            _benchRun.Text = "Executar benchmark";
            return;
        }

        if (b is not null && a is not null)
        {
            // Both measurements exist. The gauge shows the after score, and the heading comes from
            // the comparison.
            var cmp = SceneComparison.Of(b, a);
            // The gauge fill is the score divided by 3000; a score of 1500 fills half the arc.
            _gauge.Fill = a.Score / 3000d;
            _gauge.Center = a.Score.ToString("N0", culture);
            _gauge.Sub = "pontos";

            // When improved, the FPS percentage loses its leading plus, so "+12%" reads as "PC 12%
            // mais rápido".
            _benchHead.Text = cmp.Improved
                ? "PC " + SceneComparison.PercentText(cmp.FpsPercent).TrimStart('+') + " mais rápido"
                : cmp.Worsened ? "Resultado pior que o ANTES" : "Resultado igual ao ANTES";
            _benchBody.Text = $"Antes {b.Score.ToString("N0", culture)}  →  Depois {a.Score.ToString("N0", culture)} ({SceneComparison.PercentText(cmp.ScorePercent)})\n" +
                              $"FPS médio {Math.Round(b.AvgFps)} → {Math.Round(a.AvgFps)}  ·  1% low {Math.Round(b.Low1Fps)} → {Math.Round(a.Low1Fps)}";
            _benchRun.Text = "Medir de novo";
            return;
        }

        // Exactly one side exists here. The gauge, the labels and the button text name the side
        // that is still missing.
        var one = b ?? a!;
        _gauge.Fill = one.Score / 3000d;
        _gauge.Center = one.Score.ToString("N0", culture);
        _gauge.Sub = b is not null ? "antes" : "depois";
        _benchHead.Text = b is not null ? "Falta medir o DEPOIS" : "Falta medir o ANTES";
        _benchBody.Text = $"FPS médio {Math.Round(one.AvgFps)}  ·  1% low {Math.Round(one.Low1Fps)}\n" +
                          $"Medido em {one.WhenLocal.ToString("dd/MM/yyyy HH:mm", culture)}.";
        _benchRun.Text = b is not null ? "Medir o DEPOIS" : "Medir o ANTES";
    }

    private void UpdateSessions()
    {
        // Each session label is created with its own Font, so the fonts are disposed along with
        // the labels.
        foreach (var c in _sessionList.Controls.Cast<Control>().ToList()) { c.Font.Dispose(); c.Dispose(); }
        _sessionList.Controls.Clear();
        _sessionTitles.Clear();
        var all = _data.Sessions();
        var y = 0;
        // Labels are sized to the list's current width, never below 200, which is why LayoutInside
        // rebuilds them after a resize.
        var width = Math.Max(200, _sessionList.Width - 4);

        // With no sessions, two fixed labels explain how to get one, and no titles are recorded.
        if (all.Count == 0)
        {
            _sessionList.Controls.Add(new Label
            {
                Text = "Ainda sem sessões", AutoSize = false, Location = new Point(0, 0),
                Size = new Size(width, 26), ForeColor = Theme.Text, Font = new Font(Theme.Family, 13F, FontStyle.Bold),
                BackColor = Theme.Surface
            });
            _sessionList.Controls.Add(new Label
            {
                Text = "Ative um perfil do Modo de Jogo e abra um jogo da Biblioteca: o SuperPack registra o que mudou em cada partida.",
                AutoSize = false, Location = new Point(0, 34), Size = new Size(width, 54), ForeColor = Theme.TextMuted,
                Font = new Font(Theme.Family, 9.5F), BackColor = Theme.Surface
            });
            return;
        }

        foreach (var s in all.Take(3))
        {
            var title = s.Game + "  ·  Perfil " + s.Profile;
            _sessionTitles.Add(title);
            // A finished session shows at least 1 minute, so a 20-second run rounds to 0 and is
            // raised to 1. An open session reads "em andamento".
            var dur = s.End is { } e ? $"  ·  {Math.Max(1, (int)Math.Round((e - s.Start).TotalMinutes))} min" : "  ·  em andamento";
            // Errors take priority over applied changes; with neither, the session is reported as
            // having needed nothing.
            var result = s.Errors.Count > 0 ? s.Errors.Count + " com problema"
                : s.Applied.Count > 0 ? s.Applied.Count + (s.Applied.Count == 1 ? " ajuste aplicado" : " ajustes aplicados")
                : "nada precisou mudar";
            _sessionList.Controls.Add(new Label
            {
                Text = title, AutoSize = false, Location = new Point(0, y), Size = new Size(width, 20),
                ForeColor = Theme.Text, Font = new Font(Theme.Family, 10F, FontStyle.Bold),
                BackColor = Theme.Surface, AutoEllipsis = true
            });
            _sessionList.Controls.Add(new Label
            {
                Text = s.Start.ToString("dd/MM HH:mm") + dur + "  ·  " + result, AutoSize = false,
                Location = new Point(0, y + 21), Size = new Size(width, 18), ForeColor = Theme.TextMuted,
                Font = new Font(Theme.Family, 8.5F), BackColor = Theme.Surface, AutoEllipsis = true
            });
            y += 50;
        }
    }

    private void UpdateLicense()
    {
        var r = _data.License();
        // No license result yet: the card shows a muted "validating" text and an empty body.
        if (r is null)
        {
            _licHead.Text = "Validando…";
            _licHead.ForeColor = Theme.TextMuted;
            _licBody.Text = "";
            return;
        }

        // Remaining returns the text and an expiry level through the out parameter. The level
        // picks the heading color, with the plain text color as the fallback.
        _licHead.Text = LicenseDisplay.Remaining(r.ValidUntilUtc, DateTime.UtcNow, out var level);
        _licHead.ForeColor = level switch
        {
            ExpiryLevel.Expired => Color.FromArgb(255, 110, 100),
            ExpiryLevel.Soon => Theme.StatusWarning,
            ExpiryLevel.Ok => Theme.StatusOk,
            _ => Theme.Text
        };

        // Capitalizes the first letter, so "pro" becomes "Plano Pro". An empty plan reads "Plano
        // ativo".
        var plan = r.Plan.Length > 0 ? "Plano " + char.ToUpperInvariant(r.Plan[0]) + r.Plan[1..] : "Plano ativo";
        var key = _data.MaskedKey();
        // The masked key line is added only when the key is not empty.
        _licBody.Text = plan + "\n" + LicenseDisplay.ExpiryDate(r.ValidUntilUtc, DateTime.UtcNow) +
                        (key.Length > 0 ? "\nChave " + key : "");
    }

    private void UpdatePc()
    {
        var hw = _facts?.Hardware;
        // Placeholders stay until facts arrive. A null value among the facts becomes an empty
        // string.
        string[] vals = hw is null
            ? ["…", "…", "…", "…", "…"]
            : [hw.Processor, hw.Graphics, hw.Memory, hw.Storage, hw.System];
        for (var i = 0; i < 5; i++) _pcValues[i].Text = vals[i] ?? "";
    }

    private void Rebuild()
    {
        var license = _data.License();
        var session = _data.Scene();
        var input = new StartInput
        {
            PendingReboot = _facts?.PendingReboot ?? false,
            LicenseDaysLeft = license?.ValidUntilUtc is { } exp ? (int?)Math.Ceiling((exp - DateTime.UtcNow).TotalDays) : null,
            DiskFreeGb = _facts is { DiskTotalGb: > 0 } ? (double?)_facts.DiskFreeGb : null,
            DiskFreePercent = _facts is { DiskTotalGb: > 0 } ? (double?)_facts.DiskFreePercent : null,
            GameModeOn = _data.GameModeOn(),
            PendingTweaks = _tweakCounts is { } tc ? tc.total - tc.on : _data.PendingTweaks(),
            JunkBytes = _junk,
            HasRecentRestorePoint = _recentRestore,
            BenchmarkBefore = session.Before is not null,
            BenchmarkAfter = session.After is not null,
            UpdateAvailable = license?.Outdated ?? false,
            LatestVersion = license?.LatestVersion,
            StartupItems = _facts?.StartupItems ?? 0
        };

        // Preserva a recomendação na tela ao recalcular (ela muda pouco).
        var keepTarget = _suggestions.Count > 0 ? _suggestions[_index].Title : null;
        _suggestions = StartAdvisor.Build(input);
        var keep = keepTarget is null ? -1 : _suggestions.FindIndex(s => s.Title == keepTarget);
        // If the same title is still present, its new position is kept; otherwise the first
        // suggestion is shown.
        _index = keep >= 0 ? keep : 0;

        ShowSuggestion();

        // A pontuação usa o mesmo mundo que as sugestões: as duas nunca podem discordar sobre
        // o mesmo estado do PC.
        UpdateHealth();

        // The tweak row is marked done only when nothing is pending.
        var pending = input.PendingTweaks;
        _rowTweaks.Heading = "Aplicar otimizações";
        _rowTweaks.SubText = pending > 0 ? pending + (pending == 1 ? " recomendada ainda não está ligada" : " recomendadas ainda não estão ligadas") : "Tudo que recomendamos já está ligado";
        _rowTweaks.Done = pending == 0;

        _rowBoost.Heading = "Executar o Impulso";
        // 50 MiB is the threshold: below it the row says there is little to clean. Null junk means
        // the amount is still being calculated.
        _rowBoost.SubText = _junk is { } b ? (b >= 50L * 1024 * 1024 ? "Pode liberar " + BoostFormat.Bytes(b) : "Quase nada para limpar agora") : "Calculando o que dá para liberar…";
        // Done only when the junk size is known and below 50 MiB; an unknown size is not done.
        _rowBoost.Done = _junk is < 50L * 1024 * 1024;

        _rowRestore.Heading = "Criar um ponto de restauração";
        // Three states: still checking, no points, or the age of the latest point.
        _rowRestore.SubText = !_restoreKnown ? "Verificando os pontos do Windows…"
            : _lastRestore is null ? "Nenhum ponto ainda"
            : "Último ponto: " + StartAdvisor.Age(_lastRestore, _data.Now());
        // True only when a recent point is known; null or false leave the row not done.
        _rowRestore.Done = _recentRestore == true;
    }

    private HealthInput BuildHealthInput()
    {
        var u = _data.Usage();
        // Fields stay null until their reads answer. Pending reboot combines the Windows flag with
        // a tweak-required reboot. Restore age is floored at 0 days. Thermal alerts are asked for
        // only when some temperature sensor reports.
        return new HealthInput
        {
            TweaksOn = _tweakCounts?.on,
            TweaksTotal = _tweakCounts?.total,
            DiskFreePercent = _facts is { DiskTotalGb: > 0 } ? _facts.DiskFreePercent : null,
            JunkBytes = _junk,
            DiskHealthy = _diskHealthy,
            PendingReboot = _facts is null ? null : _facts.PendingReboot || _data.PendingTweakReboot(),
            RestoreKnown = _restoreKnown,
            RestorePointAgeDays = _lastRestore is { } lr ? (int?)Math.Max(0, (int)(_data.Now() - lr).TotalDays) : null,
            GpuDriverAgeDays = _gpuAge,
            StartupItems = _facts?.StartupItems,
            BootSeconds = _facts?.BootSeconds,
            Processes = _facts?.Processes,
            RamPercent = u is { RamTotalMb: > 0 } ? u.RamPercent : null,
            CpuTemp = u?.CpuTemp,
            GpuTemp = u?.GpuTemp,
            ThermalAlertsWeek = (u?.CpuTemp is not null || u?.GpuTemp is not null) ? _data.ThermalAlertsWeek() : null
        };
    }

    /// <summary>Recalcula barras, lista e a subida de pontos.</summary>
    private void UpdateHealth()
    {
        // Every call makes a fresh report from the current fields; nothing from the earlier report
        // is reused except the score baseline.
        var report = PcHealth.Evaluate(BuildHealthInput());
        _health = report;

        // The page counts as evaluating once any area has data. Until then the ring shows no
        // score, and the texts say the calculation is in progress.
        var avaliando = report.Areas.Any(a => a.Available);
        _ring.HasScore = avaliando;
        _ring.Score = report.Score;
        _ring.Label = avaliando ? report.Label : "";

        // Score bands: 90 and up is great, 70–89 good, 40–69 needs attention, below 40 critical.
        // For example, 85 gives "bom estado".
        _hHead.Text = !avaliando ? "Calculando a saúde do seu PC…"
            : report.Score >= 90 ? "Seu PC está em ótimo estado"
            : report.Score >= 70 ? "Seu PC está em bom estado"
            : report.Score >= 40 ? "Seu PC precisa de atenção"
            : "Seu PC está em estado crítico";
        _hHead.ForeColor = avaliando ? Theme.Text : Theme.TextMuted;
        // For example, a score of 72 starts with "Faltam 28 pontos". The rest depends on whether
        // more than three issues exist.
        _hSub.Text = !avaliando ? "Lendo o estado do Windows, do disco e das otimizações."
            : report.Issues.Count == 0
                ? "Nada está tirando pontos agora. Se algo mudar, o SuperPack avisa aqui."
                : "Faltam " + (100 - report.Score) + " pontos para o máximo. " + (report.Issues.Count > 3 ? "Ao lado estão os 3 que mais pesam; os outros ficam em \"Ver tudo\"." : "É tudo o que está ao lado; o que já está certo aparece em \"Ver tudo\".");

        for (var i = 0; i < _areaBars.Length; i++)
            _areaBars[i].Area = i < report.Areas.Count ? report.Areas[i] : null;

        // At most three rows are filled. Rows past the issue count get a null issue and are
        // hidden.
        var shown = Math.Min(3, report.Issues.Count);
        for (var i = 0; i < _issueRows.Length; i++)
        {
            _issueRows[i].Issue = i < shown ? report.Issues[i] : null;
            _issueRows[i].Visible = i < shown;
        }
        _hIssuesEmpty.Visible = avaliando && report.Issues.Count == 0;
        _hSeeAll.Visible = avaliando && report.Items.Count > 0;
        _hSeeAll.Text = $"Ver tudo ({report.Items.Count} itens)";
        // An open details panel is refilled, so it follows the new report.
        if (_hDetails.Visible) _hDetails.Fill(report);
        _hIssuesTitle.Visible = avaliando && report.Issues.Count > 0;

        // Mais ou menos itens muda quanto o cartão de pontuação precisa; recalcular no meio da
        // carga deixaria os itens de baixo sobrepostos e só se acertariam no próximo redimensiona.
        if (shown != _heroRows) { _heroRows = shown; DoLayout(); }

        // Recording and the gain badge wait until facts, restore points, junk and tweak counts are
        // all in. Partial scores would record misleading rises.
        if (!avaliando || _facts is null || !_restoreKnown || _junk is null || _tweakCounts is null) return;

        // Failures to open or write the stored history are ignored; the badge then has no stored
        // baseline.
        HealthStore? store = null;
        try { store = _data.Health(); } catch { }
        // Prefers the last score shown in this page's life, falling back to the stored score from
        // earlier runs.
        var was = _lastShownScore ?? store?.LastScore;
        try { store?.Record(report.Score, _data.Now()); } catch { }
        _lastShownScore = report.Score;

        // Only rises are shown. For example, a change from 64 to 71 shows "+7 pontos", and one
        // point uses the singular.
        if (was is { } w && report.Score > w)
        {
            _hDelta.Text = "+" + (report.Score - w) + (report.Score - w == 1 ? " ponto" : " pontos");
            _hDelta.Visible = true;
            _hDelta.BringToFront();
            // Stop then Start restarts the 12-second countdown from this gain.
            _deltaTimer.Stop();
            _deltaTimer.Start();
            PositionDelta();
        }
    }

    private void PositionDelta()
        => _hDelta.Location = new Point(_ring.Right - _hDelta.Width - 4, _ring.Top + 4);

    private void ShowSuggestion()
    {
        // With no suggestions the card keeps its previous texts.
        if (_suggestions.Count == 0) return;
        var s = _suggestions[_index];
        _actionTitle.Text = s.Title;
        _actionDetail.Text = s.Detail;
        _primary.Text = s.Button;
        _primary.Visible = s.Button.Length > 0;
        // One-based for display, for example "2 / 5".
        _counter.Text = (_index + 1) + " / " + _suggestions.Count;
        var many = _suggestions.Count > 1;
        // Arrows appear only when there is more than one suggestion to move between.
        _prev.Visible = _next.Visible = many;
    }

    /// <summary>Avança ou volta uma sugestão; <paramref name="auto"/> reinicia o giro automático.</summary>
    public void Step(int delta, bool auto = false)
    {
        if (_suggestions.Count == 0) return;
        // Adding the count keeps the result non-negative: at index 0 with four items, stepping
        // back gives (0 − 1 + 4) % 4 = 3.
        _index = (_index + delta + _suggestions.Count) % _suggestions.Count;
        ShowSuggestion();
        // Automatic steps leave the timer running; manual ones restart its full interval.
        if (!auto) { _rotate.Stop(); _rotate.Start(); }
    }

    // ================================================================ layout

    private void DoLayout()
    {
        // Never lays out narrower than 800 px; a smaller window scrolls sideways instead.
        var cw = Math.Max(_scroll.ClientSize.Width, 800);

        _title.Visible = _sub.Visible = false;
        _title.Location = new Point(Margin, 36);

        // Two columns from 900 px of client width.
        var dual = cw >= 900;
        // For example, cw 1200 gives inner 1136 and colW (1136 − 16) / 2 = 560.
        int inner = cw - Margin * 2, colW = (inner - Gap * (dual ? 1 : 0)) / (dual ? 2 : 1);

        var t = 28;

        // Cartão de pontuação primeiro: o todo antes das partes.
        var heroH = LayoutHero(inner);
        // The hero and hardware panels always span the full inner width, above the column cards.
        _hero.SetBounds(Margin, t, inner, heroH);
        t += heroH + Gap;

        var hardH = LayoutHardware(inner);
        _hardware.SetBounds(Margin, t, inner, hardH);
        t += hardH + Gap;

        if (dual)
        {
            // Esquerda e direita alinhadas pelo topo.
            _bench.SetBounds(Margin, t, colW, 292);
            _sessions.SetBounds(Margin + colW + Gap, t, colW, 292);
            // 292 + Gap: the next row starts 16 px under the taller of the two cards, which are
            // equal here.
            t += 308;

            _actions.SetBounds(Margin, t, colW, 444);
            _license.SetBounds(Margin + colW + Gap, t, colW, 214);
            _pc.SetBounds(Margin + colW + Gap, t + 214 + Gap, colW, 214);
            // 444 + Gap. The right column is 214 + 16 + 214 = 444, so both columns end together.
            t += 460;
        }
        else
        {
            // Single column: every card at full width, in this order, each followed by Gap.
            foreach (var (panel, h) in new[] { (_actions, 444), (_bench, 292), (_sessions, 292), (_license, 214), (_pc, 214) })
            {
                panel.SetBounds(Margin, t, colW, h);
                t += h + Gap;
            }
        }

        // Runs after the cards have their sizes, because the children are placed relative to card
        // heights.
        LayoutInside(colW);
        var ch = t + Gap;
        // The canvas takes the full content height, plus one Gap at the bottom.
        _canvas.SetBounds(_canvas.Left, _canvas.Top, cw, ch);
        ScrollExtent.Set(_scroll, ch);
    }

    /// <summary>
    /// Pontuação à esquerda, os 5 motivos no meio em duas colunas, os 3 itens de maior queda à direita
    /// (uma linha abaixo dos motivos em janela estreita). Devolve a altura do cartão inteiro.
    /// </summary>
    private int LayoutHero(int w)
    {
        // At 940 px and wider, the issues get their own column to the right; below that they go
        // under the area bars.
        var wide = w >= 940;
        _ring.SetBounds(28, 34, 190, 190);

        const int meioX = 248;
        // For w 1136, 1136 − 248 − 340 − 28 − 30 = 490 is capped to 420. The middle grid then gets
        // 1136 − 248 − 420 − 28 − 30 = 410.
        var meioW = wide ? Math.Min(420, w - meioX - 340 - 28 - 30) : 0;
        var gridW = wide ? w - meioX - meioW - 28 - 30 : w - meioX - 28;

        _hHead.SetBounds(meioX, 30, gridW, 34);
        _hSub.SetBounds(meioX, 66, gridW, 54);

        for (var i = 0; i < _areaBars.Length; i++)
            _areaBars[i].SetBounds(meioX, 128 + i * 28, gridW, 26);

        var titulo = 292;
        // At least one row of space, so "see all" and the empty message have a slot even when no
        // issue is shown.
        var linhas = Math.Max(1, _heroRows);

        if (wide)
        {
            var lx = meioX + gridW + 30;
            _hIssuesTitle.SetBounds(lx, Margin, meioW, 20);
            _hIssuesEmpty.SetBounds(lx, 60, meioW, 30);
            for (var i = 0; i < _issueRows.Length; i++)
                _issueRows[i].SetBounds(lx, 58 + i * 64, meioW, 56);
            // In the wide layout, the card height stays 292 whatever the number of issues.
            _hSeeAll.SetBounds(lx, 250, Math.Min(meioW, 220), Margin);
        }
        else
        {
            // Narrow layout: the issues section starts at 284, below the ring and the five area
            // bars.
            var lx = titulo - 8;
            _hIssuesTitle.SetBounds(28, lx, w - 56, 20);
            _hIssuesEmpty.SetBounds(28, lx + 4, w - 56, 30);
            for (var i = 0; i < _issueRows.Length; i++)
                _issueRows[i].SetBounds(28, lx + 26 + i * 64, w - 56, 56);
            _hSeeAll.SetBounds(28, lx + 26 + linhas * 64, Math.Min(w - 56, 220), Margin);
            // For three issues: 284 + 26 + 3 × 64 + 20 + 40 = 562 px of card height.
            titulo = lx + 26 + linhas * 64 + 20 + 40;
        }

        // Placed again after the ring moves, so the badge stays on its corner.
        PositionDelta();
        return titulo;
    }

    /// <summary>Uso do PC: medidores em grade, depois o histórico e o framerate lado a lado (ou empilhados). Devolve a altura.</summary>
    private int LayoutHardware(int w)
    {
        // Four tiles in one row from 720 px; otherwise a 2 × 2 grid.
        var four = w >= 720;
        // For w 1136, each tile is (1136 − 42) / 4 = 273 px wide.
        var cell = four ? (w - 14 * 3) / 4 : (w - 14) / 2;
        var bars = new[] { _cpu, _gpu, _ram, _temp };
        const int rowH = 128;
        for (var i = 0; i < bars.Length; i++)
        {
            var col = four ? i : i % 2;
            var row = four ? 0 : i / 2;
            // Tiles start at y 26, leaving the top strip for the footer label.
            bars[i].SetBounds(col * (cell + 14), 26 + row * (rowH + 14), cell, rowH);
        }
        _hwFoot.SetBounds(Math.Max(0, w - 460), 0, Math.Min(460, w), 22);

        // The chart row starts 14 px under the last tile row: 168 with one row, 310 with two.
        var ty = 26 + (four ? rowH : rowH * 2 + 14) + 14;
        const int graphH = 236;

        // From 760 px the chart and the 290-px FPS tile share a row; below that they stack with a
        // 14-px gap.
        if (w >= 760)
        {
            var fpsW = 290;
            _chart.SetBounds(0, ty, w - fpsW - 14, graphH);
            _fps.SetBounds(w - fpsW, ty, fpsW, graphH);
            ty += graphH;
        }
        else
        {
            _chart.SetBounds(0, ty, w, graphH);
            ty += graphH + 14;
            _fps.SetBounds(0, ty, w, graphH);
            ty += graphH;
        }
        return ty;
    }

    /// <summary>Posiciona os filhos dos cartões na largura atual da coluna.</summary>
    private void LayoutInside(int cw)
    {
        // The content width inside a card, with 24 px of padding on each side.
        var bw = cw - 48;

        // Right-aligned from the card's current width, which DoLayout has just set.
        _next.Location = new Point(_actions.Width - 24 - 30, 18);
        _prev.Location = new Point(_next.Left - 6 - 30, 18);
        _counter.Location = new Point(_prev.Left - 54, 18);
        _actionTitle.SetBounds(24, 62, bw, 56);
        _actionDetail.SetBounds(24, 120, bw, 44);
        _primary.Location = new Point(24, 170);
        _rowTweaks.SetBounds(24, 226, bw, 56);
        _rowBoost.SetBounds(24, 288, bw, 56);
        _rowRestore.SetBounds(24, 350, bw, 56);

        // Benchmark: medidor à esquerda, leitura à direita.
        _gauge.Location = new Point(24, 70);
        var rightX = 194;
        // Never narrower than 120 px, even in a narrow column.
        var rightW = Math.Max(120, cw - rightX - 24);
        _benchHead.SetBounds(rightX, 70, rightW, 52);
        _benchBody.SetBounds(rightX, 124, rightW, 90);
        // Bottom-anchored: the buttons sit 58 px above the card's bottom edge, whatever its
        // height.
        _benchRun.Location = new Point(24, _bench.Height - 58);
        _benchAll.Location = new Point(_benchRun.Right + 10, _bench.Height - 58);

        // Sessões recentes ocupam o cartão todo acima dos botões.
        _sessionList.SetBounds(24, 66, bw, _sessions.Height - 66 - 70);

        // Licença
        _licHead.SetBounds(24, 62, bw, 30);
        _licBody.SetBounds(24, 96, bw, 64);
        _licKey.Location = new Point(24, _license.Height - 58);
        _licRenew.Location = new Point(_licKey.Right + 10, _license.Height - 58);

        // Relatórios
        var half = Math.Max(150, Math.Min(210, (cw - 48 - 10) / 2));
        _sessionReports.Width = half;
        _widget.Width = half;
        _sessionReports.Location = new Point(24, _sessions.Height - 58);
        _widget.Location = new Point(_sessionReports.Right + 10, _sessions.Height - 58);

        // Seu PC: cinco linhas, em duas colunas quando há largura.
        for (var i = 0; i < 5; i++)
        {
            // From 520 px the five entries flow in two columns, three rows deep; otherwise they
            // form one column.
            var col = cw >= 520 ? i % 2 : 0;
            var row = cw >= 520 ? i / 2 : i;
            var x = 24 + col * (bw / 2);
            var y = 62 + row * 48;
            // In the single column each entry takes one 28-pixel line, overriding the 48-pixel rows
            // of the two-column grid. A value under its caption needs 36 pixels, so there the value
            // sits beside its caption, `beside` pixels in.
            var beside = cw < 520 ? 120 : 0;
            if (cw < 520) y = 58 + i * 28;
            _pcLabels[i].SetBounds(x, beside > 0 ? y + 3 : y, (beside > 0 ? beside : bw / 2) - 8, 16);
            // In the two-column grid, the value sits 16 px under its caption at half the content
            // width. In one column it starts 120 px in, on the same line.
            _pcValues[i].SetBounds(x + beside, beside > 0 ? y : y + 16, bw / (cw >= 520 ? 2 : 1) - 8 - beside, 20);
        }
        // Session labels are built at the list's width at build time, so they are rebuilt after
        // every resize to follow the new column. The old ones and their fonts are released first.
        foreach (var c in _sessionList.Controls.Cast<Control>().ToList()) { c.Font.Dispose(); c.Dispose(); }
        _sessionList.Controls.Clear();
        // Rebuilds the labels at the _sessionList width set earlier in this method.
        UpdateSessions();
    }

    #region base win32

    /// <summary>
    /// Win32 theming call used by DarkScrollbar; its return value is ignored.
    /// </summary>
    [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    #endregion

    protected override void Dispose(bool disposing)
    {
        // The three timers are owned by this page and are released with it.
        if (disposing) { _usageTimer.Dispose(); _rotate.Dispose(); _deltaTimer.Dispose(); }
        base.Dispose(disposing);
    }

    // Quando falso, o que Bg busca roda na hora, na mesma thread.
    public static bool Async = true;
}
