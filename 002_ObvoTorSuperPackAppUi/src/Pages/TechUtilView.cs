/*
 * Builds a page of check rows, one per TechUtil item and grouped by section, and lets the user
 * apply the checked items to this PC or undo the last applied record. When the view becomes
 * visible, RefreshPlanAsync asks the runner for a plan covering every row id and whether a last
 * record exists. ShowPlan then writes each row's status, and the apply button and summary are
 * recalculated from that plan. ApplyAsync and UndoAsync set the shared _busy flag through SetBusy,
 * which disables the controls. They run the runner on a worker thread when Async is set and a
 * handle exists, bring the result back through OnUiThread, and then refresh the plan. LayoutAll
 * positions every control by hand and runs on each resize and whenever notice or detail text
 * changes.
 */
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Technician;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Tela do SOLRITRA UTIL do SuperPack. Marque o que quer aplicar: um titulo mostra
/// o nome do ajuste e a descricao aparece ao passar o mouse por cima dele.
/// Carregar a tela so olha o PC e mostra o que falta, sem aplicar nada sozinho.
/// </summary>
public sealed class TechUtilView : UserControl
{
    /// <summary>
    /// Static fonts are shared by every instance. TextHeight measures with the same fonts, so
    /// measured heights match how the labels render.
    /// </summary>
    private static readonly Font HeadFont = new(Theme.Family, 14F, FontStyle.Bold);
    private static readonly Font BodyFont = new(Theme.Family, 9.5F);
    private static readonly Font CapFont = new(Theme.Family, 9.5F, FontStyle.Bold);
    private static readonly Font SecFont = new(Theme.Family, 11F, FontStyle.Bold);

    /// <summary>Pergunta antes de desfazer.</summary>
    public Func<string, bool> Confirm { get; set; }

    /// <summary>
    /// Read-only accessors that expose state and inner controls, so callers can inspect the view or
    /// click its buttons directly.
    /// </summary>
    public bool Busy => _busy;
    public bool PlanReady => _planReady;
    public TechOptPlan? Plan => _plan;
    public ModernButton SelectAllButton => _selectAll;
    public ModernButton SelectNoneButton => _selectNone;
    public ModernButton DefaultsButton => _defaults;
    public ModernButton ApplyButton => _apply;
    public ModernButton UndoButton => _undo;
    public UtilCheckRow RestoreRow => _restore;
    public string NoticeText => _notice.Text;
    public string DetailsText => _details.Text;
    public string SummaryText => _summary.Text;

    /// <summary>As linhas da tela, indexadas pelo id do item (<see cref="TechUtil"/>).</summary>
    public IReadOnlyDictionary<string, UtilCheckRow> Rows => _rows;
    /// <summary>
    /// Uses the dictionary indexer, so an id that has no row throws KeyNotFoundException.
    /// </summary>
    public UtilCheckRow RowOf(string id) => _rows[id];
    /// <summary>A descricao que aparece ao passar o mouse no item.</summary>
    public string TipOf(string id) => _tip.GetToolTip(_rows[id]);
    /// <summary>
    /// Counts only the item rows in _rows, so the restore-point row never affects this number.
    /// </summary>
    public int CheckedCount => _rows.Values.Count(r => r.Checked);

    /// <summary>
    /// Created once in the constructor, then used for planning, applying, undoing and reading the
    /// last record.
    /// </summary>
    private readonly TechOptRunner _runner;
    private readonly RoundedPanel _head;
    private readonly Label _title;
    private readonly Label _desc;
    private readonly Label _summary;
    private readonly ModernButton _selectAll;
    private readonly ModernButton _selectNone;
    private readonly ModernButton _defaults;
    /// <summary>
    /// Keeps each section name with its panel, so LayoutAll can lay the panels out again in
    /// TechUtil section order.
    /// </summary>
    private readonly List<(string Section, RoundedPanel Panel, Label Caption)> _sections = new();
    /// <summary>
    /// Keyed by item id; its keys are the ids sent to Plan and ApplyAsync.
    /// </summary>
    private readonly Dictionary<string, UtilCheckRow> _rows = new();
    private readonly RoundedPanel _actions;
    private readonly UtilCheckRow _restore;
    private readonly ModernButton _apply;
    private readonly ModernButton _undo;
    private readonly Label _notice;
    private readonly Label _details;
    /// <summary>
    /// Delays are in milliseconds: a tip stays up for 20 s, appears after 400 ms and switches
    /// between rows after 100 ms.
    /// </summary>
    private readonly ToolTip _tip = new()
    {
        AutoPopDelay = 20000,
        InitialDelay = 400,
        ReshowDelay = 100
    };

