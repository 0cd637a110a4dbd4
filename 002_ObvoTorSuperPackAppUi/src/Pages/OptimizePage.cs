/*
 * Builds the Windows optimization page: one card per catalog tweak, filter chips, a search box, an
 * advanced-area gate, a shared modal overlay and tabs. Filtering fills _wanted, DoLayout places
 * those cards in a grid, and ApplyVisibility shows them in growing batches driven by a timer.
 * Status comes from the engine, read inline for plain tweaks and in a background batch for
 * command-run ones, with a generation number so results from an older batch are dropped. A card's
 * switch goes through OnToggle, an optional risk modal and Turn, and Finish refreshes all cards
 * and posts the outcome as a notice. All modals reuse one overlay through BeginModal, ShowModal
 * and CloseModal.
 */
using System.Text;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Tweaks;
using ObvoTor.SuperPack.App.Ui.Dialogs;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Otimizações do Windows: cada ajuste é um cartão com título, explicação curta e um interruptor.</summary>
public sealed partial class OptimizePage : UserControl
{
    /// <summary>
    /// Page margin and grid gap in pixels, also used by the preset partial for its own layout.
    /// </summary>
    private const int Margin = 32;
    private const int Gap = 20;
    /// <summary>
    /// Chip captions; SelectFilter compares chip text against these and against category display
    /// names.
    /// </summary>
    private const string AllChip = "Todos";
    private const string AdvancedChip = "Avançado";
    private readonly AppShell? _shell;
    private readonly TweakEngine _engine;
    private readonly ObvoTor.SuperPack.Core.Startup.StartupService _startup;
    private readonly WindowsServices _services;
    /// <summary>
    /// One card per catalog tweak, created once in the constructor; filters change only visibility
    /// and position.
    /// </summary>
    private readonly List<OptCard> _cards = new();
    /// <summary>Geração de virada: resultados antigos não aplicam na tela nova.</summary>
    private int _generation;
    /// <summary>
    /// Time of the last full status read; RefreshOnShow skips a refresh within FreshMs of it.
    /// </summary>
    private long _statusAt;
    /// <summary>
    /// Start time of the last command batch, fresh for CommandsFreshMs. Code that changes a command
    /// tweak sets it that far in the past to force the next refresh.
    /// </summary>
    private long _commandsAt;
    private const int FreshMs = 1500;
    private const int CommandsFreshMs = 30000;
    /// <summary>
    /// Set when a command refresh is requested before the handle exists; HandleCreated runs it
    /// then.
    /// </summary>
    private bool _commandsPending;
    /// <summary>
    /// Cards passing the current filter and search; DoLayout positions only these, and
    /// ApplyVisibility shows them.
    /// </summary>
    private readonly HashSet<OptCard> _wanted = new();
    /// <summary>
    /// How many wanted cards may be visible now. With Async it starts at 14 and each 16 ms timer
    /// tick adds 10; without Async every wanted card shows at once.
    /// </summary>
    private int _reveal = Async ? 14 : int.MaxValue;
    private readonly System.Windows.Forms.Timer _revealTimer = new() { Interval = 16 };
    /// <summary>
    /// Null means every standard category.
    /// </summary>
    private TweakCategory? _category;
    private bool _advanced;
    /// <summary>
    /// Set once the gate's button is pressed and never cleared afterwards.
    /// </summary>
    private bool _unlocked;

    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _canvas = new();
    private readonly TextBox _search = new();
    private readonly RoundedPanel _searchBox;
    private readonly RoundedPanel _gate;
    private readonly List<Chip> _chips = new();
    private readonly Label _title;
    private readonly Label _sub;
    private readonly Label _info;
    /// <summary>
    /// Full-page overlay hosting the single modal card; BeginModal clears it for each new modal.
    /// </summary>
    private readonly Panel _modal = new();
    private readonly ModernButton _startupButton;
    private readonly ModernButton _servicesButton;
    private readonly ToolTip _tip = new();
    /// <summary>
    /// True during a preset run or an async toggle; OnToggle, OpenPresetApplyModal and the apply
    /// and undo methods return early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Notice shown in the info line instead of the on/off count; searching or changing the filter
    /// clears it.
    /// </summary>
    private string? _notice;
    private bool _noticeOk = true;
    private string _modalKind = "";
    /// <summary>
    /// Text rows of the last detail modal, readable through DetailRows.
    /// </summary>
    private readonly List<string> _detailRows = new();

