using System.Media;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Filters;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Monitor;
using ObvoTor.SuperPack.Core.Notifications;
using ObvoTor.SuperPack.Core.Search;
using ObvoTor.SuperPack.Core.Settings;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;
using ObvoTor.SuperPack.Core.Updates;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// A janela principal: o trilho à esquerda, a busca no topo e a página aberta no meio. Guarda o que
/// as páginas dividem (licença, monitor de hardware, notificações, reinício pendente) e abre cada
/// página pela sua chave de navegação (<see cref="NavigateTo"/>), construindo-a só na primeira vez.
/// </summary>
public sealed class AppShell : Form
{
    public static Func<MonitorSettingsStore> MonitorStoreFactory = () => new MonitorSettingsStore();
    public static Func<GameModeStore> ModeStoreFactory = () => new GameModeStore();
    /// <summary>Registra a tecla do filtro de cor; false quando outro programa já usa a combinação.</summary>
    public static Func<HotKey, bool> FilterKeyRegister = _ => true;
    /// <summary>Suspende a tecla do filtro enquanto o campo de atalho grava.</summary>
    public static Action<bool> FilterKeyPause = _ => { };
    /// <summary>A sessão de atendimento técnico em vigor neste PC (AttendanceDialog). Troca nos testes.</summary>
    public static Func<bool> TechSessionActive = () => TechSessionService.Shared.IsActive;
    /// <summary>Nome do evento que a segunda instância sinaliza (Program.cs).</summary>
    public const string ShowEventName = @"Local\SuperPackUltimate.Show";

    private sealed record Section(string Key, string Title, string Icon, Func<Control> Make, string? Feature = null, bool Rail = true);

    private readonly List<Section> _sections = new();
    private readonly Dictionary<string, Control> _pages = new();
    private readonly List<NavItem> _nav = new();
    private readonly RailPanel _rail = new();
    private readonly Panel _footer = new();
    private readonly Panel _content = new();
    private readonly Panel _top = new();
    private readonly UpdateBar _update = new();
    private readonly SearchField _search = new();
    private readonly SearchResultsPanel _results = new();
    private readonly KeyOverlay _keyCard = new();
    private readonly SettingsOverlay _settings;
    private List<SearchEntry>? _entries;
    private EventWaitHandle? _showEvent;
    private readonly ManualResetEvent _stop = new(false);
    private NotifyIcon? _tray;
    private BenchmarkPage? _bench;
    private Form? _perfWindow;
    private FilterHotKey? _filterKey;
    private bool _exiting;

    /// <summary>Quem checa a licença (troca nos testes, com o cliente do próprio teste).</summary>
    public static Func<LicenseManager> LicenseFactory = () => new(LicenseConfig.CreateClient(), LicenseConfig.CreateAccountClient());
    public LicenseManager License { get; } = LicenseFactory();
    /// <summary>A checagem de hoje, feita ao abrir (null enquanto não terminou).</summary>
    public LicenseResult? LastLicenseResult { get; private set; }
    public HardwareMonitorService? Monitor { get; private set; }
    public GameMonitorService GameMonitor { get; }
    public NotificationCenter Notes { get; } = new();
    public PendingRebootTracker Pending { get; } = new();
    public ClipService? Clips { get; private set; }

    /// <summary>Chave aberta agora (a página e, depois do ponto, a aba).</summary>
    public string CurrentKey { get; private set; } = "";
    public Control? CurrentPage { get; private set; }
    public IReadOnlyList<NavItem> NavItems => _nav;
    public SearchField Search => _search;
    public SearchResultsPanel SearchResults => _results;
    public SettingsOverlay SettingsCard => _settings;
    public KeyOverlay KeyCard => _keyCard;