    /// <summary>
    /// _plan holds the last completed plan. _planReady is true only from the end of a refresh until
    /// the next refresh starts. _busy is true while an apply or undo runs.
    /// </summary>
    private TechOptPlan? _plan;
    private bool _busy;
    private bool _planReady;

    public TechUtilView()
    {
        // RunnerFactory is read here, so replacing it only affects views built afterwards.
        _runner = RunnerFactory();
        // The default confirmation makes No (Button2) the default button and returns true only
        // when the user chooses Yes.
        Confirm = text => AppDialog.Show(this, text, "SOLRITRA UTIL",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        _head = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Name = "tech-util-head" };
        _title = new Label { Text = "SOLRITRA UTIL", AutoSize = true, ForeColor = Theme.Text, Font = HeadFont,
            BackColor = Theme.Surface, Location = new Point(24, 16) };
        _desc = new Label
        {
            Text = "Marque o que quer aplicar neste PC e aplique tudo de uma vez. "
                 + "Antes de aplicar, o SuperPack cria um ponto de restauração, e dá para desfazer tudo. "
                 + "Passe o mouse num item para ver o que ele faz. "
                 + "Já vem marcado o conjunto que você aplica sempre (botão Padrão).",
            Location = new Point(24, 48), Size = new Size(900, 42),
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface
        };
        _summary = new Label
        {
            Location = new Point(24, 98), Size = new Size(900, 24), ForeColor = Theme.TextMuted,
            Font = CapFont, BackColor = Theme.Surface, Name = "tech-util-summary",
            Text = "Verificando este PC…"
        };
        // These three buttons get their positions in LayoutAll, which right-aligns them inside the
        // header.
        _selectAll = SmallButton("Marcar todos", "tech-util-all", 130);
        _selectNone = SmallButton("Desmarcar todos", "tech-util-none", 150);
        _defaults = SmallButton("Padrão", "tech-util-default", 90);
        // Setting Checked raises CheckedChanged on each row, so the apply text and summary are
        // recalculated once per changed row.
        _selectAll.Click += (_, _) => SetAll(_ => true);
        _selectNone.Click += (_, _) => SetAll(_ => false);
        // Resets each row to its item's DefaultOn value; an id whose item lookup returns null ends
        // up unchecked.
        _defaults.Click += (_, _) => SetAll(id => TechUtil.Item(id)?.DefaultOn ?? false);
        foreach (var c in new Control[] { _title, _desc, _summary, _selectAll, _selectNone, _defaults })
            _head.Controls.Add(c);
        Controls.Add(_head);

        // One panel per entry in TechUtil.Sections. An item is placed in a section only if its
        // Section is equal to that entry.
        foreach (var section in TechUtil.Sections)
        {
            var panel = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
                Name = "tech-util-section-" + section };
            var caption = new Label { Text = section, AutoSize = true, ForeColor = Theme.Accent, Font = SecFont,
                BackColor = Theme.Surface, Location = new Point(24, 16) };
            panel.Controls.Add(caption);
            foreach (var item in TechUtil.Items.Where(i => i.Section == section))
            {
                // Rows start checked according to DefaultOn, which is the same state the Padrão
                // button restores.
                var row = new UtilCheckRow { Title = item.Title, Checked = item.DefaultOn,
                    Name = "tech-util-" + item.Id, BackColor = Theme.Surface };
                // UpdateSummary returns without doing anything until a plan is ready, so toggling
                // a row before the first refresh only changes the apply button.
                row.CheckedChanged += (_, _) => { UpdateApplyText(); UpdateSummary(); };
                // This is only the base tip; ShowPlan replaces it with the description plus any
                // blocked reasons.
                _tip.SetToolTip(row, TechUtil.DescriptionOf(item));
                _rows[item.Id] = row;
                panel.Controls.Add(row);
            }
            _sections.Add((section, panel, caption));
            Controls.Add(panel);
        }