    public OptimizePage(AppShell? shell = null, TweakEngine? engine = null, bool? technician = null, ObvoTor.SuperPack.Core.Startup.StartupService? startup = null, WindowsServices? services = null, TweakPresetStore? presets = null)
    {
        _shell = shell;
        // Each dependency falls back to a default instance when not passed in.
        _presets = presets ?? PresetStoreFactory();
        _startup = startup ?? new ObvoTor.SuperPack.Core.Startup.StartupService();
        _services = services ?? new WindowsServices();
        _engine = engine ?? new TweakEngine();
        // When not given, technician mode needs a shell and then either a technician license
        // result or an active technician session.
        IsTechnician = technician ?? (shell is not null && (TweakAccess.IsTechnician(shell.LastLicenseResult) || TechSessionService.Shared.IsActive));
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        _scroll.BackColor = Theme.Background;
        DarkScrollbar(_scroll);
        _canvas.BackColor = Theme.Background;
        _scroll.Controls.Add(_canvas);
        // Docked controls are laid out from the last added backwards, so the bottom bar and top
        // tab host added later take their bands before the fill views share the rest.
        Controls.Add(_scroll);
        _presetsView.Dock = DockStyle.Fill;
        _presetsView.AutoScroll = true;
        _presetsView.BackColor = Theme.Background;
        _presetsView.Visible = false;
        DarkScrollbar(_presetsView);
        // The presets view lays itself out again on resize; it starts hidden and is filled only
        // when its tab opens.
        _presetsView.Resize += (_, _) => LayoutPresetsView();
        Controls.Add(_presetsView);
        CreateListViews();
        _title = new Label
        {
            Text = "Otimizações",
            AutoSize = true,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 20, FontStyle.Bold),
            BackColor = Theme.Background
        };
        _sub = new Label
        {
            Text = "Cada ajuste do Windows num cartão, com a explicação do que ele faz. Ligue só o que quiser: o valor de antes é guardado e voltar é um clique.",
            AutoSize = false,
            Size = new Size(560, 40),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f),
            BackColor = Theme.Background
        };
        _info = new Label
        {
            AutoSize = false,
            Height = 22,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            BackColor = Theme.Background,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        _startupButton = MakeButton(TabStartup, 230, false, "startup");
        _startupButton.Size = new Size(230, 34);
        _startupButton.Click += (_, _) => OpenStartupTab();
        _servicesButton = MakeButton(TabServices, 200, false, "services");
        _servicesButton.Size = new Size(200, 34);
        _servicesButton.Click += (_, _) => OpenServicesTab();
        _canvas.Controls.AddRange(new Control[] { _title, _sub, _info, _startupButton, _servicesButton });
        // These header controls start hidden; the info line, chips and search box remain.
        _title.Visible = _sub.Visible = _startupButton.Visible = _servicesButton.Visible = false;
        AddChip(AllChip);
        foreach (var category in TweakCatalog.Standard.Select(t => t.Category).Distinct().OrderBy(c => c))
            AddChip(TweakCatalog.CategoryName(category));
        AddChip(AdvancedChip);
        _chips[0].On = true;
        _search.BorderStyle = BorderStyle.None;
        _search.BackColor = Theme.Surface;
        _search.ForeColor = Theme.Text;
        _search.Font = new Font(Theme.Family, 9.5f);
        _search.PlaceholderText = "Buscar ajuste…";
        _search.Dock = DockStyle.Fill;
        // Typing drops any notice so the info line goes back to the count.
        _search.TextChanged += (_, _) => { _notice = null; ApplyFilter(); };
        _searchBox = new RoundedPanel { Radius = 10, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(210, 34), Padding = new Padding(12, 8, 10, 4) };
        _searchBox.Controls.Add(_search);
        _canvas.Controls.Add(_searchBox);
        // Shown instead of the cards while the advanced chip is active and not yet unlocked.
        _gate = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.StatusWarning, Height = 168, Visible = false };
        _gate.Controls.Add(new Label
        {
            Text = "ÁREA AVANÇADA",
            AutoSize = true,
            Location = new Point(24, Gap),
            ForeColor = Theme.StatusWarning,
            Font = new Font(Theme.Family, 11, FontStyle.Bold),
            BackColor = Theme.Surface
        });
        _gate.Controls.Add(new Label
        {
            Text = "Estes ajustes mexem em partes do Windows que podem ter efeito colateral: mais gasto de bateria, manutenção que deixa de acontecer, proteções desligadas. Não servem para todo PC e ficam fora da lista comum. Leia a explicação de cada um e, se tiver dúvida, crie um ponto de restauração antes. Todos podem ser desligados depois.",
            Location = new Point(24, 48),
            Size = new Size(640, 68),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9.5f),
            BackColor = Theme.Surface,
            Name = "gateText"
        });
        var unlock = MakeButton("Entendi os riscos, mostrar os ajustes", 320, false, "unlock");
        unlock.BackColor = Theme.Surface;
        unlock.BorderColor = Theme.StatusWarning;
        unlock.ForeColor = Theme.StatusWarning;
        unlock.FillColor = Theme.Surface;
        unlock.Location = new Point(24, 118);
        unlock.Click += (_, _) => Unlock();
        _gate.Controls.Add(unlock);
        _canvas.Controls.Add(_gate);
        // Standard tweaks come first, then advanced ones, each group in category order;
        // ApplyVisibility reveals cards in this order.
        foreach (var t in TweakCatalog.All.OrderBy(t => t.Advanced).ThenBy(t => t.Category))
        {
            // Cards outside the free plan start locked.
            var card = new OptCard(t) { Name = "opt-" + t.Id, Locked = !TweakAllowed(t.Id) };
            card.ToggleRequested += (_, _) => OnToggle(card);
            card.DetailRequested += (_, _) => OpenDetail(t.Id);
            // The card's plus button needs the presets feature; when it is locked the upgrade
            // prompt shows and the draft is left alone.
            card.PresetRequested += (_, _) =>
            {
                if (UpgradeGate.Locked("tweaks.presets"))
                {
                    UpgradeGate.Prompt(this, "tweaks.presets");
                    return;
                }
                TogglePreset(t.Id);
            };
            _tip.SetToolTip(card, card.DescriptionText);
            _cards.Add(card);
            _canvas.Controls.Add(card);
        }
        // Restores the draft saved by the preset store; ids pass through Clean, and the card marks
        // are set at once, before the preset bar exists.
        var saved = _presets.Load();
        _draft.AddRange(TweakPresetStore.Clean(saved.Draft));
        _draftName = saved.DraftName ?? "";
        foreach (var card in _cards)
            card.InPreset = _draft.Contains(card.Tweak.Id);
        _modal.Dock = DockStyle.Fill;
        _modal.BackColor = Color.FromArgb(10, 12, 14);
        _modal.Visible = false;
        // Keeps the modal card centered as the overlay resizes.
        _modal.Resize += (_, _) => CenterModalCard();
        // A click on the overlay outside the card closes the modal.
        _modal.MouseDown += (_, e) =>
        {
            var card = ModalCard();
            if (card is not null && !card.Bounds.Contains(e.Location)) CloseModal();
        };
        Controls.Add(_modal);
        // Rodapé: preset em montagem.
        _presetBar.Dock = DockStyle.Bottom;
        // Bottom bar with a one-pixel line painted across its top edge.
        _presetBar.Height = 64;
        _presetBar.BackColor = Theme.Surface;
        _presetBar.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, 0, _presetBar.Width, 0);
        };
        _presetLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            BackColor = Theme.Surface,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _presetView = PresetButton("Ver", 64, false, "preset-view");
        _presetView.Click += (_, _) => OpenPresetView();
        _presetApply = PresetButton("Aplicar", 92, true, "preset-apply");
        // Apply passes a copy of the draft, and the saved name only when the draft still matches
        // that preset exactly.
        _presetApply.Click += (_, _) => OpenPresetApplyModal(_draft.ToList(), DraftSavedName());
        _presetSave = PresetButton("Salvar como…", 118, false, "preset-save");
        _presetSave.Click += (_, _) => OpenPresetSaveModal();
        _presetClear = PresetButton("Limpar", 80, false, "preset-clear");
        _presetClear.Click += (_, _) => ClearPreset();
        _presetList = PresetButton("Meus presets", 128, false, "preset-list");
        _presetList.Click += (_, _) => OpenPresetListModal();
        _presetBar.Controls.AddRange([_presetLabel, _presetView, _presetApply, _presetSave, _presetClear, _presetList]);
        _presetBar.Resize += (_, _) => PositionPresetBar();
        Controls.Add(_presetBar);
        // Initial layout and text so the bar is right before its first resize.
        PositionPresetBar();
        UpdatePresetUi();
        // This order defines the indexes used by the Idx constants and FeatureOfTab.
        _tabs.Tabs = [TabGeneral, TabStartup, TabServices, TabPresets];
        _tabs.Dock = DockStyle.Fill;
        // Selection changes made through SyncTabTo set _tabSync and skip ApplyTab.
        _tabs.SelectedChanged += (_, _) => { if (!_tabSync) ApplyTab(); };
        _tabsHost.Dock = DockStyle.Top;
        _tabsHost.Height = 50;
        _tabsHost.BackColor = Theme.Background;
        _tabsHost.Padding = new Padding(14, 8, 0, 0);
        _tabsHost.Controls.Add(_tabs);
        // Tooltips stay up for CommandsFreshMs, 30 seconds.
        _tip.AutoPopDelay = CommandsFreshMs;
        _tip.InitialDelay = 450;
        _tip.ReshowDelay = 150;
        Controls.Add(_tabsHost);
        // O leiaute é refeito quando a página ou a área de rolagem mudam de tamanho.
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Becoming visible refreshes statuses, subject to the FreshMs debounce.
        VisibleChanged += (_, _) => { if (Visible) RefreshOnShow(); };
        // Once the handle exists, background work can post back, so a deferred command refresh and
        // the reveal animation start here.
        HandleCreated += (_, _) => { RefreshOnShow(); if (_commandsPending) RefreshCommands(); StartReveal(); };
        // Each tick allows ten more cards, and the timer stops once every wanted card is visible.
        _revealTimer.Tick += (_, _) => { _reveal += 10; if (ApplyVisibility() >= _wanted.Count) _revealTimer.Stop(); };
        // First status read; under Async without a handle, the command part is deferred.
        RefreshAll();
    }

    /// <summary>
    /// Native call used only to give scrollable panels the dark scrollbar theme.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>Barra vertical do tema escuro. Sem isso o Windows Forms mostra a clara.</summary>
    private static void DarkScrollbar(Control c) =>
        c.HandleCreated += (_, _) =>
        {
            // Applied when the handle is created, since the call needs one; a failure leaves the
            // default look.
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
        };

    public IReadOnlyList<OptCard> Cards => _cards;
    public IReadOnlyList<Chip> Chips => _chips;
    public string InfoText => _info.Text;
    public bool Unlocked => _unlocked;
    public bool GateVisible => _gate.Visible;
    public ModernButton StartupButton => _startupButton;
    public ModernButton ServicesButton => _servicesButton;
    public bool Busy => _busy;
    public bool ModalOpen => _modal.Visible;
    public string ModalKind => _modalKind;
    public IReadOnlyList<string> DetailRows => _detailRows;
    public bool IsTechnician { get; }

    /// <summary>Onde a aba está, para o teste ler de volta o que acabou de rolar.</summary>
    public int ScrollOffset => -_scroll.AutoScrollPosition.Y;
    /// <summary>
    /// Negative values clamp to the top; AutoScrollPosition is set with a positive value and read
    /// back negated, which ScrollOffset undoes.
    /// </summary>
    public void ScrollTo(int y) => _scroll.AutoScrollPosition = new Point(0, Math.Max(0, y));

    /// <summary>
    /// Labels default to the surface color so they blend into modal and preset cards.
    /// </summary>
    private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color) =>
        new() { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = font, ForeColor = color, BackColor = Theme.Surface };

    private static ModernButton MakeButton(string text, int width, bool primary, string name) =>
        new()
        {
            Text = text,
            Name = name,
            Radius = 10,
            Size = new Size(width, 40),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.Background,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Accent,
            BackColor = Theme.Background
        };

    // ------------------------------------------------------------------ filtros

    private Chip AddChip(string text)
    {
        // The chip text doubles as the filter key passed to SelectFilter.
        var chip = new Chip(text) { Name = "chip-" + text };
        chip.Click += (_, _) => SelectFilter(text);
        _chips.Add(chip);
        _canvas.Controls.Add(chip);
        return chip;
    }

    public void SelectFilter(string name)
    {
        _advanced = name == AdvancedChip;
        // The nullable cast makes FirstOrDefault return null, not the enum's default value, when
        // no name matches.
        _category = TweakCatalog.Standard.Select(t => t.Category).Distinct()
            .Cast<TweakCategory?>().FirstOrDefault(c => TweakCatalog.CategoryName(c!.Value) == name);
        foreach (var chip in _chips) chip.On = chip.Text == name;
        _notice = null;
        ApplyFilter();
    }

    /// <summary>
    /// Picks the chip that can show the tweak, then types its title into the search box, whose
    /// change handler reapplies the filter. An unknown id does nothing.
    /// </summary>
    public void ShowTweak(string id)
    {
        var tweak = TweakCatalog.All.FirstOrDefault(x => x.Id == id);
        if (tweak is null) return;
        SelectFilter(tweak.Advanced ? AdvancedChip : AllChip);
        _search.Text = tweak.Title;
    }

    public string SearchText => _search.Text;

    public void Unlock()
    {
        _unlocked = true;
        ApplyFilter();
    }

    private void RefreshOnShow()
    {
        // Skips when statuses were read less than FreshMs ago.
        if (Environment.TickCount64 - _statusAt < FreshMs) return;
        RefreshAll();
    }

    /// <summary>Estado na tela. Os ajustes por comando só voltam a ser consultados depois de <see cref="CommandsFreshMs"/> ou no primeiro uso.</summary>
    public void RefreshAll()
    {
        // Read before _commandsAt changes, so freshness uses the previous batch time.
        var fresh = Environment.TickCount64 - _commandsAt < CommandsFreshMs;
        _statusAt = Environment.TickCount64;
        // Plain tweaks are read inline. CanTurnOff is false only for an applied tweak the engine
        // cannot revert.
        foreach (var card in _cards.Where(c => c.Tweak.Command is null))
        {
            card.Status = _engine.GetStatus(card.Tweak);
            card.CanTurnOff = card.Status != TweakStatus.Aplicado || _engine.CanRevert(card.Tweak);
        }
        ApplyFilter();
        // Command tweaks are queried when stale or never batched. _generation stays 0 until the
        // first async batch, so without Async every call queries them inline.
        if (!fresh || _generation == 0) RefreshCommands();
    }

    /// <summary>Volta à tela mesmo se ela foi fechada no meio da checagem.</summary>
    private void Post(Action a)
    {
        // Drops work after disposal or before the handle exists. BeginInvoke errors are swallowed
        // because the page may close between the check and the call.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); } catch { }
    }

    /// <summary>Os ajustes que passam por comando, em um lote e em segundo plano.</summary>
    private void RefreshCommands()
    {
        var cmd = _cards.Where(c => c.Tweak.Command is not null).ToList();
        if (cmd.Count == 0) return;
        // Under Async, a request before the handle exists is remembered instead of run, since
        // results could not be posted back.
        if (Async && !IsHandleCreated) { _commandsPending = true; return; }
        _commandsPending = false;
        if (!Async)
        {
            foreach (var card in cmd)
            {
                card.Status = _engine.GetStatus(card.Tweak);
                card.CanTurnOff = card.Status != TweakStatus.Aplicado || _engine.CanRevert(card.Tweak);
            }
            ApplyFilter();
            return;
        }
        // Each batch takes a new generation. An older batch stops at its next card and its posted
        // updates are discarded, so only the newest batch changes the cards.
        var gen = ++_generation;
        _commandsAt = Environment.TickCount64;
        // Cards show as busy until their own result arrives.
        foreach (var card in cmd) card.Busy = true;
        Task.Run(() =>
        {
            foreach (var card in cmd)
            {
                if (gen != _generation) return; // Outra chamada já começou um lote mais novo
                var st = _engine.GetStatus(card.Tweak);
                var can = st != TweakStatus.Aplicado || _engine.CanRevert(card.Tweak);
                // Each card updates as soon as its own status is known, without waiting for the
                // rest of the batch.
                Post(() =>
                {
                    if (gen != _generation) return;
                    card.Status = st;
                    card.CanTurnOff = can;
                    card.Busy = false;
                });
            }
            // Filter and count are recomputed once at the end, only if this batch is still the
            // newest.
            Post(() => { if (gen == _generation) ApplyFilter(); });
        });
    }

    private bool InFilter(OptCard c)
    {
        // The advanced chip shows only advanced tweaks; every other chip hides them and filters by
        // category when one is chosen.
        if (_advanced) return c.Tweak.Advanced;
        if (c.Tweak.Advanced) return false;
        return _category is null || c.Tweak.Category == _category;
    }

    private void ApplyFilter()
    {
        var text = _search.Text.Trim();
        // With the advanced chip active but not unlocked, no card is wanted and the gate shows
        // instead.
        var gated = _advanced && !_unlocked;
        _wanted.Clear();
        foreach (var c in _cards)
        {
            // Search is a substring match on title, description or detail that ignores case in the
            // current culture; blank text matches everything.
            var match = text.Length == 0
                || c.Tweak.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || c.Tweak.Description.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || c.Tweak.Detail.Contains(text, StringComparison.CurrentCultureIgnoreCase);
            if (!gated && InFilter(c) && match) _wanted.Add(c);
        }
        _gate.Visible = gated;
        DoLayout();
        // When fewer cards are visible than wanted, the timer carries on revealing them.
        if (ApplyVisibility() < _wanted.Count) StartReveal();
        // A pending notice replaces the count until something clears it.
        if (_notice is not null)
        {
            _info.Text = _notice;
            _info.ForeColor = _noticeOk ? Theme.StatusOk : Theme.StatusWarning;
            return;
        }
        // Counts cover only the active group, standard or advanced. For example, 20 standard cards
        // with 7 applied, searched down to 5, read "7 de 20 ligados · mostrando 5".
        var total = _cards.Where(c => c.Tweak.Advanced == _advanced).ToList();
        var on = total.Count(c => c.Status == TweakStatus.Aplicado);
        var shown = _wanted.Count;
        _info.Text = on + " de " + total.Count + " ligados" + (!gated && shown != total.Count ? "  ·  mostrando " + shown : "");
        _info.ForeColor = Theme.TextMuted;
    }

    /// <summary>Mostra os primeiros <see cref="_reveal"/> desejados; os demais aparecem aos poucos pelo timer.</summary>
    private int ApplyVisibility()
    {
        // Visibility follows _cards order, so the reveal grows from the top of the grid; Visible
        // is set only when it changes.
        var shown = 0;
        foreach (var card in _cards)
        {
            var vis = _wanted.Contains(card) && shown < _reveal;
            if (vis) shown++;
            if (card.Visible != vis) card.Visible = vis;
        }
        return shown;
    }

    private void StartReveal()
    {
        // Starts the timer only with a handle, when it is not already running, and while more
        // cards are wanted than are visible.
        if (!IsHandleCreated || IsDisposed || _revealTimer.Enabled || _wanted.Count <= _cards.Count(c => c.Visible)) return;
        _revealTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _revealTimer.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The notice persists until a search or filter change clears it.
    /// </summary>
    private void SetNotice(string text, bool ok)
    {
        _notice = text;
        _noticeOk = ok;
        ApplyFilter();
        // Avisos também aparecem na aba de Presets.
        if (_onPresets && !_modal.Visible) BuildPresetsView();
    }

    /// <summary>
    /// Lays out the General tab in order: chips wrapping before the search box, the info line, the
    /// gate when shown, and the card grid. It then sets the canvas size and scroll extent.
    /// </summary>
    private void DoLayout()
    {
        // Taken before anything moves so it can be restored afterwards.
        var offset = ScrollOffset;
        // Width never drops below 800; narrower views scroll instead of squeezing the grid.
        var w = Math.Max(_scroll.ClientSize.Width, 800);
        int y = Gap, x = Margin;
        var right = w - Margin - _searchBox.Width - 14;
        _searchBox.Location = new Point(w - Margin - _searchBox.Width, y - 2);
        foreach (var chip in _chips.Where(c => c.Visible))
        {
            // A chip moves to a new 36-pixel row when it would reach the search box, unless it is
            // the first chip on its row.
            if (x + chip.Width > right && x > Margin) { x = Margin; y += 36; }
            chip.Location = new Point(x, y);
            x += chip.Width + 8;
        }
        y += 46;
        _info.SetBounds(Margin, y, Math.Max(200, w - Margin * 2), 22);
        y += Margin;
        if (_gate.Visible)
        {
            _gate.SetBounds(Margin, y, w - Margin * 2, 168);
            foreach (Control child in _gate.Controls)
                if (child.Name == "gateText") child.Width = Math.Max(300, _gate.Width - 48);
            y += 168 + 20;
        }
        var full = w - Margin * 2;
        // Starts at one column per 490 pixels, rounded up, then drops columns while each would be
        // under 330. For w 1200, full is 1136 and ceil(1156 / 490) gives 3 columns of (1136 - 40)
        // / 3 = 365 pixels.
        var cols = Math.Max(1, (int)Math.Ceiling((full + Gap) / 490d));
        while (cols > 1 && (full - Gap * (cols - 1)) / cols < 330) cols--;
        var cw = (full - Gap * (cols - 1)) / cols;
        var i = 0;
        foreach (var card in _cards.Where(c => _wanted.Contains(c)))
        {
            // Cards are 216 pixels high on a 236-pixel row pitch.
            card.SetBounds(Margin + i % cols * (cw + Gap), y + i / cols * 236, cw, 216);
            i++;
        }
        if (i > 0) y += (i + cols - 1) / cols * 236;
        var h = y + 24;
        // The canvas takes the full content height, and the scroll extent follows it so the panel
        // can scroll to the last row.
        _canvas.SetBounds(_canvas.Left, _canvas.Top, w, h);
        ScrollExtent.Set(_scroll, h);
        // Refazer o leiaute não pode jogar o catálogo para o topo.
        if (offset > 0 && ScrollOffset != Math.Min(offset, Math.Max(0, h - _scroll.ClientSize.Height)))
            ScrollTo(offset);
    }

    // ------------------------------------------------------------------ ativar e remover

    private OptCard CardOf(string id) => _cards.First(c => c.Tweak.Id == id);

    /// <summary>O plano gratuito mexe só nos ajustes inclusos nele; o resto pede upgrade.</summary>
    public static bool TweakAllowed(string id) =>
        !UpgradeGate.Locked("tweaks.all") || FreePlan.TweakIds.Contains(id);

    /// <summary>
    /// Decides what a card's switch does. An applied tweak goes straight to turning off. Otherwise
    /// the plan gate, availability and risk are checked in that order before turning on. Does
    /// nothing while busy.
    /// </summary>
    private void OnToggle(OptCard card)
    {
        if (_busy) return;
        if (card.Status == TweakStatus.Aplicado)
        {
            Turn(card, false);
            return;
        }
        if (!TweakAllowed(card.Tweak.Id))
        {
            UpgradeGate.Prompt(this, "tweaks.all");
            return;
        }

        var pending = _engine.Unavailable(card.Tweak);
        if (pending is not null)
        {
            SetNotice(pending, false);
            return;
        }
        // Any risk level other than Seguro needs confirmation in the risk modal, which then calls
        // Turn.
        if (card.Tweak.Risk != TweakRisk.Seguro)
        {
            OpenRiskModal(card.Tweak.Id);
            return;
        }
        Turn(card, true);
    }

    /// <summary>
    /// Also called directly from the risk modal, so availability is checked again here. Turning off
    /// needs a stored previous value.
    /// </summary>
    public void Turn(OptCard card, bool on)
    {
        var t = card.Tweak;
        if (on)
        {
            var pending = _engine.Unavailable(t);
            if (pending is not null)
            {
                SetNotice(pending, false);
                return;
            }
        }
        // Desfazer devolve o que estava: não faz sentido para ajuste que o SuperPack nunca mudou.
        if (!on && !_engine.CanRevert(t))
        {
            SetNotice("\"" + t.Title + "\" já estava assim antes do SuperPack mexer no PC, então não há um valor anterior para voltar.", false);
            return;
        }
        // Plain tweaks, and any tweak when Async is off or there is no handle, run inline; only
        // command tweaks go to the thread pool.
        if (t.Command is null || !Async || !IsHandleCreated)
        {
            Finish(t, on, on ? _engine.Apply(t) : _engine.Revert(t));
            return;
        }

        // During the async run the page and the card show busy, and both flags are cleared in the
        // posted continuation before Finish.
        _busy = true;
        card.Busy = true;
        SetNotice((on ? "Ligando: " : "Desligando: ") + t.Title + "…", true);
        Task.Run(() => on ? _engine.Apply(t) : _engine.Revert(t)).ContinueWith(task => Post(() =>
        {
            _busy = false;
            card.Busy = false;
            // A faulted task becomes a failed result with the innermost exception message, so
            // Finish handles both paths alike.
            var r = task.IsFaulted ? Failed(t, task.Exception?.GetBaseException().Message ?? "erro") : task.Result;
            Finish(t, on, r);
        }));
    }

    private static TweakRunResult Failed(SystemTweak t, string msg) =>
        new() { Errors = { t.Title + ": " + msg } };

    private void Finish(SystemTweak t, bool on, TweakRunResult r)
    {
        // A changed command tweak marks command results stale so RefreshAll queries them again.
        if (t.Command is not null) _commandsAt = Environment.TickCount64 - CommandsFreshMs;
        RefreshAll();
        // Only the first error is shown.
        if (!r.Ok)
        {
            SetNotice("Não foi possível " + (on ? "ligar" : "desligar") + ": " + r.Errors[0], false);
            return;
        }
        SetNotice((on ? "Ligado: " : "Desligado: ") + t.Title + (on && t.Note.Length > 0 ? "  ·  " + t.Note : ""), true);
    }

    /// <summary>
    /// The modal card is the first rounded panel on the overlay, and BeginModal puts exactly one
    /// there.
    /// </summary>
    private RoundedPanel? ModalCard() => _modal.Controls.OfType<RoundedPanel>().FirstOrDefault();

    private void CenterModalCard()
    {
        var card = ModalCard();
        if (card is null) return;
        card.Location = new Point(
            Math.Max(0, (_modal.Width - card.Width) / 2),
            Math.Max(0, (_modal.Height - card.Height) / 2));
    }

    public void CloseModal() => CloseModal(true);

    /// <summary>
    /// Hides the overlay, restores the modal kind when the Presets tab is open, brings the bar back
    /// on tabs that have it, and restores the scroll position kept by ShowModal.
    /// </summary>
    private void CloseModal(bool syncTab)
    {
        _modal.Visible = false;
        _modalKind = _onPresets ? "presets" : "";
        _presetBar.Visible = _tabs.SelectedIndex is 0 or 2 && !UpgradeGate.Locked("tweaks.presets");
        // -1 means nothing was kept; a kept value is used once.
        if (_scrollKeep < 0) return;
        var keep = _scrollKeep;
        _scrollKeep = -1;
        ScrollTo(keep);
        // Um leiaute posterior pode voltar a rolagem para o topo: repete depois que as mensagens pendentes passam.
        if (IsHandleCreated)
            try { BeginInvoke(new Action(() => ScrollTo(keep))); } catch { }
    }

    /// <summary>Janela: tira o conteúdo antigo e desenha título e subtítulo. As telas que montam texto pegam o cartão.</summary>
    private RoundedPanel BeginModal(string kind, string title, string subtitle, int height, int width)
    {
        // Each modal replaces the previous controls. Height is capped at the overlay height minus
        // 24, but never below 420, so a 600-tall overlay turns a 700 request into 576.
        _modal.Controls.Clear();
        _modalKind = kind;
        var card = new RoundedPanel
        {
            Radius = 18,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Size = new Size(width, Math.Min(height, Math.Max(420, _modal.Height - 24)))
        };
        card.Controls.Add(Lbl(title, 24, 22, width - 48, 28, new Font(Theme.Family, 14, FontStyle.Bold), Theme.Text));
        card.Controls.Add(Lbl(subtitle, 24, 56, width - 48, 36, new Font(Theme.Family, 8.5f), Theme.TextMuted));
        _modal.Controls.Add(card);
        return card;
    }

    private void ShowModal()
    {
        // Guarda a rolagem só na primeira abertura: trocar de tela dentro da janela não pode sobrescrevê-la.
        if (!_modal.Visible) _scrollKeep = ScrollOffset;
        // The bar is hidden while a modal shows; CloseModal decides whether it returns.
        _presetBar.Visible = false;
        _modal.Visible = true;
        _modal.BringToFront();
        CenterModalCard();
    }

    /// <summary>
    /// Modal buttons are 42 pixels tall; some callers shrink them to 34.
    /// </summary>
    private static ModernButton ModalButton(string text, string name, bool primary, int x, int y, int w) =>
        new()
        {
            Text = text,
            Name = name,
            Radius = 10,
            Size = new Size(w, 42),
            Location = new Point(x, y),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.Surface,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
            BackColor = Theme.Surface
        };

    /// <summary>
    /// The id must belong to a card, because CardOf uses First, which throws when nothing matches.
    /// </summary>
    public void OpenDetail(string id)
    {
        var card = CardOf(id);
        var t = card.Tweak;
        var cardPanel = BeginModal("detail", t.Title, TweakCatalog.CategoryName(t.Category) + "  ·  " + TweakCatalog.RiskName(t.Risk) + "  ·  " + card.StatusText, 700, 700);
        var scroll = new Panel
        {
            Location = new Point(8, 100),
            Size = new Size(684, cardPanel.Height - 100 - 80),
            AutoScroll = true,
            BackColor = Theme.Surface
        };
        DarkScrollbar(scroll);
        // Rows are recorded next to the labels so the modal's text can be read back.
        _detailRows.Clear();
        var y = 6;
        var tw = 632;
        void Item(string head, string body, Color headColor, Font? font = null)
        {
            scroll.Controls.Add(Lbl(head.ToUpperInvariant(), 16, y, tw, 16, new Font(Theme.Family, 8, FontStyle.Bold), headColor));
            y += Gap;
            var f = font ?? new Font(Theme.Family, 10);
            // Measured against a 4000-pixel height so word wrapping, not the height limit, sets
            // the result.
            var h = TextRenderer.MeasureText(body, f, new Size(tw, 4000), TextFormatFlags.WordBreak).Height + 4;
            scroll.Controls.Add(Lbl(body, 16, y, tw, h, f, Theme.Text));
            y += h + 16;
        }
        Item("Para que serve", t.Detail, Theme.TextMuted);
        _detailRows.Add(t.Detail);
        if (t.Warning.Length > 0)
        {
            Item("Cuidado", t.Warning, t.Risk == TweakRisk.AltoRisco ? Color.FromArgb(255, 110, 100) : Theme.StatusWarning);
            _detailRows.Add("Cuidado: " + t.Warning);
        }
        if (t.Note.Length > 0)
        {
            Item("Atenção", t.Note, Theme.TextMuted);
            _detailRows.Add("Atenção: " + t.Note);
        }
        var effect = new StringBuilder();
        // Each engine description line is followed by a blank line and shown in a monospaced font.
        foreach (var line in _engine.Describe(t))
        {
            effect.AppendLine(line).AppendLine();
            _detailRows.Add(line);
        }
        Item("O que muda no Windows", effect.ToString().TrimEnd(), Theme.TextMuted, new Font("Consolas", 8.5f));
        Item("Desfazer", "Ao desligar, o SuperPack devolve o valor que estava antes de ligar.", Theme.TextMuted);
        scroll.AutoScrollMinSize = new Size(0, y + 8);
        cardPanel.Controls.Add(scroll);
        var on = card.Status == TweakStatus.Aplicado;
        // The button reflects the state when the modal opened. It closes the modal and goes
        // through OnToggle, so busy, plan, availability and risk checks still apply.
        var toggle = ModalButton(on ? "Desligar" : "Ligar", "toggle", !on, 24, cardPanel.Height - 66, 321);
        toggle.Click += (_, _) => { CloseModal(); OnToggle(card); };
        cardPanel.Controls.Add(toggle);
        var close = ModalButton("Fechar", "close", false, 355, cardPanel.Height - 66, 321);
        close.Click += (_, _) => CloseModal();
        cardPanel.Controls.Add(close);
        ShowModal();
    }

    public void OpenRiskModal(string id)
    {
        var card = CardOf(id);
        var t = card.Tweak;
        // High risk changes the subtitle, heading color and button text; the body falls back to
        // the description when the tweak has no warning.
        var high = t.Risk == TweakRisk.AltoRisco;
        var panel = BeginModal("risk", t.Title, high ? "Este ajuste reduz a segurança do PC." : "Este ajuste muda um comportamento do Windows.", 440, 580);
        panel.Controls.Add(Lbl(high ? "RISCO ALTO" : "ATENÇÃO", 24, 104, 200, 18, new Font(Theme.Family, 9, FontStyle.Bold), high ? Color.FromArgb(255, 110, 100) : Theme.StatusWarning));
        panel.Controls.Add(Lbl(t.Warning.Length > 0 ? t.Warning : t.Description, 24, 128, 532, panel.Height - 128 - 90, new Font(Theme.Family, 10.5f), Theme.Text));
        var confirm = ModalButton(high ? "Entendo o risco, ligar" : "Ligar mesmo assim", "confirm", true, 24, panel.Height - 66, 280);
        // Confirming calls Turn directly, which checks availability again before turning on.
        confirm.Click += (_, _) => { CloseModal(); Turn(card, true); };
        var cancel = ModalButton("Cancelar", "cancel", false, 314, panel.Height - 66, 242);
        cancel.Click += (_, _) => CloseModal();
        panel.Controls.Add(confirm);
        panel.Controls.Add(cancel);
        ShowModal();
    }
}
