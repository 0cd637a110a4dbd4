/*
 * Builds a scrollable WinForms page with a header and one card per entry of TechGames.All. Each
 * card holds checkbox rows for preset groups, apply and undo buttons, desktop-shortcut buttons and
 * a notice line. RefreshAsync asks each card's TechGamePresets for a TechGamePlan, then ShowPlan
 * writes a status on each row and UpdateButtons decides which buttons are enabled from the plan,
 * the checked rows and the Busy flag. ApplyAsync and UndoAsync set Busy, run the preset work, post
 * the outcome through OnUiThread, clear Busy and refresh again. LayoutAll places every control by
 * hand after any size or text change.
 */
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Tela do técnico com um card de preset por jogo suportado. Cada card
/// monta a lista de grupos do jogo, mostra o que falta e aplica/desfaz. A lógica fica no
/// <see cref="TechGamePresets"/> de cada jogo; aqui só tem layout, rolagem e o trabalho em
/// background.
/// </summary>
public sealed class TechGamesView : UserControl
{
    /// <summary>
    /// Pergunta antes de desfazer, que mexe no arquivo do jogo. Por padrão abre o diálogo
    /// com o tema do app; quem hospeda pode trocar.
    /// </summary>
    public Func<string, bool> Confirm { get; set; }

    private readonly RoundedPanel _head;
    private readonly Label _title;
    private readonly Label _desc;
    private readonly List<Card> _cards = new();

    // Explica o que cada grupo troca ao passar o mouse.
    private readonly ToolTip _tip = new()
    {
        AutoPopDelay = 20000,
        InitialDelay = 400,
        ReshowDelay = 100,
    };

    public TechGamesView()
    {
        // The default answer is true only when the user picks Yes, and No is the preselected
        // button, so Enter or a dismissed dialog does not undo.
        Confirm = text =>
            AppDialog.Show(this, text, "Jogos", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        // The horizontal padding (32 + 32) is subtracted from the content width in LayoutAll.
        Padding = new Padding(32, 12, 32, 16);

        _head = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "tech-games-head" };
        _title = new Label { Text = "Presets de jogos", AutoSize = true, ForeColor = Theme.Text, Font = HeadFont, BackColor = Theme.Surface, Location = new Point(24, 16) };
        _desc = new Label
        {
            Text = "Aplica o preset SOLRITRA FPS direto no arquivo de configuração do jogo. Fica gravado no PC mesmo com o SuperPack fechado. Antes de mexer, o SuperPack guarda um backup do arquivo, e o Desfazer volta ao que era. Feche o jogo antes de aplicar.",
            Location = new Point(24, 48), Size = new Size(900, 42),
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface,
        };
        _head.Controls.Add(_title);
        _head.Controls.Add(_desc);
        Controls.Add(_head);

        // Cards are built in the order of TechGames.All, and LayoutAll stacks them in that same
        // order.
        foreach (var game in TechGames.All)
            BuildCard(game);

        Resize += (_, _) => LayoutAll();
        // The first plan load is deferred until the view is actually shown, and it is
        // fire-and-forget. Once _ready is true, showing the view again does not reload.
        VisibleChanged += (_, _) => { if (Visible && !_ready) _ = RefreshAsync(); };
        LayoutAll();
        // This covers a view that is already visible when it is constructed, since VisibleChanged
        // would not fire for it.
        if (Visible) _ = RefreshAsync();
    }

    #region Acesso para a revisão visual

    public IReadOnlyList<string> GameIds => _cards.Select(c => c.Game.Id).ToList();
    /// <summary>
    /// Uses LINQ First, so an unknown game id throws InvalidOperationException instead of returning
    /// null. Every public accessor below inherits that behavior.
    /// </summary>
    private Card Of(string gameId) => _cards.First(c => c.Game.Id == gameId);

    /// <summary>Linha de um grupo de um jogo — para o gate medir alinhamento e estado.</summary>
    public UtilCheckRow RowOf(string gameId, string groupId)
        => Of(gameId).Rows[groupId];