    public AppShell()
    {
        // Criado aqui (e não no inicializador) para pegar o contexto da thread da tela.
        GameMonitor = new GameMonitorService();
        Text = "SuperPack Ultimate";
        Icon = AppResources.LoadIcon() ?? Icon;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font(Theme.Family, 9.5f);
        MinimumSize = new Size(1000, 640);
        Size = new Size(1320, 860);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        AddSection("n-inicio", "Início", Icons.Home, () => new StartPage(this));
        AddSection("n-otimizacoes", "Otimizações", Icons.Optimize, () => new OptimizePage(this));
        AddSection("otimizacao.assistente", "Assistente", Icons.Optimize, () => new OptimizationFlowPage(this));
        AddSection("n-impulso", "Impulso", Icons.Boost, () => new BoostPage());
        AddSection("n-jogos", "Jogos", Icons.Gamepad, () => new GamesHubPage(this));
        AddSection("n-monitor", "Monitor", Icons.Monitor, () => new MonitorPage(this, Monitor));
        AddSection("n-rede", "Rede", Icons.Network, () => new NetworkPage(this));
        AddSection("n-clipes", "Clipes", Icons.Clips, () => new ClipsPage(this), "clips");
        AddSection("n-restauracao", "Restauração", Icons.Restore, () => new RestorePage());
        AddSection("n-drivers", "Drivers", Icons.Gpu, () => new DriverUpdatePage());
        AddSection("n-desinstalar", "Desinstalar", Icons.Broom, () => new UninstallPage());
        AddSection("n-formatar", "Formatar", Icons.Disk, () => new FormatPage(), "format");
        AddSection("n-scripts", "Scripts grátis", Icons.Essentials, () => new FreeScriptsPage());
        AddSection("n-suporte", "Suporte", Icons.Chat, () => new SupportPage());
        AddSection("n-tecnico", "Técnico", Icons.Shield, () => new TechnicianPage(), "technician");
        AddSection("assinatura", "Assinatura", Icons.Subscription, () => new SubscriptionPage(this), rail: false);
        // As telas do assistente antigo e do diagnóstico: abertas pelas próprias páginas e pela busca.
        AddSection("otimizacao.preparar", "Preparar os arquivos", Icons.Prepare, () => new PreparePage(this), rail: false);
        AddSection("otimizacao.run", "Otimização do Windows", Icons.Optimize, () => new OptimizationRunPage(this), rail: false);
        AddSection("finalizacao", "Finalização", Icons.Check, () => new FinalizationPage(this), rail: false);
        AddSection("diagnostico", "Diagnóstico", Icons.Diagnostics, () => new DiagnosticsPage(this), rail: false);
        AddSection("diagnostico.avancado", "Diagnóstico avançado", Icons.Diagnostics, () => new AdvancedDiagnosticsPage(this), rail: false);
        AddSection("diagnostico.cpuz", "CPU-Z", Icons.Cpu, () => new CpuZPage(this), rail: false);
        AddSection("diagnostico.msi", "MSI Mode", Icons.Cpu, () => new MsiModePage(this), rail: false);
        AddSection("diagnostico.islc", "Memória em espera", Icons.Ram, () => new StandbyMemoryPage(), rail: false);
        AddSection("drivers", "Drivers do sistema", Icons.Wrench, () => new DriversPage(this), rail: false);
        AddSection("estabilidade", "Teste de estabilidade", Icons.Thermo, () => new StressTestPage(this), rail: false);
        AddSection("benchmark", "Benchmark de jogos", Icons.Compare, OverlayHost, "monitor.benchmark", rail: false);

        // ---- trilho
        _rail.Dock = DockStyle.Left;
        _rail.Width = 220;
        _rail.BackColor = Theme.Surface;
        var logo = new Label
        {
            Text = "SuperPack", AutoSize = false, Bounds = new Rectangle(20, 18, 180, 34),
            Font = new Font(Theme.Family, 15f, FontStyle.Bold), ForeColor = Theme.Accent, BackColor = Theme.Surface,
        };
        _rail.Controls.Add(logo);
        var y = 68;
        foreach (var s in _sections.Where(s => s.Rail))
        {
            var item = NewItem(s.Key, s.Title, s.Icon);
            item.SetBounds(10, y, 200, 40);
            _rail.Controls.Add(item);
            y += 42;
        }
        _footer.Dock = DockStyle.Bottom;
        _footer.Height = 96;
        _footer.BackColor = Theme.Surface;
        var sub = NewItem("assinatura", "Assinatura", Icons.Subscription);
        sub.SetBounds(10, 4, 200, 42);
        var gear = NewItem("_settings", "Configurações", Icons.Settings);
        gear.SetBounds(10, 48, 200, 42);
        _footer.Controls.AddRange([sub, gear]);
        _rail.Controls.Add(_footer);

        // ---- barra de cima: ajuda e busca
        _top.Dock = DockStyle.Top;
        _top.Height = 58;
        _top.BackColor = Theme.Background;
        var help = new SupportBar { Location = new Point(24, 12) };
        help.Width = help.PreferredWidth;
        _top.Controls.Add(help);
        _search.Location = new Point(0, 14);
        _search.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _top.Controls.Add(_search);
        _top.Resize += (_, _) => _search.Left = _top.Width - _search.Width - 24;
        _search.QueryChanged += OnQuery;
        _search.NavKey += OnSearchKey;
        _search.Blurred += () => BeginInvoke(new Action(() => { if (!_results.Focused && !_search.Box.Focused) _results.Visible = false; }));
        _results.Activated += OpenHit;
        _results.Width = 420;

        _update.InstallClicked += (_, _) => _ = InstallUpdateAsync();
        _update.IgnoreClicked += (_, _) => _update.HideBar();

        _content.Dock = DockStyle.Fill;
        _content.BackColor = Theme.Background;
        var column = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        column.Controls.Add(_content);
        column.Controls.Add(_update);
        // A faixa da oferta se traz para a frente sozinha; num painel próprio isso não bagunça o encaixe das páginas.
        var promo = new PromoStrip { Dock = DockStyle.Fill };
        var promoHost = new Panel { Dock = DockStyle.Top, Height = promo.Visible ? 34 : 0 };
        promo.VisibleChanged += (_, _) => promoHost.Height = promo.Visible ? 34 : 0;
        promoHost.Controls.Add(promo);
        column.Controls.Add(promoHost);
        column.Controls.Add(_top);
        Controls.Add(column);
        Controls.Add(_rail);

        // ---- camadas por cima de tudo
        _settings = new SettingsOverlay(SettingsOverlay.StoreFactory(), SettingsOverlay.AutostartFactory())
        {
            Visible = false, ChangelogText = AppResources.LoadChangelog(),
        };
        // Sessão liberada ou concluída: reaplica o plano (o Técnico abre ou tranca); a que vence, pelo relógio.
        _settings.AttendanceRequested += () => { using var d = new AttendanceDialog(); d.Changed += ApplyPlan; d.ShowDialog(this); };
        _techTick.Tick += (_, _) => { if (TechSessionActive() != _techOn) ApplyPlan(); };
        _keyCard.RefreshRequested += () => _ = RefreshKeyCardAsync();
        _keyCard.SignOutRequested += () => _ = SignOutAsync();
        foreach (var layer in new Control[] { _results, _settings, _keyCard })
        {
            Controls.Add(layer);
            layer.BringToFront();
        }
        Resize += (_, _) => { _settings.Bounds = _keyCard.Bounds = ClientRectangle; PlaceResults(); };

        // ---- plano: o que o plano grátis tranca vale até a licença dizer o contrário
        // O Técnico abre também com o plano Técnico e com uma sessão de atendimento em vigor.
        UpgradeGate.Can = f => LastLicenseResult?.Can(f) == true
            || f == "technician" && (TweakAccess.IsTechnician(LastLicenseResult?.Plan) || TechSessionActive());
        UpgradeGate.Identity = () => License.Email;
        UpgradeGate.Refresh = () => _ = EvaluateLicenseAsync();

        FilterKeyRegister = RegisterFilterKey;
        FilterKeyPause = p => _filterKey?.Pause(p);

        // ---- segunda instância: o Program.cs sinaliza este evento
        try
        {
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            var waits = new WaitHandle[] { _showEvent, _stop };
            new Thread(() =>
            {
                // Sai quando a janela fecha (_stop), para não engolir o sinal de uma próxima janela.
                try { while (WaitHandle.WaitAny(waits) == 0) if (!_exiting && IsHandleCreated) BeginInvoke(new Action(BringForward)); }
                catch { /* janela fechando */ }
            }) { IsBackground = true, Name = "superpack-show" }.Start();
        }
        catch { _showEvent = null; }
    }