        _actions = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Name = "tech-util-actions" };
        // The restore row is not in _rows, so the select-all, select-none and Padrão buttons never
        // change it. It starts checked.
        _restore = new UtilCheckRow
        {
            Title = "Criar um ponto de restauração antes de aplicar (recomendado)",
            Checked = true, Name = "tech-util-restore", BackColor = Theme.Surface
        };
        // Starts disabled; UpdateApplyText enables it only after a plan exists and something
        // checked is still pending.
        _apply = new ModernButton
        {
            Text = "Aplicar selecionados", Name = "tech-util-apply", Radius = 12,
            Size = new Size(260, 48), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10.5F, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent, Enabled = false
        };
        // Starts disabled; RefreshPlanAsync enables it only when the runner reports a last record.
        _undo = new ModernButton
        {
            Text = "Desfazer tudo", Name = "tech-util-undo", Radius = 12, Size = new Size(190, 48),
            Cursor = Cursors.Hand, Enabled = false,
            Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
            FillColor = Theme.ButtonFill, HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border, ForeColor = Theme.Text
        };
        _notice = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Font = CapFont,
            BackColor = Theme.Surface, Name = "tech-util-notice", Text = "" };
        _details = new Label { AutoSize = false, ForeColor = Theme.StatusDanger, Font = BodyFont,
            BackColor = Theme.Surface, Name = "tech-util-details", Text = "" };
        _apply.Click += async (_, _) => await ApplyAsync();
        _undo.Click += async (_, _) => await UndoAsync();
        foreach (var c in new Control[] { _restore, _apply, _undo, _notice, _details })
            _actions.Controls.Add(c);
        Controls.Add(_actions);

        Resize += (_, _) => LayoutAll();
        // Queries the PC only while no plan is ready and nothing is running. Once a plan exists,
        // showing the view again does not query the PC again.
        VisibleChanged += (_, _) =>
        {
            if (Visible && !_planReady && !_busy) _ = RefreshPlanAsync();
        };
        // Lays out the controls before any plan arrives, so the page shows its "checking" summary
        // straight away.
        LayoutAll();
        // Quem abre a tela ja monta com ela visivel, e ai ninguem dispara o
        // VisibleChanged: consulta o PC na hora.
        if (Visible) _ = RefreshPlanAsync();
    }

    /// <summary>
    /// Builds a 32 px tall header button with the given width and the neutral button colors.
    /// </summary>
    private static ModernButton SmallButton(string text, string name, int width) => new()
    {
        Text = text, Name = name, Radius = 10, Size = new Size(width, 32), Cursor = Cursors.Hand,
        Font = new Font(Theme.Family, 9F, FontStyle.Bold),
        FillColor = Theme.ButtonFill, HoverColor = Theme.ButtonHover,
        BorderColor = Theme.Border, ForeColor = Theme.Text
    };

    private void SetAll(Func<string, bool> want)
    {
        // The callback receives the row's item id, so each row can get a different state.
        foreach (var kv in _rows) kv.Value.Checked = want(kv.Key);
    }

    /// <summary>
    /// Lazy query; ApplyAsync turns it into a list before going busy, so the ids it sends are fixed
    /// at that moment.
    /// </summary>
    private IEnumerable<string> SelectedIds()
        => _rows.Where(kv => kv.Value.Checked).Select(kv => kv.Key);

    /// <summary>
    /// Le o que ja foi aplicado neste PC. So consulta e nunca aplica nada.
    /// </summary>
    public async Task RefreshPlanAsync()
    {
        // A refresh requested during apply or undo is dropped; both of those methods refresh again
        // after clearing the busy flag.
        if (_busy) return;
        _planReady = false;
        _apply.Enabled = false;
        _summary.Text = "Verificando este PC…";
        _summary.ForeColor = Theme.TextMuted;
        // Plans every row, not just the checked ones, so every row gets a status.
        var all = _rows.Keys.ToArray();
        TechOptPlan plan;
        bool hasRecord;
        // With Async off or no window handle, the plan and record check run synchronously on the
        // calling thread.
        if (Async && IsHandleCreated)
        {
            (plan, hasRecord) = await Task.Run(() => (_runner.Plan(all), _runner.LastRecord() != null));
        }
        else
        {
            plan = _runner.Plan(all);
            hasRecord = _runner.LastRecord() != null;
        }
        // The view can be closed during the await; this avoids touching disposed controls.
        if (IsDisposed) return;
        OnUiThread(() =>
        {
            _plan = plan;
            _planReady = true;
            ShowPlan();
            // Undo is re-enabled only here, based on whether a record exists.
            _undo.Enabled = hasRecord;
            UpdateApplyText();
            UpdateSummary();
        });
    }

    private void ShowPlan()
    {
        if (_plan == null) return;
        foreach (var kv in _rows)
        {
            // Rows with no verdict in the plan keep their previous status and tip.
            var verdict = _plan.Of(kv.Key);
            if (verdict == null) continue;
            // The tip is rebuilt from the base description each time, so blocked reasons do not
            // pile up across refreshes.
            var tip = TechUtil.DescriptionOf(TechUtil.Item(kv.Key));
            if (verdict.ToDo == 0 && verdict.AlreadyDone == 0 && verdict.Blocked.Count > 0)
            {
                kv.Value.SetStatus("Não se aplica a este PC", Theme.TextMuted);
                // Uses the second element of each blocked entry as its reason; duplicates are
                // dropped and the rest are joined with spaces.
                tip += "\n\nNão se aplica: " + string.Join(" ", verdict.Blocked.Select(b => b.Item2).Distinct());
            }
            else if (verdict.ToDo == 0)
            {
                kv.Value.SetStatus("Já aplicado", Theme.StatusOk);
            }
            else if (verdict.AlreadyDone > 0)
            {
                kv.Value.SetStatus($"{verdict.AlreadyDone} de {verdict.Total} aplicados", Theme.TextMuted);
            }
            else
            {
                kv.Value.SetStatus("", Theme.TextMuted);
            }
            _tip.SetToolTip(kv.Value, tip);
        }
    }

    /// <summary>Quantos ajustes ainda faltam dos marcados.</summary>
    private int PendingChecked() => _plan == null ? 0 : _plan.Items
        .Where(verdict => _rows.TryGetValue(verdict.Group.Id, out var row) && row.Checked)
        .Sum(verdict => verdict.ToDo);

    private void UpdateApplyText()
    {
        int pending = PendingChecked();
        _apply.Text = pending > 0 ? $"Aplicar selecionados ({pending})" : "Aplicar selecionados";
        _apply.Enabled = _planReady && !_busy && pending > 0;
    }

    /// <summary>
    /// Example: one checked item with nothing pending gives "1 item marcado: tudo já está aplicado
    /// neste PC." in the OK color. Pending work uses the normal text color, and no checked items
    /// uses the muted color.
    /// </summary>
    private void UpdateSummary()
    {
        if (!_planReady) return;
        int checkedCount = CheckedCount;
        int pending = PendingChecked();
        _summary.Text = checkedCount == 0
            ? "Nenhum item marcado."
            : $"{checkedCount} {(checkedCount == 1 ? "item marcado" : "itens marcados")}"
              + (pending == 0 ? ": tudo já está aplicado neste PC."
                              : $"; faltam {pending} para aplicar neste PC.");
        _summary.ForeColor = checkedCount == 0 ? Theme.TextMuted
            : pending == 0 ? Theme.StatusOk : Theme.Text;
    }

    public async Task ApplyAsync()
    {
        // Needs a finished plan and no running operation; otherwise the click is ignored.
        if (_busy || !_planReady) return;
        var ids = SelectedIds().ToList();
        if (ids.Count == 0)
        {
            SetNotice("Marque pelo menos um item.", warn: true);
            return;
        }
        // Read before SetBusy disables the row, and reused afterwards to word the final notice.
        bool withPoint = _restore.Checked;
        SetBusy(true);
        _details.Text = "";
        SetNotice(withPoint ? "Criando o ponto de restauração…" : "Aplicando…", warn: false);
        // The notice text changed its height, so the actions panel has to be laid out again.
        LayoutAll();
        TechOptResult? result = null;
        Exception? failure = null;
        try
        {
            // The runner may call this from a worker thread. BeginInvoke queues the update without
            // waiting, and the _busy check drops messages that arrive after the final notice. The
            // empty catch covers the handle being destroyed between the check and the call.
            Action<string> progress = text =>
            {
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(() => { if (_busy) { SetNotice(text, warn: false); LayoutAll(); } });
                }
                catch { }
            };
            // On the worker thread the runner's task is waited on synchronously; otherwise it is
            // awaited directly. No cancellation token is passed.
            if (Async && IsHandleCreated)
                result = await Task.Run(() => _runner.ApplyAsync(ids, withPoint, RestorePoint, progress, default)
                    .GetAwaiter().GetResult());
            else
                result = await _runner.ApplyAsync(ids, withPoint, RestorePoint, progress, default);
        }
        catch (Exception ex) { failure = ex; }

        OnUiThread(() =>
        {
            // Leaving the busy state first re-enables the controls and recalculates the apply
            // button before the notice is set.
            SetBusy(false);
            if (failure != null)
            {
                SetNotice("Falhou: " + failure.Message, warn: true);
            }
            else if (result!.RestoreFailed)
            {
                SetNotice("O Windows não criou o ponto de restauração (a Proteção do Sistema "
                    + "pode estar desligada). Nada foi alterado. Desmarque o ponto de "
                    + "restauração abaixo para aplicar sem ele.", warn: true);
            }
            else
            {
                // Example: TweaksOn 1 and ServicesOff 2 give "1 ajuste ligado, 2 serviços
                // desligados".
                var on = new List<string>();
                if (result.TweaksOn > 0) on.Add($"{result.TweaksOn}"
                    + (result.TweaksOn == 1 ? " ajuste ligado" : " ajustes ligados"));
                if (result.ServicesOff > 0) on.Add($"{result.ServicesOff}"
                    + (result.ServicesOff == 1 ? " serviço desligado" : " serviços desligados"));
                if (result.TimerInstalled) on.Add("relógio de 0,5 ms instalado");
                string body = on.Count == 0
                    ? "Nada novo para aplicar: o PC já estava assim."
                    : string.Join(", ", on) + (withPoint ? " (com ponto de restauração)." : ".");
                // The notice is green only when the run succeeded with nothing blocked. A failed
                // run or any blocked item shows the warning color.
                SetNotice(result.Ok
                    ? "Pronto! " + body + BlockedSentence(result)
                        + " Fica no Windows mesmo com o SuperPack fechado."
                    : body + BlockedSentence(result) + " Alguns itens não foram aplicados.",
                    warn: !result.Ok || result.Blocked.Count > 0, success: result.Ok && result.Blocked.Count == 0);
                ShowResultDetails(result);
            }
            LayoutAll();
        });
        // Re-reads the plan, so row statuses and the undo button reflect what was just applied.
        await RefreshPlanAsync();
    }

    public async Task UndoAsync()
    {
        // Undo does not need a ready plan, only that nothing is running.
        if (_busy) return;
        // Read on the calling thread to build the confirmation text; the runner's Undo works out
        // what to undo by itself.
        var record = _runner.LastRecord();
        if (record == null)
        {
            SetNotice("Não há nada guardado para desfazer neste PC.", warn: true);
            return;
        }
        string msg = "Isso desliga o que o SOLRITRA UTIL ligou neste PC: "
            + $"{record.TweakIds.Count} ajuste(s), "
            + $"{record.Services.Count} serviço(s) religado(s)"
            + (record.Timer ? " e o programa do relógio de 0,5 ms" : "")
            + ". Desfazer agora?";
        // Nothing changes if the user declines; the busy state has not been entered yet.
        if (!Confirm(msg)) return;
        SetBusy(true);
        SetNotice("Desfazendo…", warn: false);
        TechOptResult result;
        if (Async && IsHandleCreated)
            result = await Task.Run(() => _runner.Undo());
        else
            result = _runner.Undo();
        OnUiThread(() =>
        {
            SetBusy(false);
            // Reads the same result fields as apply, with reversed wording: TweaksOn counts tweaks
            // turned off, ServicesOff counts services turned back on, and TimerInstalled marks the
            // timer as removed.
            var off = new List<string>();
            if (result.TweaksOn > 0) off.Add($"{result.TweaksOn}"
                + (result.TweaksOn == 1 ? " ajuste desligado" : " ajustes desligados"));
            if (result.ServicesOff > 0) off.Add($"{result.ServicesOff}"
                + (result.ServicesOff == 1 ? " serviço religado" : " serviços religados"));
            if (result.TimerInstalled) off.Add("relógio de 0,5 ms removido");
            SetNotice(off.Count == 0 ? "Nada a desfazer."
                : string.Join(", ", off) + (result.Ok ? "." : ". Alguns itens não foram desfeitos."),
                warn: !result.Ok, success: result.Ok && off.Count > 0);
            _details.ForeColor = Theme.StatusDanger;
            // Shows at most the first six errors, without the remaining-count line that
            // ShowResultDetails adds.
            _details.Text = result.Errors.Count == 0 ? "" : string.Join("\n", result.Errors.Take(6));
            LayoutAll();
        });
        await RefreshPlanAsync();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _apply.Enabled = !busy && _planReady;
        // This line can only turn undo off; it is turned back on only by RefreshPlanAsync.
        _undo.Enabled = !busy && _undo.Enabled;
        _selectAll.Enabled = _selectNone.Enabled = _defaults.Enabled = !busy;
        foreach (var row in _rows.Values) row.Enabled = !busy;
        _restore.Enabled = !busy;
        // When leaving the busy state, the apply button's enabled state comes from the pending
        // count, not just from plan readiness.
        if (!busy) UpdateApplyText();
    }

    private void SetNotice(string text, bool warn, bool success = false)
    {
        _notice.Text = text;
        // When both flags are set, success wins over warn.
        _notice.ForeColor = success ? Theme.StatusOk : warn ? Theme.StatusWarning : Theme.TextMuted;
    }

    /// <summary>Pode voltar da thread de trabalho: os controles so mudam na thread da tela.</summary>
    private void OnUiThread(Action action)
    {
        // After disposal the action is dropped silently.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // Invoke waits for the UI thread to run the action. InvalidOperationException, raised
            // when the handle is already gone, is ignored.
            try { Invoke(action); }
            catch (InvalidOperationException) { }
        }
        else
        {
            // Already on the UI thread, or no handle exists yet, so the action runs immediately.
            action();
        }
    }

    private void ShowResultDetails(TechOptResult result)
    {
        // Errors are listed first, then blocked entries.
        var lines = new List<string>(result.Errors);
        lines.AddRange(result.Blocked);
        _details.ForeColor = result.Errors.Count > 0 ? Theme.StatusDanger : Theme.StatusWarning;
        // Example: eight lines show the first six plus "(e mais 2)".
        _details.Text = lines.Count == 0 ? ""
            : string.Join("\n", lines.Take(6)) + (lines.Count > 6 ? $"\n(e mais {lines.Count - 6})" : "");
    }

    /// <summary>
    /// The leading space lets the sentence be appended directly after the body text.
    /// </summary>
    private static string BlockedSentence(TechOptResult result) => result.Blocked.Count == 0 ? "" : $" "
        + $"{result.Blocked.Count} "
        + (result.Blocked.Count == 1 ? "ajuste ficou de fora porque o Windows deste PC o bloqueia"
            : "ajustes ficaram de fora porque o Windows deste PC os bloqueia")
        + " (explicação abaixo).";

    /// <summary>
    /// Returns 0 for empty text, so LayoutAll can skip the gap for it. Height 0 in the size passed
    /// to the measurement leaves height unbounded while WordBreak wraps at the given width, which
    /// is at least 100.
    /// </summary>
    private static int TextHeight(string text, Font f, int width) => string.IsNullOrEmpty(text) ? 0
        : TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

    private void LayoutAll()
    {
        // Content width leaves room for the vertical scrollbar and never goes below 700.
        int cw = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 700);
        // AutoScrollPosition is negative once scrolled, so adding it places controls in scrolled
        // coordinates.
        var scroll = AutoScrollPosition;
        int x0 = Padding.Left + scroll.X, y = Padding.Top + scroll.Y;
        int inner = cw - 48;

        // As tres acoes do cabecalho se alinham da borda direita para a esquerda.
        int bx = cw - 24;
        foreach (var b in new[] { _defaults, _selectNone, _selectAll })
        {
            bx -= b.Width;
            b.Location = new Point(bx, 14);
            bx -= 8;
        }
        _desc.Width = cw - 48;
        // The description height is measured so the summary and header grow with wrapped text.
        int descH = TextHeight(_desc.Text, BodyFont, cw - 48);
        _desc.Height = descH + 2;
        _summary.SetBounds(24, 52 + descH + 12, cw - 48, 24);
        int headH = _summary.Bottom + 16;
        _head.SetBounds(x0, y, cw, headH);
        y += headH + 12;

        // Uma ou duas colunas de itens, conforme a largura da janela.
        int cols = cw >= 1000 ? 2 : 1;
        // Example: cw 1000 gives inner 952 and two columns of (952 - 16) / 2 = 468 px each.
        int colW = (inner - (cols - 1) * 16) / cols;
        foreach (var section in _sections)
        {
            var items = TechUtil.Items.Where(i => i.Section == section.Section)
                .Select(i => _rows[i.Id]).ToList();
            // Rounds up. For example, 5 items in 2 columns gives perCol 3, so items 0 to 2 go in
            // the first column and items 3 and 4 in the second. A section with no items skips the
            // loop, so it never divides by zero.
            int perCol = (items.Count + cols - 1) / cols;
            for (int i = 0; i < items.Count; i++)
            {
                int col = i / perCol, line = i % perCol;
                items[i].SetBounds(24 + col * (colW + 16), 52 + line * 34, colW, 32);
            }
            // 52 px for the caption area, 34 px per line, and a 16 px bottom margin.
            int sectionH = 52 + perCol * 34 + 16;
            section.Panel.SetBounds(x0, y, cw, sectionH);
            y += sectionH + 10;
        }
        y += 4;

        int noticeH = TextHeight(_notice.Text, CapFont, cw - 48);
        int detailsH = TextHeight(_details.Text, BodyFont, cw - 48);
        // ax is a y offset inside the actions panel, not inside the view.
        int ax = 16;
        _restore.SetBounds(24, ax, Math.Min(inner, 520), 32);
        ax += 40;
        _apply.Location = new Point(24, ax);
        // Undo is right-aligned on the same line as apply.
        _undo.Location = new Point(cw - 24 - _undo.Width, ax);
        ax += 60;
        _notice.SetBounds(24, ax, cw - 48, noticeH);
        // The 8 px gap is added only when there is text, so empty notice and detail labels take no
        // space.
        ax += noticeH > 0 ? noticeH + 8 : 0;
        _details.SetBounds(24, ax, cw - 48, detailsH);
        ax += detailsH > 0 ? detailsH + 8 : 0;
        int actionsH = ax + 12;
        _actions.SetBounds(x0, y, cw, actionsH);
        y += actionsH + Padding.Bottom;
        // Subtracting the scroll offset gives the full content height whatever the current scroll
        // position is. Width 0 means this asks only for vertical scrolling.
        AutoScrollMinSize = new Size(0, y - scroll.Y);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the tooltip is released here; the static fonts are shared by every instance.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Quem consulta o PC e aplica os ajustes; o teste troca so isto.</summary>
    public static Func<TechOptRunner> RunnerFactory = () => new TechOptRunner(
        new TweakEngine(null, null, null, true, null, null),
        new WindowsServices(null, null, null, null, null),
        new TaskTimerHelper(),
        new TechOptStore(Path.Combine(SolritraInfo.ProgramDataDir, "history", "solritra-util.json")),
        TechUtil.AsGroups(),
        null, null, null);

    /// <summary>O ponto de restauração: <see cref="SystemActions.CreateRestorePointAsync"/>.</summary>
    public Func<Task<bool>> RestorePoint { get; set; } = () => RestorePointFactory();

    /// <summary>
    /// RestorePoint's default lambda reads this field each time it runs, so replacing the field
    /// also affects existing views unless their RestorePoint was set directly.
    /// </summary>
    public static Func<Task<bool>> RestorePointFactory
        = () => SystemActions.CreateRestorePointAsync("SOLRITRA - Antes do SOLRITRA UTIL");

    /// <summary>
    /// true aplica em segundo plano; os testes deixam false.
    /// </summary>
    public static bool Async = true;
}
