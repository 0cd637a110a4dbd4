/*
 * Builds the Boost page: a scrolling canvas of task cards grouped by section, plus one overlay
 * panel that hosts the preview, confirmation and history dialogs. Construction reads the task list
 * and log, creates headers and cards, then fills in status text and lays everything out. A Run
 * click goes through RunClicked, which may open a confirmation first. Execute then marks the page
 * busy and runs the task through Bg, and Finish logs the result, unlocks the cards and remeasures.
 * Background work reaches the controls only through Post, and the static Async flag makes Bg and
 * MeasureAll run inline instead.
 */
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class BoostPage : UserControl
{
    /// <summary>
    /// Outer padding and spacing in pixels, used by DoLayout for the card grid and by the preview
    /// and history lists as their left indent.
    /// </summary>
    private const int Margin = 32, Gap = 16;

    // Medir o disco trava a janela inteira, então produção mede em segundo plano
    // e carimba "…" até chegar; os testes recebem a fábrica e podem desligar Async.
    public static Func<IReadOnlyList<BoostTask>> TaskFactory = () => BoostCatalog.Create(new RealBoostSystem());
    /// <summary>
    /// Static so tests can replace the log before building the page; the parameterless constructor
    /// calls it once per instance.
    /// </summary>
    public static Func<BoostLog> LogFactory = () => new BoostLog();
    /// <summary>
    /// When false, MeasureAll and Bg run on the calling thread and Execute gives Run no progress
    /// callback, so every result is applied before the call returns.
    /// </summary>
    public static bool Async = true;

    private readonly IReadOnlyList<BoostTask> _tasks;
    private readonly BoostLog _log;
    /// <summary>
    /// Keyed by task id and filled once in the constructor; every later lookup by id expects its
    /// entry to exist.
    /// </summary>
    private readonly Dictionary<string, BoostCard> _cards = [];
    /// <summary>
    /// Header label, description label and section for each section that has at least one task, in
    /// Sections order; DoLayout walks this list to place the cards.
    /// </summary>
    private readonly List<(Label, Label, BoostSection)> _headers = [];
    /// <summary>
    /// Plain-text copies of what the history and preview dialogs draw, exposed through
    /// HistoryTitles and PreviewRows.
    /// </summary>
    private readonly List<string> _historyTitles = [];
    private readonly List<string> _previewRows = [];
    private BoostTask? _busy;           // só roda uma tarefa por vez
    /// <summary>
    /// MinValue makes the first OnShown always start a measurement.
    /// </summary>
    private DateTime _measured = DateTime.MinValue;
    /// <summary>
    /// Empty while no dialog is open; otherwise "preview", "confirm" or "history", as set by
    /// BeginModal.
    /// </summary>
    private string _modalKind = "";

    /// <summary>
    /// Returns cards in task-list order rather than dictionary order, building a new list on each
    /// read.
    /// </summary>
    public IReadOnlyList<BoostCard> Cards => _tasks.Select(t => _cards[t.Id]).ToList();
    public BoostCard CardOf(string id) => _cards[id];
    public IReadOnlyList<BoostTask> Tasks => _tasks;
    public bool Busy => _busy is not null;
    public bool ModalOpen => _modal.Visible;
    public string ModalKind => _modalKind;
    public IReadOnlyList<string> PreviewRows => _previewRows;
    public IReadOnlyList<string> HistoryTitles => _historyTitles;

    public BoostPage() : this(TaskFactory(), LogFactory()) { }

    /// <summary>
    /// Builds controls in this order: scroll host and canvas, top row, section headers, cards, then
    /// the overlay.
    /// </summary>
    public BoostPage(IReadOnlyList<BoostTask> tasks, BoostLog log)
    {
        _tasks = tasks;
        _log = log;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;

        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
        DarkScrollbar(_scroll);   // a barra de rolar nativa aparecia clara no topo do app escuro
        _canvas = new Panel { BackColor = Theme.Background };
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);

        _title = new Label { Text = "Impulso", AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 20, FontStyle.Bold), BackColor = Theme.Background };
        _sub = new Label { Text = "Tarefas rápidas para limpar e manter o PC. Cada uma só roda quando você clica em Executar, e o que foi feito fica nos relatórios.",
            AutoSize = false, Size = new Size(560, 40), ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f), BackColor = Theme.Background };
        _reports = new ModernButton { Text = "Ver relatórios", Radius = 10, Size = new Size(150, 40),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Background, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Accent,
            ForeColor = Theme.Accent, Name = "reports" };
        // Passing null asks the history dialog for the runs of every task.
        _reports.Click += (_, _) => OpenHistoryModal(null);

        _canvas.Controls.AddRange(new Control[] { _title, _sub, _reports });

        foreach (var (section, title, description) in Sections)
        {
            if (!tasks.Any(t => t.Section == section)) continue;   // seção sem tarefas não aparece
            var header = new Label { Text = title, AutoSize = true, ForeColor = Theme.Text,
                Font = new Font(Theme.Family, 15, FontStyle.Bold), BackColor = Theme.Background };
            var desc = new Label { Text = description, AutoSize = false, Size = new Size(700, 20),
                ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5f), BackColor = Theme.Background };
            _canvas.Controls.AddRange(new Control[] { header, desc });
            _headers.Add((header, desc, section));
        }

        foreach (var task in tasks)
        {
            var card = new BoostCard
            {
                TaskId = task.Id,
                Heading = task.Title,
                Description = task.Description,
                IconKey = task.Icon,
                IsNew = task.IsNew,
                Name = "card-" + task.Id,
                IconColor = IconColors.TryGetValue(task.Id, out var ic) ? ic : Theme.StatusRunning,
                Height = 168,
            };
            var t = task;
            card.Run.Click += (_, _) => RunClicked(t.Id);
            // A locked card can still be clicked; RunClicked checks TaskAllowed again and shows
            // the upgrade prompt instead of running.
            if (!TaskAllowed(task.Id)) card.Run.Text = "Plano pago";
            // Builds a new menu on every click, so the history item's enabled state matches the
            // log at that moment. The x offset right-aligns the 220-pixel menu under the button: a
            // 32-wide button gives x = -188.
            card.Menu.Click += (_, _) => BuildMenu(t).Show(card.Menu, new Point(card.Menu.Width - 220, card.Menu.Height + 2));
            _cards[task.Id] = card;
            _canvas.Controls.Add(card);
        }

        _modal.Dock = DockStyle.Fill;
        _modal.BackColor = Color.FromArgb(10, 12, 14);  // escurece mantendo o tom azulado
        _modal.Visible = false;
        _modal.Resize += (_, _) => CenterModalCard();
        // A click on the dark backdrop outside the dialog card closes it; clicks inside the card
        // go to the card's own controls.
        _modal.MouseDown += (_, e) =>
        {
            var card = ModalCard();
            if (card is not null && !card.Bounds.Contains(e.Location)) CloseModal();
        };
        // Added after the scroll panel, so it starts behind it in z-order; ShowModal calls
        // BringToFront for that reason.
        Controls.Add(_modal);

        // Both resizes trigger a relayout, because the scroll panel's client width can change
        // without this control resizing.
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Both events call OnShown, so repeated measuring is limited by the 60-second check rather
        // than by which event fired.
        VisibleChanged += (_, _) => { if (Visible) OnShown(); };
        HandleCreated += (_, _) => OnShown();

        // Status and layout are set up front, but measuring waits for OnShown, because Post drops
        // updates while no handle exists.
        RefreshStates();
        DoLayout();
    }

    private readonly Panel _scroll, _canvas, _modal = new();
    private readonly Label _title, _sub;
    private readonly ModernButton _reports;

    // a barra do Panel tem borda 3D clara no topo num app escuro.
    // SetWindowTheme "DarkMode_Explorer" desenha a barra escura e os botões de seta sem a borda —
    // é o que o Explorer usa em modo escuro.
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>
    /// Hooks HandleCreated because SetWindowTheme needs a real window handle; any failure of the
    /// native call is swallowed and the default bar stays.
    /// </summary>
    private static void DarkScrollbar(Control c)
        => c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };

    /// <summary>
    /// Every label made here uses the Surface background, matching the dialog card it is placed on.
    /// </summary>
    private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color)
        => new() { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = font, ForeColor = color, BackColor = Theme.Surface };

    // Cor de cada tarefa no cartão.
    private static readonly Dictionary<string, Color> IconColors = new()
    {
        ["junk"]     = Color.FromArgb(0, 102, 255),   // Windows (logo oficial azul)
        ["thumbs"]   = Color.FromArgb(56, 189, 248),  // céu claro
        ["logs"]     = Color.FromArgb(0, 102, 255),   // Windows (logo oficial azul)
        ["recent"]   = Color.FromArgb(245, 176, 20),  // pasta
        ["fonts"]    = Color.FromArgb(168, 85, 247),
        ["defender"] = Color.FromArgb(14, 165, 233),  // um azul à parte dos dois azuis do Windows
        ["repair"]   = Color.FromArgb(0, 102, 255),   // Windows (logo oficial azul)
        ["discord"]  = Color.FromArgb(88, 101, 242),  // blurple oficial
        ["shaders"]  = Color.FromArgb(34, 160, 90),
        ["stores"]   = Color.FromArgb(99, 102, 241),
        ["nvidia"]   = Color.FromArgb(118, 170, 0),   // verde NVIDIA oficial
        ["trim"]     = Color.FromArgb(240, 120, 30),
        ["chkdsk"]   = Color.FromArgb(190, 110, 50),
    };

    /// <summary>
    /// This order sets the order of sections on the page; cards within a section follow the
    /// task-list order.
    /// </summary>
    private static readonly (BoostSection Section, string Title, string Description)[] Sections =
    {
        (BoostSection.System, "Sistema", "Limpezas e reparos do Windows para liberar espaço e corrigir problemas."),
        (BoostSection.Games, "Jogos", "Libere espaço de caches de jogos e do Discord e resolva gráficos estranhos."),
        (BoostSection.Hardware, "Hardware", "Manutenção dos discos e atualização do driver da placa de vídeo."),
    };

    // Ao aparecer, atualiza os estados e volta a medir se faz mais de um minuto.
    private void OnShown()
    {
        RefreshStates();
        // At the first show _measured is MinValue, so the difference is huge and measuring starts;
        // a second show 30 seconds later only refreshes status.
        if ((DateTime.Now - _measured).TotalSeconds > 60) MeasureAll();
    }

    /// <summary>
    /// Rebuilds each idle card's status from the task's own note plus its latest log entry; running
    /// cards are skipped so their progress text is not overwritten.
    /// </summary>
    public void RefreshStates()
    {
        var last = _log.LastByTask();
        foreach (var task in _tasks)
        {
            var card = _cards[task.Id];
            if (card.Running) continue;
            var note = task.StateNote();
            if (last.TryGetValue(task.Id, out var e))
            {
                var when = BoostFormat.When(e.End, DateTime.Now);
                // A note "A" with summary "B" gives "A · B · " plus the relative time; an empty
                // note drops the first part and its separator.
                card.Status = (note.Length > 0 ? note + " · " : "") + e.Summary + " · " + when;
                // Success colour for a good last run, warning otherwise; with no log entry the
                // colour depends only on whether the note is empty.
                card.StatusColor = e.Ok ? Theme.StatusOk : Theme.StatusWarning;
            }
            else
            {
                card.Status = note;
                card.StatusColor = note.Length > 0 ? Theme.StatusOk : Theme.TextMuted;
            }
        }
    }

    // Mede o espaço de cada pasta fora da tela; relê com o que sobrou depois que alguém executa.
    public void MeasureAll()
    {
        // Stamped at the start, so a show during a long measurement does not start a second pass
        // within the minute.
        _measured = DateTime.Now;
        var measuring = _tasks.Where(t => t.MeasuresSpace).ToList();
        foreach (var t in measuring)
            if (_cards[t.Id].ChipValue.Length == 0) _cards[t.Id].ChipValue = "…";

        if (!Async)
        {
            foreach (var t in measuring) _cards[t.Id].ChipValue = BoostFormat.Bytes(SafeMeasure(t));
            return;
        }
        // One worker measures the tasks one after another and posts each result as soon as it is
        // ready, instead of waiting for all of them.
        Task.Run(() =>
        {
            foreach (var t in measuring)
            {
                var bytes = SafeMeasure(t);
                // The card is looked up again on the UI thread when the update is delivered.
                Post(() => { if (_cards.TryGetValue(t.Id, out var c)) c.ChipValue = BoostFormat.Bytes(bytes); });
            }
        });
    }

    /// <summary>
    /// A failing measurement shows as zero bytes instead of stopping the loop.
    /// </summary>
    private static long SafeMeasure(BoostTask t) { try { return t.Measure(); } catch { return 0; } }

    // do segundo plano tudo volta para a tela por aqui
    private void Post(Action a)
    {
        // Without a handle BeginInvoke cannot deliver, so the update is dropped.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); } catch { /* a janela fechou no meio */ }
    }

    // Faz o trabalho em segundo plano e volta para a tela (fallback se o trabalho falhar).
    private void Bg<T>(Func<T> work, Action<T> done, T fallback)
    {
        // The inline path also goes through SafeCall, so done receives either the result or the
        // fallback in both modes.
        if (!Async) { done(SafeCall(work, fallback)); return; }
        Task.Run(() =>
        {
            var result = SafeCall(work, fallback);
            Post(() => done(result));
        });
    }

    private static T SafeCall<T>(Func<T> work, T fallback) { try { return work(); } catch { return fallback; } }

    /// <summary>
    /// A task may run when the "boost.advanced" gate is not locked, or when its id is in the free
    /// plan's list.
    /// </summary>
    public static bool TaskAllowed(string id) => !UpgradeGate.Locked("boost.advanced") || ObvoTor.SuperPack.Core.Licensing.FreePlan.BoostTaskIds.Contains(id);

    public void RunClicked(string id)
    {
        // First throws if no task has this id.
        var t = _tasks.First(x => x.Id == id);
        if (_busy is not null) return;                 // uma tarefa por vez
        if (!TaskAllowed(id)) { UpgradeGate.Prompt(this, "boost.advanced"); return; }
        if (t.NeedsConfirm) OpenConfirmModal(t);       // abre o que será feito antes de rodar
        else Execute(t, false);
    }

    /// <summary>
    /// Sets _busy and disables Run on every card before starting, so only one run or undo happens
    /// at a time; Finish reverses both.
    /// </summary>
    public void Execute(BoostTask t, bool undo)
    {
        if (_busy is not null) return;
        _busy = t;
        foreach (var c in _cards.Values) c.AllowRun = false;

        var card = _cards[t.Id];
        card.Running = true;                           // o processo aparece na tela na hora
        card.Status = "Começando…";
        var start = DateTime.Now;
        // Progress comes from the worker, goes through Post, and is ignored once the card has
        // stopped running, so a late message cannot overwrite the final status.
        Action<string> progress = s => Post(() => { if (card.Running) card.Status = s; });

        Bg(() =>
        {
            // In inline mode Run gets no progress callback. An exception from the task becomes a
            // failed result carrying its message, and Bg's fallback covers anything that escapes
            // this lambda.
            try { return undo ? t.Undo() : t.Run(Async ? progress : null); }
            catch (Exception ex) { return new BoostResult { Ok = false, Summary = "Deu erro: " + ex.Message, Errors = { ex.Message } }; }
        }, r => Finish(t, r, start, undo), new BoostResult { Ok = false, Summary = "Deu erro" });
    }

    /// <summary>
    /// Runs on the UI thread and logs first, so the RefreshStates call below sees this run as the
    /// task's latest entry.
    /// </summary>
    private void Finish(BoostTask t, BoostResult r, DateTime start, bool undo)
    {
        _log.Add(new BoostEntry
        {
            TaskId = t.Id, Title = undo ? t.Title + " (desfazer)" : t.Title,
            Start = start, End = DateTime.Now, Ok = r.Ok, Bytes = r.Bytes, Files = r.Files,
            Skipped = r.Skipped, Summary = r.Summary, Notes = r.Notes, Errors = r.Errors,
        });
        _busy = null;
        _cards[t.Id].Running = false;
        foreach (var c in _cards.Values) c.AllowRun = true;
        RefreshStates();
        // Only tasks that free space trigger a remeasure, which also restarts the 60-second timer.
        if (t.MeasuresSpace) MeasureAll();
    }

    // ---------- menu ⋮ de cada tarefa ----------
    public ContextMenuStrip BuildMenu(BoostTask t)
    {
        var menu = new ContextMenuStrip();
        // renderer com a paleta própria (igual ao menu de jogo): sem barra preta,
        // gradiente cinza da paleta clara nem ícone vazio à esquerda, nos tons do app
        menu.Renderer = new ToolStripProfessionalRenderer(new DarkColors()) { RoundedEdges = false };
        menu.ShowImageMargin = false;
        menu.BackColor = Color.FromArgb(18, 18, 22);
        menu.ForeColor = Theme.Text;
        menu.Font = new Font(Theme.Family, 9.5f);
        menu.MinimumSize = new Size(220, 0);
        // Adds an item whose Click runs act; a disabled item is also drawn in the muted colour.
        ToolStripMenuItem Item(string text, Action act, bool enabled = true)
        {
            var item = new ToolStripMenuItem(text) { ForeColor = enabled ? Theme.Text : Theme.TextMuted, BackColor = menu.BackColor, Enabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
            return item;
        }
        Item("Ver o que será feito", () => OpenPreviewModal(t.Id));
        // Enabled only when the log holds at least one entry for this task.
        Item("Ver o relatório da última vez", () => OpenHistoryModal(t.Id), _log.LastByTask().ContainsKey(t.Id));
        // Checks _busy at click time, because the menu can stay open while another run starts.
        if (t.CanUndo) Item(t.UndoLabel, () => { if (_busy is null) Execute(t, true); });
        return menu;
    }

    // paleta do menu (mesma do jogo) — o modo escuro do sistema não recolore o que o renderer desenha
    private sealed class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// Same value as the menu's BackColor, so the renderer's background and image margin blend
        /// with it.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(18, 18, 22);
        public override Color ToolStripDropDownBackground => Bg;
        public override Color ImageMarginGradientBegin => Bg;
        public override Color ImageMarginGradientMiddle => Bg;
        public override Color ImageMarginGradientEnd => Bg;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Theme.Border;
        public override Color MenuItemSelected => Theme.SurfaceHover;
        public override Color MenuItemSelectedGradientBegin => Theme.SurfaceHover;
        public override Color MenuItemSelectedGradientEnd => Theme.SurfaceHover;
    }

    // ---------- layout ----------
    private void DoLayout()
    {
        // Layout never goes below 800 pixels wide; a narrower viewport leaves the canvas wider
        // than the scroll panel.
        var w = Math.Max(_scroll.ClientSize.Width, 800);
        _title.Visible = false;   // a barra de cima já diz o título da página
        _title.Location = new Point(Margin, 24);
        _sub.Location = new Point(Margin, 24);
        // At w = 1000 the formula gives 1000 - 64 - 180 = 756, which is capped to 640; at w = 800
        // it gives 556.
        _sub.Width = Math.Max(300, Math.Min(640, w - Margin * 2 - 180));
        _reports.Location = new Point(w - Margin - _reports.Width, 20);

        // Two columns need at least 410 pixels each: w = 900 gives (900 - 64 - 16) / 2 = 410, so
        // two columns; w = 899 gives 409, so one column 835 wide.
        var cols = (w - Margin * 2 - Gap) / 2 >= 410 ? 2 : 1;
        var colWidth = (w - Margin * 2 - Gap * (cols - 1)) / cols;
        _sub.Visible = false;   // o subtítulo some nesta página
        // Starts at 28 because the hidden title and subtitle take no space.
        var y = 28;

        foreach (var (header, desc, section) in _headers)
        {
            header.Location = new Point(Margin, y);
            desc.Visible = false;
            desc.Location = new Point(Margin, header.Bottom + 2);
            desc.Width = w - Margin * 2;
            // Cards start 14 pixels below the header; the hidden description reserves no room.
            y = header.Bottom + 14;

            var inSection = _tasks.Where(t => t.Section == section).ToList();
            for (var i = 0; i < inSection.Count; i++)
                _cards[inSection[i].Id].SetBounds(Margin + i % cols * (colWidth + Gap), y + i / cols * 184, colWidth, 168);
            // Ceiling division: 5 cards in 2 columns gives 3 rows.
            var rows = (inSection.Count + cols - 1) / cols;
            y += rows * 184 + 14;
        }

        var canvasHeight = y + Gap;
        _canvas.SetBounds(_canvas.Left, _canvas.Top, w, canvasHeight);
        ScrollExtent.Set(_scroll, canvasHeight);
    }

    // ---------- modals (mesmo padrão de jogo/backup/restore/licença) ----------
    private RoundedPanel? ModalCard() => _modal.Controls.OfType<RoundedPanel>().FirstOrDefault();

    /// <summary>
    /// Centres the card in the overlay, clamped at zero so a card larger than the overlay keeps its
    /// top-left corner on screen.
    /// </summary>
    private void CenterModalCard()
    {
        var card = ModalCard();
        if (card is null) return;
        card.Location = new Point(Math.Max(0, (_modal.Width - card.Width) / 2),
            Math.Max(0, (_modal.Height - card.Height) / 2));
    }

    // a barra Voltar do app chama por aqui para fechar o modal igual ao ESC
    public void CloseModal()
    {
        // Only hides the overlay; the card stays in its controls until the next BeginModal clears
        // them.
        _modal.Visible = false;
        _modalKind = "";
    }

    /// <summary>
    /// Replaces any previous dialog. The height is capped at the overlay height minus 24 but never
    /// below 420: a request of 640 with a 500-high overlay gives 476, and with a 300-high overlay
    /// gives 420.
    /// </summary>
    private RoundedPanel BeginModal(string kind, string title, string subtitle, int height, int width = 600)
    {
        _modal.Controls.Clear();
        _modalKind = kind;
        var card = new RoundedPanel { Radius = 18, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Size = new Size(width, Math.Min(height, Math.Max(420, _modal.Height - 24))) };
        card.Controls.Add(Lbl(title, 24, 22, width - 48, 28, new Font(Theme.Family, 14, FontStyle.Bold), Theme.Text));
        var sub = Lbl(subtitle, 24, 56, width - 48, 40, new Font(Theme.Family, 8.5f), Theme.TextMuted);
        card.Controls.Add(sub);
        _modal.Controls.Add(card);
        return card;
    }

    private void ShowModal()
    {
        // Centring runs after BringToFront, using the overlay's current size.
        _modal.Visible = true;
        _modal.BringToFront();
        CenterModalCard();
    }

    /// <summary>
    /// Primary buttons use the accent fill and accent border; the others use the surface fill with
    /// the normal border. All are 42 pixels tall.
    /// </summary>
    private static ModernButton ModalButton(string text, string name, bool primary, int x, int y, int w) => new()
    {
        Text = text, Name = name, Radius = 10, Size = new Size(w, 42), Location = new Point(x, y),
        Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
        FillColor = primary ? Theme.Accent : Theme.Surface, HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
        BorderColor = primary ? Theme.Accent : Theme.Border, ForeColor = primary ? Theme.OnAccent : Theme.Text,
    };

    public void OpenPreviewModal(string id)
    {
        var t = _tasks.First(x => x.Id == id);
        var card = BeginModal("preview", t.Title, t.Description, 640, 620);
        // The list spans from below the subtitle to 80 pixels above the card bottom, leaving room
        // for the buttons at Height - 66.
        var scroll = new Panel { Location = new Point(8, 104), Size = new Size(604, card.Height - 104 - 80),
            AutoScroll = true, BackColor = Theme.Surface };
        DarkScrollbar(scroll);   // mesma barra clara do modal de jogos
        scroll.Controls.Add(Lbl("Calculando…", Gap, 8, 300, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted));
        card.Controls.Add(scroll);

        var run = ModalButton("Executar agora", "runnow", true, 24, card.Height - 66, 281);
        // Closes first because RunClicked may open the confirmation dialog, which a later
        // CloseModal would hide.
        run.Click += (_, _) => { CloseModal(); RunClicked(id); };
        card.Controls.Add(run);
        var close = ModalButton("Fechar", "close", false, 315, card.Height - 66, 281);
        close.Click += (_, _) => CloseModal();
        card.Controls.Add(close);

        // Cleared before loading, so PreviewRows stays empty until results arrive.
        _previewRows.Clear();
        ShowModal();
        // Preview goes through Bg; an exception yields an empty list.
        Bg(() => t.Preview(), items =>
        {
            // Results are dropped if the dialog was closed or replaced before they came back.
            if (!_modal.Visible || ModalKind != "preview" || scroll.IsDisposed) return;
            scroll.Controls.Clear();
            var y = 8;
            const int cw = 548;
            foreach (var it in items)
            {
                var size = it.Bytes > 0 ? BoostFormat.Bytes(it.Bytes) : "";
                _previewRows.Add(it.Label + (it.Detail.Length > 0 ? " — " + it.Detail : "") + (size.Length > 0 ? " — " + size : ""));
                // When a size is shown, the text column narrows by 100 pixels to leave room for
                // it.
                var titleW = size.Length > 0 ? cw - 100 : cw;    // deixa coluna fixa para o tamanho
                var font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
                // Measured with word wrap at the column width, so a long label pushes the
                // following rows down.
                var h1 = System.Windows.Forms.TextRenderer.MeasureText(it.Label, font, new Size(titleW, 2000), System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPadding).Height + 2;
                scroll.Controls.Add(Lbl(it.Label, Gap, y, titleW, h1, font, Theme.Text));
                // The size label starts at cw - 84 + Gap and is 100 wide, right-aligned next to
                // the narrowed text column.
                if (size.Length > 0)
                    scroll.Controls.Add(new Label { Text = size, Location = new Point(cw - 84 + Gap, y), Size = new Size(100, 20),
                        TextAlign = ContentAlignment.TopRight, Font = new Font("Consolas", 9, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Theme.Surface });
                y += h1;
                if (it.Detail.Length > 0)
                {
                    var det = new Font(Theme.Family, 8.5f);
                    var h2 = System.Windows.Forms.TextRenderer.MeasureText(it.Detail, det, new Size(titleW, 2000), System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPadding).Height + 2;
                    scroll.Controls.Add(Lbl(it.Detail, Gap, y, titleW, h2, det, Theme.TextMuted));
                    y += h2;
                }
                y += 12;
            }
            // The total is drawn only for tasks that measure space.
            var total = items.Sum(i => i.Bytes);
            if (t.MeasuresSpace)
            {
                scroll.Controls.Add(Lbl("Total que será liberado: " + BoostFormat.Bytes(total), Gap, y, cw, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Accent));
                _previewRows.Add("Total: " + BoostFormat.Bytes(total));
                y += 30;
            }
            // The scroll range comes from the final y, because every label is placed by hand.
            scroll.AutoScrollMinSize = new Size(0, y + 8);
        }, []);
    }

    public void OpenConfirmModal(BoostTask t)
    {
        var card = BeginModal("confirm", t.Title, "Leia antes de continuar.", 420, 560);
        // The confirmation text fills the space between the subtitle and the buttons.
        card.Controls.Add(Lbl(t.ConfirmText, 24, 100, 512, card.Height - 100 - 90, new Font(Theme.Family, 10), Theme.Text));
        var go = ModalButton(t.ConfirmButton, "confirm", true, 24, card.Height - 66, 300);
        // Confirm calls Execute directly; Execute still returns early if another task became busy
        // meanwhile.
        go.Click += (_, _) => { CloseModal(); Execute(t, false); };
        var cancel = ModalButton("Cancelar", "cancel", false, 334, card.Height - 66, 202);
        cancel.Click += (_, _) => CloseModal();
        card.Controls.Add(go);
        card.Controls.Add(cancel);
        ShowModal();
    }

    public void OpenHistoryModal(string? taskId)
    {
        // With null, runs of every task are listed; an unknown id makes First throw.
        var who = taskId is null ? null : _tasks.First(x => x.Id == taskId).Title;
        var card = BeginModal("history", who is null ? "Relatórios do Impulso" : "Relatórios: " + who,
            "Cada execução: o que foi feito, quanto espaço liberou e o que deu problema.", 640, 620);
        var scroll = new Panel { Location = new Point(8, 100), Size = new Size(604, card.Height - 100 - 80),
            AutoScroll = true, BackColor = Theme.Surface };
        DarkScrollbar(scroll);

        // Entries keep the order Load returns; only the first 40 matches are drawn, though an
        // empty result shows a hint.
        var entries = _log.Load()
            .Where(e => taskId is null || e.TaskId == taskId).ToList();
        _historyTitles.Clear();
        var y = 8;
        const int w = 548;
        if (entries.Count == 0)
        {
            scroll.Controls.Add(Lbl("Nada executado ainda. Clique em Executar em uma das tarefas.",
                Gap, y, w, 40, new Font(Theme.Family, 9.5f), Theme.TextMuted));
        }
        foreach (var e in entries.Take(40))
        {
            _historyTitles.Add(e.Title);
            // Duration is rounded to whole seconds with a floor of one, so a 0.3-second run shows
            // "1 s".
            var when = e.Start.ToString("dd/MM/yyyy HH:mm") + "  ·  " + Math.Max(1, (int)Math.Round((e.End - e.Start).TotalSeconds)) + " s";
            var body = new List<string> { e.Summary };
            if (e.Notes.Count > 0) body.Add(string.Join("\n", e.Notes));
            if (e.Errors.Count > 0) body.Add("Problemas:\n" + string.Join("\n", e.Errors));
            var text = string.Join("\n", body);
            var det = new Font(Theme.Family, 9);
            // Height covers the summary, notes and errors joined by newlines, measured with
            // wrapping at the column width.
            var h3 = System.Windows.Forms.TextRenderer.MeasureText(text, det, new Size(w, 4000), System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPadding).Height + 4;
            scroll.Controls.Add(Lbl(e.Title, Gap, y, w, 22, new Font(Theme.Family, 10.5f, FontStyle.Bold), e.Ok ? Theme.Text : Theme.StatusWarning));
            scroll.Controls.Add(Lbl(when, Gap, y + 24, w, 18, new Font(Theme.Family, 8.5f), Theme.TextMuted));
            scroll.Controls.Add(Lbl(text, Gap, y + 46, w, h3, det, Theme.TextMuted));
            // Advances by the two fixed lines (46) plus the body plus 18; the divider sits 10
            // pixels above the next entry.
            y += 46 + h3 + 18;
            scroll.Controls.Add(new Panel { Location = new Point(Gap, y - 10), Size = new Size(w, 1), BackColor = Theme.Border });
        }
        scroll.AutoScrollMinSize = new Size(0, y + 8);
        card.Controls.Add(scroll);

        var close = ModalButton("Fechar", "close", false, 24, card.Height - 66, 572);
        close.Click += (_, _) => CloseModal();
        card.Controls.Add(close);
        ShowModal();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes an open dialog and consumes the key; otherwise normal key handling
        // continues.
        if (keyData == Keys.Escape && _modal.Visible) { CloseModal(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