    private void AddSection(string key, string title, string icon, Func<Control> make, string? feature = null, bool rail = true)
        => _sections.Add(new Section(key, title, icon, make, feature, rail));

    private NavItem NewItem(string key, string title, string icon)
    {
        var item = new NavItem { Key = key, IconKey = icon, Text = title, Name = "nav-" + key, Font = new Font(Theme.Family, 10f) };
        item.Click += (_, _) => { if (key == "_settings") OpenSettings(); else NavigateTo(key); };
        _nav.Add(item);
        return item;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var prefs = SettingsOverlay.StoreFactory().Load();
        if (prefs.StartMinimized && SettingsOverlay.ApplyStartMinimized) WindowState = FormWindowState.Minimized;
        StartMonitor();
        GameMonitor.StateChanged += OnGameRecording;
        // Ajuste ligado que pede reinício entra na lista de pendentes (aviso do Início).
        TweakEngine.Changed += (t, on) => { if (on) Pending.Note(t); };
        // Modo de Jogo, filtro por jogo e a tecla do filtro: vigias de fundo, um só no app.
        try { GamesHubPage.StartServices(); } catch { }
        GamesHubPage.GameStarted += OnGameStarted;
        GamesHubPage.GameEnded += OnGameEnded;
        _techTick.Start();
        try { if (GamesHubPage.Kit.Store.Load().ToggleKey is { IsSet: true } k) RegisterFilterKey(k); } catch { }
        NavigateTo("n-inicio");
        _ = EvaluateLicenseAsync();
    }