    /// <summary>Ids dos grupos montados para um jogo.</summary>
    public IReadOnlyCollection<string> GroupIds(string gameId) => Of(gameId).Rows.Keys;
    public ModernButton ApplyButton(string gameId) => Of(gameId).Apply;
    public ModernButton UndoButton(string gameId) => Of(gameId).Undo;
    public ModernButton ShortcutButton(string gameId) => Of(gameId).Shortcut;
    public ModernButton ShortcutRemoveButton(string gameId) => Of(gameId).ShortcutRemove;
    public string NoticeOf(string gameId) => Of(gameId).Notice.Text;
    public string StatusOf(string gameId) => Of(gameId).Status.Text;
    public TechGamePlan? PlanOf(string gameId) => Of(gameId).Plan;
    /// <summary>
    /// Returns the tooltip text built in BuildCard: the group description, a blank line, then one
    /// bullet per change label.
    /// </summary>
    public string TipOf(string gameId, string groupId) => _tip.GetToolTip(Of(gameId).Rows[groupId]);

    #endregion

    #region Construção dos cards

    private void BuildCard(TechGame game)
    {
        var c = new Card { Game = game };
        // When the factory returns null, Presets stays null. That card gets no group rows,
        // RefreshAsync, ApplyAsync and UndoAsync skip it, and its Status keeps the "searching"
        // text.
        var service = TechGames.ServiceFactory(game.Id);
        c.Presets = service == null ? null : new TechGamePresets(service);

        c.Panel = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "tech-games-card-" + game.Id };
        c.Title = new Label { Text = game.Title, AutoSize = true, ForeColor = Theme.Accent, Font = new Font(Theme.Family, 11f, FontStyle.Bold), BackColor = Theme.Surface, Location = new Point(24, 16) };
        c.Desc = new Label { Text = game.Description, ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface };
        // This placeholder stays until ShowPlan replaces it with the plan result.
        c.Status = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "tech-games-status-" + game.Id, Text = "Procurando o arquivo do jogo…" };
        c.Panel.Controls.Add(c.Title);
        c.Panel.Controls.Add(c.Desc);
        c.Panel.Controls.Add(c.Status);

        if (c.Presets != null)
        {
            foreach (var group in c.Presets.Groups)
            {
                var row = new UtilCheckRow
                {
                    Title = group.Title,
                    Checked = group.DefaultOn,
                    Name = "tech-games-" + game.Id + "-" + group.Id,
                    BackColor = Theme.Surface,
                };
                // Toggling a row recomputes the pending count and button state immediately,
                // without rereading the game files.
                row.CheckedChanged += (_, _) => UpdateButtons(c);
                _tip.SetToolTip(row, group.Description + "\n\n" + string.Join("\n", group.Changes.Select(ch => "• " + ch.Label)));
                c.Rows[group.Id] = row;
                c.Panel.Controls.Add(row);
            }
        }

        // Apply, Undo and ShortcutRemove start disabled until the first UpdateButtons call has a
        // plan or shortcut state to judge from.
        c.Apply = new ModernButton
        {
            Text = "Aplicar preset",
            Name = "tech-games-apply-" + game.Id,
            Radius = 12,
            Size = new Size(210, 44),
            Cursor = Cursors.Hand,
            Enabled = false,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent,
        };
        c.Undo = new ModernButton
        {
            Text = "Desfazer",
            Name = "tech-games-undo-" + game.Id,
            Radius = 12,
            Size = new Size(150, 44),
            Cursor = Cursors.Hand,
            Enabled = false,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };

        // ---- Plano B: atalho na área de trabalho ------------------------------------------
        // Para o cliente que ainda não instalou o jogo, ou quando o jogo está em outro disco:
        // depois de instalar, abrir uma vez e fechar o jogo, o cliente clica no atalho e o
        // preset é aplicado, sem o SuperPack e sem conta.
        c.ShortInfo = new Label
        {
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface,
            Name = "tech-games-shortinfo-" + game.Id,
            Text = "O cliente ainda não instalou o jogo, ou ele está em outro disco? Coloque um atalho na área de trabalho do PC: depois de instalar o jogo, abrir uma vez e fechar, o cliente clica no atalho e o preset é aplicado. Funciona sem o SuperPack e sem conta, e vale para qualquer disco onde o jogo esteja.",
        };
        // Shortcut starts enabled, so PutShortcut itself must reject an empty selection.
        c.Shortcut = new ModernButton
        {
            Text = "Colocar atalho na área de trabalho",
            Name = "tech-games-shortcut-" + game.Id,
            Radius = 12,
            Size = new Size(300, 40),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };
        c.ShortcutRemove = new ModernButton
        {
            Text = "Remover atalho",
            Name = "tech-games-shortcut-remove-" + game.Id,
            Radius = 12,
            Size = new Size(170, 40),
            Cursor = Cursors.Hand,
            Enabled = false,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };
        c.Shortcut.Click += (_, _) => PutShortcut(game.Id);
        c.ShortcutRemove.Click += (_, _) => RemoveShortcut(game.Id);
        c.Panel.Controls.Add(c.ShortInfo);
        c.Panel.Controls.Add(c.Shortcut);
        c.Panel.Controls.Add(c.ShortcutRemove);

        c.Notice = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "tech-games-notice-" + game.Id, Text = "" };

        // Click handlers are async void lambdas. Exceptions from the preset work are caught inside
        // ApplyAsync and UndoAsync and shown in Notice.
        c.Apply.Click += async (_, _) => await ApplyAsync(game.Id);
        c.Undo.Click += async (_, _) => await UndoAsync(game.Id);
        c.Panel.Controls.Add(c.Apply);
        c.Panel.Controls.Add(c.Undo);
        c.Panel.Controls.Add(c.Notice);

        _cards.Add(c);
        Controls.Add(c.Panel);
    }

    #endregion

    #region Busca do que cada jogo pede (o de disco roda em background)

    /// <summary>True depois da primeira fotografia dos jogos. Usado pela revisão visual.</summary>
    private bool _ready;
    /// <summary>
    /// Becomes true only after a full pass over the cards completes. A pass that stops early
    /// because the control was disposed leaves it false.
    /// </summary>
    public bool Ready => _ready;

    public async Task RefreshAsync()
    {
        // Iterates over a snapshot of the card list so the loop is unaffected if the list changes
        // while a plan is awaited.
        foreach (var c in _cards.ToList())
        {
            // A busy card is skipped so that a refresh running during apply or undo does not
            // overwrite its state mid-operation.
            if (c.Busy || c.Presets == null) continue;
            TechGamePlan plan;
            // The plan is read on the thread pool only when Async is on and a window handle
            // exists. Without a handle, Invoke cannot marshal back, so the work runs inline.
            if (Async && IsHandleCreated)
                plan = await Task.Run(c.Presets.Plan);
            else
                plan = c.Presets.Plan();
            // After the await the control may have been closed. Stopping here avoids touching
            // disposed labels and leaves _ready false.
            if (IsDisposed) return;
            // OnUiThread runs the update directly if already on the UI thread, or marshals it
            // otherwise, so either kind of continuation is handled.
            OnUiThread(() =>
            {
                c.Plan = plan;
                ShowPlan(c);
                UpdateButtons(c);
                LayoutAll();
            });
        }
        _ready = true;
    }

    /// <summary>
    /// Turns the card's plan into text: a warning with MissingHint when the game files were not
    /// found, otherwise a file count on Status and one verdict per row.
    /// </summary>
    private void ShowPlan(Card c)
    {
        if (c.Plan is null) return;
        if (!c.Plan.Found)
        {
            c.Status.Text = c.Plan.MissingHint;
            c.Status.ForeColor = Theme.StatusWarning;
            // When nothing is found, each row's old verdict is cleared so stale counts from an
            // earlier refresh do not remain.
            foreach (var r in c.Rows.Values) r.SetStatus("", Theme.TextMuted);
            return;
        }

        c.Status.Text = c.Plan.Sets == 1
            ? "Achei 1 arquivo de configuração do jogo."
            : $"Achei {c.Plan.Sets} arquivos de configuração do jogo.";
        c.Status.ForeColor = Theme.TextMuted;

        foreach (var kv in c.Rows)
        {
            var todo = c.Plan.ToDo.TryGetValue(kv.Key, out var t) ? t : 0;
            var ok = c.Plan.AlreadyOk.TryGetValue(kv.Key, out var o) ? o : 0;
            if (todo == 0 && ok > 0)
                kv.Value.SetStatus("Já aplicado", Theme.StatusOk);
            else if (todo == 0)
                kv.Value.SetStatus("Nada a mudar neste jogo", Theme.TextMuted);
            else
                kv.Value.SetStatus($"{todo} ajuste" + (todo == 1 ? " a mudar" : "s a mudar"), Theme.TextMuted);
        }
    }

    #endregion

    #region Aplicar & desfazer

    /// <summary>
    /// Sums the plan's pending-change counts over checked rows only. For example, checked rows with
    /// 2 and 3 pending and an unchecked row with 4 give 5. The result is 0 while no plan has
    /// loaded.
    /// </summary>
    private static int PendingChecked(Card c)
        => c.Plan is null
            ? 0
            : c.Rows.Where(kv => kv.Value.Checked)
                 .Sum(kv => c.Plan.ToDo.TryGetValue(kv.Key, out var n) ? n : 0);

    /// <summary>
    /// Recomputes every button of one card. It is called after each plan load, each checkbox
    /// toggle, each shortcut action and at the start and end of apply or undo.
    /// </summary>
    private void UpdateButtons(Card c)
    {
        var pend = PendingChecked(c);
        c.Apply.Text = pend > 0 ? $"Aplicar preset ({pend})" : "Aplicar preset";
        // Apply needs a found configuration file and at least one pending change among the checked
        // groups. With a result of 5 the label reads "Aplicar preset (5)".
        c.Apply.Enabled = !c.Busy && c.Plan is { Found: true } && pend > 0;
        // Undo depends only on the plan's CanUndo, not on which rows are checked.
        c.Undo.Enabled = !c.Busy && c.Plan is { CanUndo: true };
        foreach (var r in c.Rows.Values) r.Enabled = !c.Busy;

        // Shortcut existence is queried afresh on every call, including each checkbox toggle, so
        // the buttons follow changes made outside the app.
        var hasLink = new TechGameShortcut().Exists(c.Game);
        c.Shortcut.Text = hasLink ? "Atualizar o atalho na área de trabalho" : "Colocar atalho na área de trabalho";
        // The shortcut does not depend on the plan being found, so it can be placed for a game
        // that is not installed yet.
        c.Shortcut.Enabled = !c.Busy && c.Rows.Values.Any(r => r.Checked);
        c.ShortcutRemove.Enabled = !c.Busy && hasLink;
    }

    /// <summary>
    /// Coloca o atalho na área de trabalho de todos os usuários do PC, marcando
    /// os grupos escolhidos na tela. Trabalho pequeno e local: roda na thread da UI mesmo.
    /// </summary>
    private void PutShortcut(string gameId)
    {
        var c = Of(gameId);
        if (c.Busy) return;
        // Only checked group ids are passed to Create, so the shortcut applies exactly the groups
        // marked at this moment.
        var ids = c.Rows.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
        if (ids.Count == 0)
        {
            SetNotice(c, "Marque pelo menos um grupo de ajustes para o atalho aplicar.", warn: true);
            LayoutAll();
            return;
        }
        var ok = new TechGameShortcut().Create(c.Game, ids, out var detail);
        // The link file name is shown without its .lnk extension. On failure the detail text from
        // TechGameShortcut is appended.
        SetNotice(c, ok
            ? "Pronto! O atalho \"" + TechGameShortcut.LinkName(c.Game).Replace(".lnk", "")
              + "\" está na área de trabalho de todos os usuários deste PC, com os "
              + ids.Count + (ids.Count == 1 ? " grupo marcado" : " grupos marcados")
              + ". Avise o cliente: depois de instalar o jogo, abrir uma vez e fechar, é só clicar nele."
            : "Não consegui criar o atalho: " + detail, warn: !ok, success: ok);
        // The button label switches to "Atualizar" once the shortcut exists, and Remove becomes
        // enabled.
        UpdateButtons(c);
        LayoutAll();
    }

    private void RemoveShortcut(string gameId)
    {
        var c = Of(gameId);
        if (c.Busy) return;
        var ok = new TechGameShortcut().Remove(c.Game, out var detail);
        SetNotice(c, ok ? "O atalho foi removido da área de trabalho." : "Não consegui remover o atalho: " + detail,
            warn: !ok, success: ok);
        UpdateButtons(c);
        LayoutAll();
    }

    public async Task ApplyAsync(string gameId)
    {
        var c = Of(gameId);
        // Busy guards against a second click starting overlapping work on the same card's files.
        if (c.Busy || c.Presets == null) return;
        var ids = c.Rows.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
        if (ids.Count == 0)
        {
            SetNotice(c, "Marque pelo menos um grupo de ajustes.", warn: true);
            return;
        }

        // Busy is set before the work starts so UpdateButtons disables the buttons and rows.
        // LayoutAll is needed because the notice text height changed.
        c.Busy = true; UpdateButtons(c); SetNotice(c, "Aplicando…"); LayoutAll();
        TechGameReport? rep = null;
        Exception? failure = null;
        try
        {
            // Same threading rule as RefreshAsync. Any exception from Apply is kept in failure and
            // reported in Notice instead of escaping the async void click handler.
            rep = Async && IsHandleCreated
                ? await Task.Run(() => c.Presets.Apply(ids))
                : c.Presets.Apply(ids);
        }
        catch (Exception ex) { failure = ex; }
        OnUiThread(() =>
        {
            // Busy must be cleared before the RefreshAsync below, or RefreshAsync would skip this
            // card and leave the old plan and disabled buttons in place.
            c.Busy = false;
            // Messages are checked in priority order: exception, then report errors, then zero
            // changes, then success. A success message names the file count only when more than
            // one file was changed.
            if (failure != null) SetNotice(c, "Falhou: " + failure.Message, warn: true);
            else if (!rep!.Ok) SetNotice(c, string.Join(" ", rep.Errors), warn: true);
            else if (rep.Changed == 0) SetNotice(c, "Nada novo para aplicar: o jogo já estava assim.", success: true);
            else SetNotice(c, $"Pronto! {rep.Changed} " + (rep.Changed == 1 ? "ajuste aplicado" : "ajustes aplicados")
                + (rep.Sets > 1 ? $" em {rep.Sets} arquivos" : "") + ". Fica gravado no jogo mesmo com o SuperPack fechado.", success: true);
            LayoutAll();
        });
        // Reloads the plan so row verdicts, the pending count and Undo availability match the
        // files after the apply.
        await RefreshAsync();
    }

    public async Task UndoAsync(string gameId)
    {
        var c = Of(gameId);
        if (c.Busy || c.Presets == null) return;
        // Declining the confirmation returns before Busy is touched, so the card is left exactly
        // as it was.
        if (!Confirm("Voltar o arquivo de configuração do " + c.Game.Title + " ao que era antes do último preset aplicado?"))
            return;

        c.Busy = true; UpdateButtons(c); SetNotice(c, "Desfazendo…"); LayoutAll();
        TechGameReport? rep = null;
        Exception? failure = null;
        try
        {
            rep = Async && IsHandleCreated
                ? await Task.Run(c.Presets.Undo)
                : c.Presets.Undo();
        }
        catch (Exception ex) { failure = ex; }
        OnUiThread(() =>
        {
            c.Busy = false;
            if (failure != null) SetNotice(c, "Falhou: " + failure.Message, warn: true);
            else if (!rep!.Ok) SetNotice(c, string.Join(" ", rep.Errors), warn: true);
            else SetNotice(c, "Pronto! O arquivo do jogo voltou ao que era antes do preset.", success: true);
            LayoutAll();
        });
        // After an undo, the refresh shows the restored pending counts and whatever CanUndo the
        // plan now reports.
        await RefreshAsync();
    }

    private static void SetNotice(Card c, string text, bool warn = false, bool success = false)
    {
        c.Notice.Text = text;
        // Success takes precedence over warn when both flags are set. With neither flag set, the
        // text uses the muted color.
        c.Notice.ForeColor = success ? Theme.StatusOk : warn ? Theme.StatusWarning : Theme.TextMuted;
    }

    #endregion

    /// <summary>
    /// Runs a UI update on the control's thread. If Invoke throws InvalidOperationException, for
    /// example because the handle is gone, the update is dropped silently.
    /// </summary>
    private void OnUiThread(Action a)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { Invoke(a); } catch (InvalidOperationException) { }
        }
        else a();
    }

    /// <summary>
    /// Measures wrapped text height at the given width with a floor of 100 px. A height of 0 leaves
    /// the height unbounded. Empty text measures as 0, which LayoutAll uses to collapse an empty
    /// notice.
    /// </summary>
    private static int TextHeight(string text, Font f, int width)
        => string.IsNullOrEmpty(text)
            ? 0
            : TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

    private void LayoutAll()
    {
        // The scrollbar width is always reserved and the width is floored at 600. For example, a
        // client width of 1000, padding of 64 and a 17 px scrollbar give 919.
        int width = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 600);
        // AutoScrollPosition is negative when scrolled down. Adding it places children in scrolled
        // coordinates, and the offset is subtracted again for the scroll extent.
        var scroll = AutoScrollPosition;
        int left = Padding.Left + scroll.X;
        int y = Padding.Top + scroll.Y;

        _desc.Width = width - 48;
        int descH = TextHeight(_desc.Text, BodyFont, width - 48);
        _desc.Height = descH + 2;
        // The header height is the description top (48) plus its measured height plus an 18 px
        // bottom margin.
        int headH = 48 + descH + 18;
        _head.SetBounds(left, y, width, headH);
        y += headH + 12;

        foreach (var c in _cards)
        {
            // Card content starts at 48 px, below the title label placed at 16.
            int cy = 48;
            int descHeight = TextHeight(c.Desc.Text, BodyFont, width - 48);
            c.Desc.SetBounds(24, cy, width - 48, descHeight + 2);
            cy += descHeight + 12;
            int statusHeight = TextHeight(c.Status.Text, CapFont, width - 48);
            c.Status.SetBounds(24, cy, width - 48, statusHeight + 2);
            cy += statusHeight + 12;

            foreach (var row in c.Rows.Values)
            {
                // Rows are 32 px tall on a 34 px stride and never wider than 620 px.
                row.SetBounds(24, cy, Math.Min(width - 48, 620), 32);
                cy += 34;
            }

            cy += 8;
            c.Apply.Location = new Point(24, cy);
            c.Undo.Location = new Point(24 + c.Apply.Width + 12, cy);
            // 44 px of button height plus 16 px of gap.
            cy += 60;

            int infoHeight = TextHeight(c.ShortInfo.Text, BodyFont, width - 48);
            c.ShortInfo.SetBounds(24, cy, width - 48, infoHeight + 2);
            cy += infoHeight + 10;
            c.Shortcut.Location = new Point(24, cy);
            c.ShortcutRemove.Location = new Point(24 + c.Shortcut.Width + 12, cy);
            // 40 px of button height plus 14 px of gap.
            cy += 54;

            int noticeHeight = TextHeight(c.Notice.Text, CapFont, width - 48);
            c.Notice.SetBounds(24, cy, width - 48, noticeHeight + 2);
            // An empty notice adds no height, so a card without a message does not carry a blank
            // strip.
            cy += noticeHeight == 0 ? 0 : noticeHeight + 10;
            int cardH = cy + 8;
            c.Panel.SetBounds(left, y, width, cardH);
            y += cardH + 12;
        }

        y += Padding.Bottom;
        // This is total content height independent of scroll. For example, when scrolled down 200,
        // scroll.Y is -200 and adding it back yields the unscrolled extent.
        AutoScrollMinSize = new Size(0, y - scroll.Y);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the per-instance tooltip is disposed. The static fonts below are shared by every
        // instance and outlive the view.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    private static readonly Font HeadFont = new(Theme.Family, 14f, FontStyle.Bold);
    private static readonly Font BodyFont = new(Theme.Family, 9.5f);
    private static readonly Font CapFont = new(Theme.Family, 9.5f, FontStyle.Bold);

    // false faz o trabalho rodar na thread da UI e o teste pode checar o
    // resultado na mesma linha. Em produção fica true.
    public static bool Async = true;

    /// <summary>
    /// Holds one game's controls and state. Game and the controls are assigned in BuildCard right
    /// after construction.
    /// </summary>
    private sealed class Card
    {
        public TechGame Game = null!;
        public TechGamePresets? Presets;
        public RoundedPanel Panel = null!;
        public Label Title = null!, Desc = null!, Status = null!, Notice = null!;
        public ModernButton Apply = null!, Undo = null!;
        public ModernButton Shortcut = null!, ShortcutRemove = null!;
        public Label ShortInfo = null!;
        /// <summary>
        /// Null until the first RefreshAsync for this card finishes, and replaced on each later
        /// refresh.
        /// </summary>
        public TechGamePlan? Plan;
        /// <summary>
        /// True while apply or undo runs. It disables the card's inputs and makes RefreshAsync,
        /// PutShortcut and RemoveShortcut leave the card alone.
        /// </summary>
        public bool Busy;
        public Dictionary<string, UtilCheckRow> Rows = new();
        public Dictionary<string, Label> RowNotes = new();
    }
}