    // ================================================================ navegação

    /// <summary>
    /// Abre a página da chave: "n-monitor", "n-monitor.benchmark" (a aba depois do ponto),
    /// "otimizacao.run"... "_reboot" pede o reinício. Chave desconhecida não faz nada.
    /// </summary>
    public void NavigateTo(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (key == "_reboot") { RequestRestart(); return; }
        if (key == "_update") { _ = InstallUpdateAsync(); return; }
        // "Ferramentas extras" do assistente: as ferramentas ficam no Diagnóstico avançado (Autoruns, ISLC, MSI, SMART, sensores).
        if (key == "ferramentas") key = "diagnostico.avancado";
        var section = _sections.FirstOrDefault(s => s.Key == key);
        string? tab = null;
        if (section is null)
        {
            var dot = key.LastIndexOf('.');
            if (dot <= 0) return;
            section = _sections.FirstOrDefault(s => s.Key == key[..dot]);
            if (section is null) return;
            tab = key[(dot + 1)..];
        }
        if (_locked && section.Key != "assinatura") return;

        var feature = section.Feature;
        Control page;
        if (feature is not null && UpgradeGate.Locked(feature))
            page = Page("upgrade:" + feature, () => new UpgradeView(feature));
        else
            page = Page(section.Key, section.Make);
        Show(page);
        CurrentKey = key;
        foreach (var item in _nav) item.Active = item.Key == section.Key;
        if (tab is not null && !(page is UpgradeView)) OpenTab(page, tab);
    }

    private static string Norm(string? s) => GlobalSearch.Normalize(s);

    /// <summary>Escolhe a aba cujo nome contém o sufixo da chave ("inicializacao" → "Programas na inicialização").</summary>
    private static string? MatchTab(IEnumerable<string> tabs, string sub)
    {
        var n = Norm(sub);
        return tabs.FirstOrDefault(t => Norm(t) == n) ?? tabs.FirstOrDefault(t => Norm(t).Contains(n));
    }

    private static void OpenTab(Control page, string tab)
    {
        switch (page)
        {
            case OptimizePage op when MatchTab(op.Tabs.Tabs, tab) is { } t: op.SelectTab(t); break;
            case MonitorPage mp when MatchTab(mp.TabNames, tab) is { } t: mp.SelectTab(t); break;
            case GamesHubPage hub: hub.Open(tab); break;
        }
    }

    private Control Page(string key, Func<Control> make)
    {
        if (_pages.TryGetValue(key, out var page) && !page.IsDisposed) return page;
        page = make();
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        _pages[key] = page;
        _content.Controls.Add(page);
        return page;
    }

    private void Show(Control page)
    {
        if (ReferenceEquals(page, CurrentPage)) return;
        var old = CurrentPage;
        PageFade? fade = null;
        if (old is { Visible: true } && UiAnimator.Enabled && IsHandleCreated && _content.Width > 0 && _content.Height > 0)
        {
            try
            {
                var shot = new Bitmap(_content.Width, _content.Height);
                _content.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                fade = new PageFade(shot) { Cover = 0 };
            }
            catch { fade = null; }
        }
        CurrentPage = page;
        page.Visible = true;
        page.BringToFront();
        if (old is not null) old.Visible = false;
        if (fade is null) return;
        _content.Controls.Add(fade);
        fade.BringToFront();
        UiAnimator.Run(160, t =>
        {
            fade.Cover = (float)t;
            fade.Invalidate();
            if (t >= 1) { _content.Controls.Remove(fade); fade.Dispose(); }
        });
    }

    /// <summary>Traz a janela para a frente (segunda instância, bandeja).</summary>
    public void BringForward()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        TopMost = true;
        TopMost = false;
        Activate();
    }

    // ================================================================ licença

    private bool _locked;
    /// <summary>Se havia sessão de atendimento na última vez que o plano foi aplicado; o relógio confere a cada 30 s.</summary>
    private bool _techOn;
    private readonly System.Windows.Forms.Timer _techTick = new() { Interval = 30000 };

    /// <summary>Checa a licença e reaplica as travas do plano; sem uso liberado, fica só a Assinatura.</summary>
    public async Task EvaluateLicenseAsync()
    {
        LicenseResult result;
        try { result = await License.CheckAsync(); }
        catch (Exception ex) { result = new LicenseResult { State = LicenseState.NeedsInternet, Message = ex.Message }; }
        LastLicenseResult = result;
        if (IsDisposed) return;
        if (InvokeRequired) Invoke(new Action(ApplyPlan));
        else ApplyPlan();
    }

    private void ApplyPlan()
    {
        var r = LastLicenseResult;
        _locked = r is { AllowsUse: false };
        _techOn = TechSessionActive();
        // O serviço dos Clipes (atalhos e captura com o jogo) só existe enquanto o plano libera os Clipes.
        if (UpgradeGate.Locked("clips")) { Clips?.Dispose(); Clips = null; }
        else Clips ??= ClipService.Factory(this);
        foreach (var item in _nav) item.Enabled = !_locked || item.Key is "assinatura" or "_settings";
        _search.Enabled = !_locked;
        // As páginas guardam o que estava trancado quando foram construídas: refaz todas.
        var open = CurrentKey;
        foreach (var p in _pages.Values.ToList())
        {
            if (ReferenceEquals(p, _bench)) continue;
            _content.Controls.Remove(p);
            p.Dispose();
        }
        _pages.Clear();
        CurrentPage = null;
        NavigateTo(_locked ? "assinatura" : open.Length > 0 ? open : "n-inicio");
        if (r is { Outdated: true })
            _update.ShowAvailable("Nova versão do SuperPack" + (r.LatestVersion is { Length: > 0 } v ? " (" + v + ")" : ""),
                "Esta versão ficou para trás. Instale a nova para continuar com tudo funcionando.");
    }

    /// <summary>O cartão com a chave mascarada e quanto falta para vencer.</summary>
    public void OpenKeyCard()
    {
        var r = LastLicenseResult;
        var head = LicenseDisplay.Remaining(r?.ValidUntilUtc, DateTime.UtcNow, out var level);
        var key = LicenseDisplay.MaskKey(License.CurrentKey);
        _keyCard.Bounds = ClientRectangle;
        _keyCard.ShowCard(key.Length > 0 ? key : License.IdentityMasked, head,
            LicenseDisplay.ExpiryDate(r?.ValidUntilUtc, DateTime.UtcNow), level, Snapshot(),
            License.CurrentKey.Length > 0 ? "Sair deste PC" : "", "Revalidar");
    }

    private async Task RefreshKeyCardAsync()
    {
        _keyCard.SetStatus("Validando…", false);
        await EvaluateLicenseAsync();
        var r = LastLicenseResult;
        var head = LicenseDisplay.Remaining(r?.ValidUntilUtc, DateTime.UtcNow, out var level);
        _keyCard.UpdateCard(LicenseDisplay.MaskKey(License.CurrentKey), head,
            LicenseDisplay.ExpiryDate(r?.ValidUntilUtc, DateTime.UtcNow), level,
            r?.Message ?? "", r is not { AllowsUse: true });
    }

    private async Task SignOutAsync()
    {
        try { await License.DeactivateAsync(); }
        catch (Exception ex) { _keyCard.SetStatus("Não deu para avisar o servidor: " + ex.Message, true); }
        _keyCard.Dismiss();
        await EvaluateLicenseAsync();
    }

    private Bitmap? Snapshot()
    {
        try
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return null;
            var b = new Bitmap(ClientSize.Width, ClientSize.Height);
            DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
            return b;
        }
        catch { return null; }
    }

    private void OpenSettings()
    {
        _settings.Bounds = ClientRectangle;
        _settings.ShowCard(Snapshot());
    }

    // ================================================================ atualização

    private async Task InstallUpdateAsync()
    {
        _update.ShowDownloading("Baixando a versão nova…");
        try
        {
            var progress = new Progress<double>(p => _update.SetProgress(p));
            var file = await SetupDownload.DownloadAsync(LicenseConfig.DownloadUrl, progress);
            _update.ShowInstalling("Instalando…", "O SuperPack fecha e abre de novo sozinho.");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, "/SILENT") { UseShellExecute = true });
            _exiting = true;
            Close();
        }
        catch (Exception ex)
        {
            _update.ShowProblem("Não deu para baixar a atualização", ex.Message);
        }
    }

    // ================================================================ busca

    /// <summary>Telas, ajustes, limpezas e jogos que a busca conhece (montado na primeira busca).</summary>
    public IReadOnlyList<SearchEntry> SearchEntries()
    {
        if (_entries is not null) return _entries;
        var list = _sections.Select(s => new SearchEntry
        {
            Kind = SearchKind.Screen, Title = s.Title, Target = s.Key, Icon = s.Icon, Subtitle = "Abrir a tela",
        }).ToList();
        try
        {
            list.AddRange(TweakCatalog.All.Select(t => new SearchEntry
            {
                Kind = SearchKind.Tweak, Id = t.Id, Title = t.Title, Subtitle = t.Description, Advanced = t.Advanced,
                Keywords = TweakCatalog.CategoryName(t.Category), Target = "n-otimizacoes",
            }));
        }
        catch { }
        try
        {
            list.AddRange(BoostPage.TaskFactory().Select(t => new SearchEntry
            {
                Kind = SearchKind.Boost, Id = t.Id, Title = t.Title, Subtitle = t.Description, Target = "n-impulso",
            }));
        }
        catch { }
        try
        {
            list.AddRange(new GameLibraryStore().Load().Select(g => new SearchEntry
            {
                Kind = SearchKind.Game, Id = g.Id, Title = g.Name, Subtitle = g.Source, Target = "n-jogos",
            }));
        }
        catch { }
        return _entries = list;
    }

    private void OnQuery(string q)
    {
        if (q.Trim().Length == 0) { _results.Visible = false; return; }
        _results.SetResults(GlobalSearch.Search(SearchEntries(), q), q);
        PlaceResults();
        _results.Visible = true;
        _results.BringToFront();
    }

    private void PlaceResults()
    {
        var p = PointToClient(_search.Parent!.PointToScreen(new Point(_search.Right - _results.Width, _search.Bottom + 4)));
        _results.Location = new Point(Math.Max(0, p.X), p.Y);
    }

    private bool OnSearchKey(Keys k)
    {
        switch (k)
        {
            case Keys.Down: return _results.Visible && _results.Move(1);
            case Keys.Up: return _results.Visible && _results.Move(-1);
            case Keys.Enter: return _results.Visible && _results.ActivateSelected();
            case Keys.Escape: _results.Visible = false; _search.Query = ""; return true;
        }
        return false;
    }

    /// <summary>Abre o que a busca achou: a tela, o ajuste na lista de otimizações, a limpeza no Impulso.</summary>
    public void OpenHit(SearchHit hit)
    {
        _results.Visible = false;
        _search.Query = "";
        NavigateTo(hit.Entry.Target);
        if (hit.Entry.Kind == SearchKind.Tweak && CurrentPage is OptimizePage op) op.ShowTweak(hit.Entry.Id);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.K)) { _search.FocusBox(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ================================================================ monitor, alertas e jogos

    private void StartMonitor()
    {
        try
        {
            var data = new WindowsHomeData();
            Monitor = new HardwareMonitorService(data, () => MonitorStoreFactory().Load());
            Monitor.Alert += a => Alert(a.Level == TempLevel.Danger ? NoteLevel.Danger : NoteLevel.Warning, a.Title, a.Message);
            Monitor.Start();
            _ = data.ReadFactsAsync().ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion && Monitor is { } m) m.CpuName = t.Result.Hardware?.Processor; });
        }
        catch { Monitor = null; }
    }

    /// <summary>O botão "Testar alerta" da aba Alertas: o mesmo caminho de um aviso de calor de verdade.</summary>
    public void RaiseTestAlert() =>
        Alert(NoteLevel.Info, "Teste de alerta", "Assim chega o aviso quando o processador ou a placa de vídeo esquentam demais.", dedupe: false);

    /// <summary>Guarda na gaveta de notificações e avisa pela bandeja e pelo som, como o usuário escolheu.</summary>
    private void Alert(NoteLevel level, string title, string message, bool dedupe = true)
    {
        if (!Notes.Add(level, title, message, "n-monitor", dedupe ? 5 : 0)) return;
        MonitorSettings s;
        try { s = MonitorStoreFactory().Load(); } catch { return; }
        if (!s.AlertsEnabled && dedupe) return;
        void Tell()
        {
            try
            {
                if (s.NotifyWindows) { Tray().ShowBalloonTip(6000, title, message, level == NoteLevel.Info ? ToolTipIcon.Info : ToolTipIcon.Warning); }
                if (s.NotifySound) SystemSounds.Exclamation.Play();
            }
            catch { }
        }
        if (InvokeRequired) { try { BeginInvoke(new Action(Tell)); } catch { } }
        else Tell();
    }

    private NotifyIcon Tray()
    {
        if (_tray is not null) return _tray;
        _tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = "SuperPack Ultimate", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir o SuperPack", null, (_, _) => BringForward());
        menu.Items.Add("Sair", null, (_, _) => { _exiting = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => BringForward();
        _tray.BalloonTipClicked += (_, _) => { BringForward(); NavigateTo("n-monitor"); };
        return _tray;
    }

    /// <summary>Um jogo começou a ser gravado: minimiza e abre a janela de desempenho, como as preferências pedem.</summary>
    private void OnGameRecording()
    {
        if (!GameMonitor.Recording || IsDisposed) return;
        var prefs = SettingsOverlay.StoreFactory().Load();
        if (prefs.MinimizeOnGame) WindowState = FormWindowState.Minimized;
        if (prefs.StartHardwareWidget || GameMonitor.Settings.AutoWindow) ShowPerformanceWindow(manual: prefs.StartHardwareWidget);
    }

    /// <summary>Jogo aberto (vigia do Modo de Jogo): os Clipes miram nele e, com "Ligar sozinho", ligam a captura.</summary>
    private void OnGameStarted(GameEntry g)
    {
        if (Clips is not { } c) return;
        c.GameName = g.Name;
        c.GameExe = g.ExePath;
        if (c.Settings.AutoWithGame) _ = c.StartCaptureAsync();
    }

    private void OnGameEnded(GameEntry g)
    {
        if (Clips is not { } c || c.GameExe != g.ExePath) return;
        c.GameName = c.GameExe = null;
        if (c.Settings.AutoWithGame) _ = c.StopCaptureAsync();
    }

    /// <summary>A página do Benchmark de jogos: dona do overlay de FPS e das teclas dentro do jogo.</summary>
    public BenchmarkPage OverlayHost() => _bench ??= new BenchmarkPage(this);

    /// <summary>A janela de desempenho ao vivo do jogo (manual = pelo botão; sem isso, só se a opção automática estiver ligada).</summary>
    public void ShowPerformanceWindow(bool manual = false)
    {
        if (!manual && !GameMonitor.Settings.AutoWindow) return;
        if (_perfWindow is { IsDisposed: false }) { _perfWindow.Show(); _perfWindow.Activate(); return; }
        _perfWindow = new GamePerformanceWindow(GameMonitor);
        _perfWindow.Show();
        if (SettingsOverlay.StoreFactory().Load().MinimizeDuringMonitoring) WindowState = FormWindowState.Minimized;
    }

    /// <summary>A tecla global do filtro de cor: liga/desliga o filtro do jogo aberto (ou o escolhido).</summary>
    private bool RegisterFilterKey(HotKey key)
    {
        try
        {
            _filterKey ??= new FilterHotKey(new HotKey(), () =>
                FilterToggle.Run(GamesHubPage.Kit.Engine, GamesHubPage.Kit.Store.Load(), GamesHubPage.FilterPlaying, out _));
            return _filterKey.Register(key);
        }
        catch { return false; }
    }

    // ================================================================ reinício e saída

    /// <summary>Confirma e reinicia o PC.</summary>
    public void RequestRestart()
    {
        if (AppDialog.Show(this, "Reiniciar o PC agora? Salve o que estiver aberto antes.", "Reiniciar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try { SystemActions.Restart(); }
        catch (Exception ex) { AppDialog.Show(this, "O Windows não deixou reiniciar: " + ex.Message, "Reiniciar"); }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // "Continuar em segundo plano ao fechar": o X só esconde; o monitor segue vigiando a temperatura.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing && SettingsOverlay.StoreFactory().Load().KeepInTray)
        {
            e.Cancel = true;
            Hide();
            Tray();
            return;
        }
        _exiting = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _exiting = true;
            _stop.Set();
            Monitor?.Dispose();
            GameMonitor.Dispose();
            _filterKey?.Dispose();
            GamesHubPage.GameStarted -= OnGameStarted;
            GamesHubPage.GameEnded -= OnGameEnded;
            _techTick.Dispose();
            Clips?.Dispose();
            if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        }
        base.Dispose(disposing);
    }
}
