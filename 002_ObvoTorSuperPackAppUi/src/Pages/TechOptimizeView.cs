using System.Globalization;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Payload;
using ObvoTor.SuperPack.Core.Technician;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Página “Otimização SOLRITRA”: aplica com um clique, dentro do Core, o que a otimização do
/// técnico era rodando solta na mão (ajustes de 1 ms, relógio de 0,5 ms, nome do disco, os serviços
/// que a otimização desliga), mais os passos de programas em quem foi formatado. Uma lista de blocos
/// com a marcação no que já está aplicado neste PC, o ponto de restauração, um botão para desfazer
/// tudo, e a medição do relógio antes e depois, em números. Tudo fica no Windows mesmo com o
/// SuperPack fechado. Só fala com o Core; a confirmação antes de aplicar e o
/// resultado passam pelo código que monta a janela.</summary>
public sealed class TechOptimizeView : UserControl
{
    /// <summary>
    /// Fixed pt-BR culture, so the page always shows decimal commas (for example "0,50 ms")
    /// whatever the machine's own culture is.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Font HeadFont = new Font(Theme.Family, 14f, FontStyle.Bold);
    private static readonly Font BodyFont = new Font(Theme.Family, 9.5f);
    private static readonly Font CapFont = new Font(Theme.Family, 9.5f, FontStyle.Bold);

    /// <summary>Entrega o executor da página, montado em cima do Core (TechOptRunner): aplicar os
    /// blocos marcados, medir o relógio, desfazer tudo. Nos testes de widget troca por um executor
    /// de mentira e automação, para não mexer no PC de quem roda a suíte.</summary>
    public static Func<TechOptRunner> RunnerFactory = () => new TechOptRunner(
        new ObvoTor.SuperPack.Core.Tweaks.TweakEngine(), new WindowsServices(), new TaskTimerHelper(),
        new TechOptStore());

    /// <summary>Cria o ponto de restauração antes de aplicar. Trocada nos testes de widget por um
    /// que não faz nada e volta ok: em teste não se cria ponto de verdade no PC de ninguém.</summary>
    public static Func<Task<bool>> RestorePointFactory = () =>
        SystemActions.CreateRestorePointAsync("SOLRITRA - Antes da otimização técnica");

    /// <summary>Onde a página roda as operações que sondam o PC (medir o relógio, consultar o timer, o
    /// resumo do que já está aplicado, desfazer): true nunca trava a janela (roda numa tarefa de
    /// fundo). Nos testes de widget vale false para o aplicar, o medir e o desfazer acabarem antes do
    /// teste olhar a tela.</summary>
    public static bool Async = true;

    /// <summary>Monta o serviço que baixa o pacote técnico na pasta do app. Nos testes
    /// de widget troca por um que nunca acessa a rede.</summary>
    public static Func<TechPackService> TechPackFactory = () => new TechPackService();

    private readonly TechOptRunner _runner;

    // Cabeçalho da página: o que faz e o resumo em uma linha do que falta aplicar neste PC.
    private readonly RoundedPanel _head;
    private readonly Label _title, _desc, _summary, _timerInfo;
    private readonly ModernButton _selectAll, _selectNone, _defaults;

    // Blocos de ajuste (marca de ✓ no lado direito) + as notas de contagem de cada um.
    private readonly List<(TechOptGroup Group, RoundedPanel Card, SettingToggle Toggle)> _groups = new();
    private readonly Dictionary<string, Label> _notes = new();

    // Card “PC recem-formatado”: o switch que pede os instaladores e a faixa do pacote tecnico, que
    // baixa os setups que faltam na pasta do app em vez da tecnica ir buscar na Internet. A faixa
    // (rotulo + botao) so aparece junto com o switch; o botao some quando os setups ja estao na pasta.
    private readonly RoundedPanel _formatCard;
    private readonly SettingToggle _formatted;
    private readonly Label _packLabel;
    private readonly ModernButton _packButton;
    private bool _packBusy;

    // Rodapé do cartão de aplicar: só alerta, jamais esconde o botão.
    private readonly RoundedPanel _actions;
    private readonly ModernButton _apply, _applyNoPoint, _undo;
    private readonly Label _notice, _details;

    // Cartão de medir o relógio: resultado do microbenchmark (média, p50/p90/p99/pior + contexto).
    private readonly RoundedPanel _measureCard;
    private readonly Label _measureTitle, _measureDesc, _measureResult;
    private readonly ModernButton _measure;

    // A seleção, o plano atual e o que já está feito neste PC.
    private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 1000 };
    private TechOptPlan _plan;
    private bool _busy, _planReady, _helperInstalled;
    private readonly List<TimerPrecision> _history = new();

    /// <summary>Pergunta curta de confirmação ("Isto vai: … Continuar?"); devolve true para continuar.
    /// Liga na caixa de diálogo do próprio produto (AppDialog.Show). Nos testes de widget fica
    /// sempre sim, e os testes que querem ver o "não" trocam pelo deles.</summary>
    public Func<string, bool> Confirm { get; set; }

    /// <summary>Cria o ponto de restauração. Nos testes de widget ligado em um que não cria nada.</summary>
    public Func<Task<bool>> RestorePoint { get; set; } = () => RestorePointFactory();

    /// <summary>Mede o relógio. Nos testes de widget ligado em uma medição falsa e instantânea.</summary>
    public Func<TimerPrecision> Measure { get; set; } = () => TimerMeasure.Run();

    // --- Estado visível para os testes de widget -------------------------------------------------
    public bool Busy => _busy;
    public bool PlanReady => _planReady;
    public TechOptPlan Plan => _plan;
    public ModernButton ApplyButton => _apply;
    public ModernButton ApplyWithoutPointButton => _applyNoPoint;
    public ModernButton UndoButton => _undo;
    public ModernButton MeasureButton => _measure;
    public string NoticeText => _notice.Text;
    public string DetailsText => _details.Text;
    public string SummaryText => _summary.Text;
    public string TimerInfoText => _timerInfo.Text;
    public string MeasureText => _measureResult.Text;
    public IReadOnlyList<TimerPrecision> History => _history;
    public IReadOnlyList<(TechOptGroup Group, SettingToggle Toggle)> Groups =>
        _groups.Select(g => (g.Group, g.Toggle)).ToList();
    public SettingToggle ToggleOf(string groupId) => _groups.First(g => g.Group.Id == groupId).Toggle;
    public ModernButton SelectAllButton => _selectAll;
    public ModernButton SelectNoneButton => _selectNone;
    public ModernButton DefaultsButton => _defaults;
    public string NoteOf(string groupId) => _notes[groupId].Text;
    public SettingToggle FormattedToggle => _formatted;
    public string PackLabelText => _packLabel.Visible ? _packLabel.Text : "";
    public ModernButton PackButton => _packButton;
    public bool PackBusy => _packBusy;
    public bool IsShown(string groupId) => _groups.First(g => g.Group.Id == groupId).Card.Visible;

    public TechOptimizeView()
    {
        // The runner is built once per view through the static factory, so widget tests must
        // replace RunnerFactory before constructing the page.
        _runner = RunnerFactory();
        // MessageBoxDefaultButton.Button2 makes "No" the default, so pressing Enter on the warning
        // cancels instead of applying.
        Confirm = text => AppDialog.Show(this, text, "Otimização SOLRITRA", MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        _head = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Name = "tech-opt-head" };
        _title = new Label { Text = "Otimização SOLRITRA", AutoSize = true, ForeColor = Theme.Text, Font = HeadFont,
            BackColor = Theme.Surface, Location = new Point(24, 16) };
        _desc = new Label
        {
            Text = "Aplica no PC do cliente o que a sua otimização sempre fez, em poucos cliques. Tudo " +
                "é gravado no próprio Windows e continua valendo com o SuperPack fechado. Antes de " +
                "aplicar, o SuperPack cria um ponto de restauração, e dá para desfazer tudo de uma vez.",
            Location = new Point(24, 48), Size = new Size(900, 42), ForeColor = Theme.TextMuted,
            Font = BodyFont, BackColor = Theme.Surface
        };
        _summary = new Label { Location = new Point(24, 98), Size = new Size(900, 24), ForeColor = Theme.TextMuted,
            Font = CapFont, BackColor = Theme.Surface, Name = "tech-opt-summary",
            Text = "Verificando este PC…" };
        _selectAll = SmallButton("Marcar todos", "tech-opt-all", 130);
        _selectNone = SmallButton("Desmarcar todos", "tech-opt-none", 150);
        _defaults = SmallButton("Padrão", "tech-opt-default", 90);
        // Only visible cards are ticked, so a hidden formatted-only block stays as it was while
        // the formatted switch is off.
        _selectAll.Click += (_, _) => { foreach (var g in _groups.Where(x => x.Card.Visible)) g.Toggle.Checked = true; };
        _selectNone.Click += (_, _) => { foreach (var g in _groups.Where(x => x.Card.Visible)) g.Toggle.Checked = false; };
        // Defaults are reset on every group, hidden ones included; a hidden block still never
        // applies, because SelectedIds filters on Card.Visible.
        _defaults.Click += (_, _) => { foreach (var g in _groups) g.Toggle.Checked = g.Group.DefaultOn; };

        _head.Controls.Add(_title);
        _head.Controls.Add(_desc);
        _head.Controls.Add(_summary);
        _head.Controls.Add(_selectAll);
        _head.Controls.Add(_selectNone);
        _head.Controls.Add(_defaults);
        Controls.Add(_head);

        // One card, toggle and note label per runner group, all keyed by group.Id; _notes and
        // ToggleOf both assume the ids are unique.
        foreach (var group in _runner.Groups)
        {
            var card = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
                Name = "tech-opt-card-" + group.Id, Visible = !group.FormattedOnly };
            var toggle = new SettingToggle
            {
                Title = group.Title,
                Description = group.Description,
                WrapDescription = true,
                Checked = group.DefaultOn,
                Name = "tech-opt-" + group.Id,
                BackColor = Theme.Surface,
                Location = new Point(12, 8)
            };
            toggle.CheckedChanged += (_, _) => { UpdateApplyText(); UpdateSummary(); };
            card.Controls.Add(toggle);

            var note = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Font = BodyFont,
                BackColor = Theme.Surface, Name = "tech-opt-note-" + group.Id, Text = "" };
            card.Controls.Add(note);
            _notes[group.Id] = note;

            _groups.Add((group, card, toggle));
            Controls.Add(card);
        }

        // --- "PC recem-formatado": o switch so aparece aqui.
        _formatCard = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Name = "tech-opt-format-card" };
        _formatted = new SettingToggle
        {
            Title = "PC recém-formatado (instalar programas)",
            WrapDescription = true,
            Checked = false,
            Name = "tech-opt-formatted",
            BackColor = Theme.Surface,
            Location = new Point(12, 8),
            Description = "Marque só quando acabou de formatar o PC: aparecem os blocos que instalam o " +
                          "7-Zip, o K-Lite, o Visual C++, o DirectX e o Chrome e arrumam os programas " +
                          "padrão. Em PC que não foi formatado, deixe desmarcado: esses programas não são " +
                          "mexidos."
        };
        _formatted.CheckedChanged += (_, _) =>
        {
            // Visibility of the formatted-only cards follows the switch; a block that is hidden
            // but ticked is left out of the summary, the Apply count and the applied ids.
            foreach (var g in _groups.Where(x => x.Group.FormattedOnly)) g.Card.Visible = _formatted.Checked;
            LayoutAll();
            UpdateApplyText();
            UpdateSummary();
        };
        _formatCard.Controls.Add(_formatted);

        // Faixa do pacote tecnico, embaixo do switch: enquanto os setups (Chrome, DirectX, K-Lite,
        // VC++, 7-Zip) nao estao na pasta do app, mostra o rotulo do que falta e o botao que baixa o
        // pacote.
        _packLabel = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Font = BodyFont,
            BackColor = Theme.Surface, Name = "tech-opt-pack-label", Visible = false };
        _packButton = new ModernButton
        {
            Text = "Baixar pacote técnico",
            Name = "tech-opt-pack-button",
            Radius = 12,
            Size = new Size(260, 40),
            Cursor = Cursors.Hand,
            Visible = false,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent
        };
        _packButton.Click += (_, _) => DownloadPackAsync();
        _formatCard.Controls.Add(_packLabel);
        _formatCard.Controls.Add(_packButton);
        // A second handler on the same event refreshes the pack row after the card visibility has
        // changed.
        _formatted.CheckedChanged += (_, _) => RefreshPackRow();
        Controls.Add(_formatCard);

        // Nota do Protocolo do Tempo: estado do relógio e do timer.
        _timerInfo = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Font = BodyFont,
            BackColor = Theme.Surface, Name = "tech-opt-timerinfo" };
        // First throws if the runner exposes no Timer group, so the page needs exactly one such
        // group to be built at all.
        _groups.First(g => g.Group.Kind == TechOptKind.TimerHelper).Card.Controls.Add(_timerInfo);

        // --- Rodapé de aplicar/desfazer, sempre visível.
        _actions = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Name = "tech-opt-actions" };
        _apply = new ModernButton
        {
            Text = "Aplicar otimização",
            Name = "tech-opt-apply",
            Radius = 12, Size = new Size(260, 48), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent,
            Enabled = false   // so libera depois da sondagem (evita pedir confirmacao sem plano)
        };
        _applyNoPoint = new ModernButton
        {
            Text = "Aplicar sem ponto de restauração",
            Name = "tech-opt-apply-nopoint",
            Radius = 12, Size = new Size(260, 48), Cursor = Cursors.Hand,
            Visible = false,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover, BorderColor = Theme.StatusWarning,
            ForeColor = Theme.StatusWarning
        };
        _undo = new ModernButton
        {
            Text = "Desfazer tudo",
            Name = "tech-opt-undo",
            Radius = 12, Size = new Size(190, 48), Cursor = Cursors.Hand, Enabled = false,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill, HoverColor = Theme.ButtonHover, BorderColor = Theme.Border,
            ForeColor = Theme.Text
        };
        _notice = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Font = CapFont,
            BackColor = Theme.Surface, Name = "tech-opt-notice", Text = "" };
        _details = new Label { AutoSize = false, ForeColor = Theme.StatusDanger, Font = BodyFont,
            BackColor = Theme.Surface, Name = "tech-opt-details", Text = "" };
        // The apply button creates a restore point first; the no-point button only appears after
        // the restore point could not be created.
        _apply.Click += async (_, _) => await ApplyAsync(true);
        _applyNoPoint.Click += async (_, _) => await ApplyAsync(false);
        _undo.Click += async (_, _) => await UndoAsync();
        foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[]
                 { _apply, _applyNoPoint, _undo, _notice, _details })
            _actions.Controls.Add(c);
        Controls.Add(_actions);

        // --- Cartão de medir o relógio.
        _measureCard = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Name = "tech-opt-measure" };
        _measureTitle = new Label { Text = "Medir a precisão do relógio", AutoSize = true, ForeColor = Theme.Text,
            Font = HeadFont, BackColor = Theme.Surface, Location = new Point(24, 16) };
        _measureDesc = new Label
        {
            Text = "Pede 300 esperas de 1 ms e mede quanto cada uma demorou de verdade. Com o relógio no " +
                "padrão do Windows (15,6 ms) cada espera leva em torno de 15 ms; com o timer de 0,5 ms " +
                "leva cerca de 1 ms. Meça antes e depois de aplicar para mostrar a diferença em números.",
            Location = new Point(24, 48), Size = new Size(900, 42), ForeColor = Theme.TextMuted,
            Font = BodyFont, BackColor = Theme.Surface
        };
        _measure = new ModernButton
        {
            Text = "Medir agora",
            Name = "tech-opt-measure-go",
            Radius = 12, Size = new Size(190, 44), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
            FillColor = Theme.ButtonFill, HoverColor = Theme.ButtonHover, BorderColor = Theme.Border,
            ForeColor = Theme.Text
        };
        _measureResult = new Label { AutoSize = false, ForeColor = Theme.Text, Font = BodyFont,
            BackColor = Theme.Surface, Name = "tech-opt-measure-result", Text = "" };
        _measure.Click += async (_, _) => await MeasureAsync();
        foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[]
                 { _measureTitle, _measureDesc, _measure, _measureResult })
            _measureCard.Controls.Add(c);
        Controls.Add(_measureCard);

        // Every size change reflows the whole page, since all card heights depend on wrapped text
        // at the current width.
        Resize += (_, _) => LayoutAll();
        _tick.Tick += (_, _) => UpdateTimerInfo();
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                _tick.Start();
                UpdateTimerInfo();
                RefreshPackRow();
                // The PC is only probed the first time the page becomes visible, or after a probe
                // was discarded; a probe never runs while an apply or undo is running.
                if (!_planReady && !_busy) _ = RefreshPlanAsync();
            }
            else
            {
                _tick.Stop();
            }
        };
        LayoutAll();
        UpdateTimerInfo();
        // A page built while hidden waits for VisibleChanged to start the clock note and the first
        // probe.
        if (Visible) { _tick.Start(); _ = RefreshPlanAsync(); }
    }

    // --- Pacote tecnico ------------------------------------------------------------------------

    /// <summary>Atualiza a faixa do pacote tecnico: rotulo explicando o que falta e o botao que
    /// baixa. Com o pacote pronto, o botao some; nao mexe no PC.</summary>
    private void RefreshPackRow()
    {
        bool show = _formatted.Checked;
        bool ready;
        // Any failure while checking the pack counts as "not ready", so the download button is
        // offered instead of the page breaking.
        try { ready = TechPackFactory().IsReady(); } catch { ready = false; }
        _packLabel.Visible = show;
        _packButton.Visible = show && !ready;
        // While a download is running, the label and button keep their progress text; only
        // visibility is updated.
        if (!_packBusy)
        {
            _packLabel.ForeColor = ready ? Theme.StatusOk : Theme.StatusWarning;
            _packLabel.Text = ready
                ? "Pacote técnico pronto neste PC: os instaladores do Chrome, DirectX, K-Lite, Visual C++ "
                    + "e 7-Zip estão aqui."
                : "Faltam os instaladores do Chrome, DirectX, K-Lite, Visual C++ e 7-Zip (o pacote técnico, "
                    + "uns 295 MB). Baixe para poder instalar os programas.";
            _packButton.Text = "Baixar pacote técnico";
            _packButton.Enabled = true;
        }
        LayoutAll();
    }

    /// <summary>Baixa o pacote técnico na pasta do app com o próprio service. Mostra o % do download
    /// no rótulo, e ao final já refaz o plano para o resumo dizer quais programas faltam.</summary>
    public async Task DownloadPackAsync()
    {
        // Re-entry guard: a second click while downloading does nothing.
        if (_packBusy) return;
        _packBusy = true;
        _packButton.Enabled = false;
        _packButton.Text = "Baixando…";
        _packLabel.ForeColor = Theme.TextMuted;
        _packLabel.Text = "Baixando o pacote técnico… 0%";
        var progress = new Progress<double>(p =>
        {
            // 0 a 0,95 (fatia do download); o resto é a extração
            _packLabel.Text = p >= 0.95
                ? "Conferindo e preparando os arquivos…"
                : "Baixando o pacote técnico… " + (int)(p / 0.95 * 100) + "%";
        });
        TechPackResult res;
        try { res = await TechPackFactory().DownloadAsync(progress); }
        catch (Exception e) { res = new TechPackResult { Ok = false, Error = "Não consegui baixar: " + e.Message }; }
        // _packBusy is cleared before RefreshPackRow so the row returns to its normal text and
        // button; the error text then overwrites the label.
        _packBusy = false;
        RefreshPackRow();
        if (!res.Ok)
        {
            _packLabel.ForeColor = Theme.StatusWarning;
            _packLabel.Text = res.Error;
            LayoutAll();
            return;
        }
        // After a successful download the plan is probed again, because the program blocks depend
        // on the setups now present in the app folder.
        await RefreshPlanAsync();
    }

    private static ModernButton SmallButton(string text, string name, int width) => new()
    {
        Text = text,
        Name = name,
        Radius = 10,
        Size = new Size(width, 32),
        Cursor = Cursors.Hand,
        Font = new Font(Theme.Family, 9f, FontStyle.Bold),
        FillColor = Theme.ButtonFill,
        HoverColor = Theme.ButtonHover,
        BorderColor = Theme.Border,
        ForeColor = Theme.Text
    };

    /// <summary>
    /// Only ticked and visible blocks count; this is the id list passed to the runner.
    /// </summary>
    private IEnumerable<string> SelectedIds() =>
        _groups.Where(g => g.Toggle.Checked && g.Card.Visible).Select(g => g.Group.Id);

    // --- Plano: o que ficara para aplicar e o que ja esta feito neste PC ----------------------

    /// <summary>Sonda o PC em segundo plano (o registro, o plano e o timer ficam inquietos demais
    /// quando lidos na thread da interface) e refaz a página.</summary>
    public async Task RefreshPlanAsync()
    {
        // Probing is skipped while busy; callers that refresh after apply or undo must call
        // SetBusy(false) first.
        if (_busy) return;
        _planReady = false;
        // Apply stays disabled until the new plan arrives, so no confirmation is asked against an
        // outdated plan.
        _apply.Enabled = false;
        _summary.Text = "Verificando este PC…";
        _summary.ForeColor = Theme.TextMuted;
        string[] ids = _groups.Select(g => g.Group.Id).ToArray();
        TechOptPlan plan;
        bool installed = false;
        bool hasRecord = false;
        // Without a window handle the result could not be marshalled back, so the probe runs
        // inline; tests also use this path by setting Async to false.
        if (Async && IsHandleCreated)
        {
            (plan, installed, hasRecord) = await Task.Run(() => (_runner.Plan(ids), SafeInstalled(), _runner.LastRecord() != null));
        }
        else
        {
            plan = _runner.Plan(ids);
            installed = SafeInstalled();
            hasRecord = _runner.LastRecord() != null;
        }
        // The page may have closed while the background probe ran; in that case the result is
        // dropped.
        if (IsDisposed) return;
        OnUiThread(() =>
        {
            _plan = plan;
            _helperInstalled = installed;
            _planReady = true;
            ShowPlan();
            // Undo is enabled only when the runner holds a saved record from a previous apply.
            _undo.Enabled = hasRecord;
            UpdateApplyText();
            UpdateTimerInfo();
        });
    }

    /// <summary>
    /// A failing helper query reads as "not installed" rather than aborting the probe.
    /// </summary>
    private bool SafeInstalled() { try { return _runner.Timer.Installed(); } catch { return false; } }

    /// <summary>Mostra o plano: a nota de contagem de cada bloco e o resumo do topo.</summary>
    private void ShowPlan()
    {
        if (_plan == null) return;
        foreach (var (group, _, toggle) in _groups)
        {
            var item = _plan.Of(group.Id);
            if (item == null) continue;
            string hint;
            bool allDone = false;
            // A non-empty note on a WindowsOld or Install block replaces the counted hint with the
            // block's own status line.
            bool softLine = item.Note.Length > 0
                && group.Kind is TechOptKind.WindowsOld or TechOptKind.Install;
            if (softLine)
            {
                // Programa: a linha vem pronta do estado ou a nota do próprio programa.
                hint = item.Note;
                allDone = item.ToDo == 0;
            }
            else if (item.ToDo == 0 && item.AlreadyDone == 0 && item.Blocked.Count > 0)
            {
                hint = "Não se aplica a este PC";
            }
            else if (item.ToDo == 0)
            {
                hint = "Tudo já aplicado";
                allDone = true;
            }
            else
            {
                // Example: AlreadyDone 2, Total 5, Blocked 1 gives "2 de 5 já aplicados · 1 não se
                // aplica a este PC"; a plural count appends "m".
                hint = (item.AlreadyDone > 0
                        ? $"{item.AlreadyDone} de {item.Total} já aplicados"
                        : $"{item.Total}" + (item.Total == 1 ? " item para aplicar" : " itens para aplicar"))
                    + (item.Blocked.Count > 0 ? $" · {item.Blocked.Count} não se aplica"
                        + (item.Blocked.Count == 1 ? "" : "m") + " a este PC" : "");
            }
            toggle.Hint = hint;
            toggle.HintColor = allDone ? Theme.StatusOk : Theme.TextMuted;
            toggle.Invalidate();
            // Lists at most three blocked items as "id: reason" and adds an ellipsis when there
            // are more.
            _notes[group.Id].Text = item.Blocked.Count == 0
                ? ""
                : (item.ToDo == 0 && item.AlreadyDone == 0
                    ? "Não se aplica a este PC: "
                    : item.Blocked.Count == 1
                        ? "Um item não se aplica: "
                        : item.Blocked.Count + " itens não se aplicam: ")
                  + string.Join("  ·  ", item.Blocked.Take(3).Select(b => b.Name + ": " + b.Motive))
                  + (item.Blocked.Count > 3 ? "  ·  …" : "");
        }
        UpdateSummary();
        LayoutAll();
    }

    private void UpdateSummary()
    {
        if (_plan == null || !_planReady) return;
        // With nothing ticked, the summary says so instead of claiming that everything is applied.
        if (!_groups.Any(g => g.Toggle.Checked && g.Card.Visible))
        {
            _summary.Text = "Nenhum bloco marcado.";
            _summary.ForeColor = Theme.TextMuted;
            return;
        }
        int todo = _plan.Items.Where(i => _groups.Any(g => g.Group.Id == i.Group.Id && g.Toggle.Checked && g.Card.Visible)).Sum(i => i.ToDo);
        _summary.Text = todo == 0
            ? "Nos blocos marcados, tudo já está aplicado neste PC."
            : $"Faltam {todo}" + (todo == 1 ? " item" : " itens") + " para aplicar neste PC.";
        _summary.ForeColor = todo == 0 ? Theme.StatusOk : Theme.Text;
    }

    private void UpdateApplyText()
    {
        int todo = _plan == null ? 0 : _plan.Items.Where(i => _groups.Any(g => g.Group.Id == i.Group.Id && g.Toggle.Checked && g.Card.Visible)).Sum(i => i.ToDo);
        _apply.Text = todo > 0 ? "Aplicar otimização (" + todo + ")" : "Aplicar otimização";
        // Apply is enabled only when there is a fresh plan, no operation is running, and at least
        // one pending item.
        _apply.Enabled = _planReady && !_busy && todo > 0;
    }

    // --- Aplicar e desfazer ---------------------------------------------------------------------

    /// <summary>Cria o ponto de restauração e aplica os blocos marcados. Depois mostra o recibo:
    /// o que ficou aplicado e o que não se aplica a este PC (com o motivo).</summary>
    public async Task ApplyAsync(bool withRestorePoint)
    {
        // Guards against double clicks and against applying without a plan.
        if (_busy || !_planReady) return;
        var ids = SelectedIds().ToList();
        if (ids.Count == 0)
        {
            SetNotice("Marque pelo menos um bloco.", warn: true);
            return;
        }
        // Os blocos que nao tem como desfazer avisam antes, com o nome do que vai ser feito.
        var stops = _groups.Where(g => ids.Contains(g.Group.Id) && g.Group.NoUndo && (_plan?.Of(g.Group.Id)?.ToDo ?? 0) > 0).ToList();
        if (stops.Count > 0)
        {
            // The Windows.old block is named explicitly, with its plan note added, so the
            // technician sees what will be deleted.
            string names = string.Join(", ", stops.Select(g => g.Group.Id == "windowsold" ? "apagar o Windows.old" + (_plan.Of("windowsold").Note.Length > 0 ? " (" + _plan.Of("windowsold").Note + ")" : "") : g.Group.Title.ToLowerInvariant()));
            if (!Confirm("Isto vai: " + names + ". Isso NÃO tem como desfazer. Continuar?")) return;
        }
        SetBusy(true);
        _details.Text = "";
        SetNotice(withRestorePoint ? "Criando o ponto de restauração…" : "Aplicando a otimização…");
        LayoutAll();
        TechOptResult res = null;
        Exception failure = null;
        try
        {
            // Progress arrives on the worker thread; BeginInvoke posts it without blocking the
            // worker, and the _busy check drops messages that arrive after the result is shown.
            Action<string> progress = text =>
            {
                // um aviso por bloco para o técnico ver em que parte está
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() => { if (_busy) { SetNotice(text); LayoutAll(); } }));
                }
                catch { /* janela já fechando */ }
            };
            // With Async on, the whole runner call, restore point included, runs on a pool thread
            // and waits there, so the UI stays free to process the posted progress messages.
            res = Async && IsHandleCreated
                ? await Task.Run(() => _runner.ApplyAsync(ids, withRestorePoint, RestorePoint, progress).GetAwaiter().GetResult())
                : await _runner.ApplyAsync(ids, withRestorePoint, RestorePoint, progress);
        }
        catch (Exception e) { failure = e; }
        OnUiThread(() =>
        {
            // Busy is cleared before the RefreshPlanAsync call at the end; otherwise that refresh
            // would return at once and leave the plan marked not ready.
            SetBusy(false);
            // Hidden after every run and shown again only when the restore point fails, so
            // applying without a point is only offered as a reply to that failure.
            _applyNoPoint.Visible = false;
            if (failure != null)
            {
                SetNotice("A otimização falhou: " + failure.Message, warn: true);
            }
            else if (res.RestoreFailed)
            {
                // Restore failure means the runner changed nothing; the notice says so and offers
                // the no-point button.
                SetNotice("O Windows não criou o ponto de restauração (a Proteção do Sistema pode estar " +
                          "desligada). Nada foi alterado.", warn: true);
                _applyNoPoint.Visible = true;
            }
            else
            {
                var parts = new List<string>();
                if (res.TweaksOn > 0) parts.Add(res.TweaksOn + (res.TweaksOn == 1 ? " ajuste ligado" : " ajustes ligados"));
                if (res.ServicesOff > 0) parts.Add(res.ServicesOff + (res.ServicesOff == 1 ? " serviço desligado" : " serviços desligados"));
                if (res.TimerInstalled) parts.Add("relógio de 0,5 ms instalado");
                if (res.DiskRenamed) parts.Add("disco C: renomeado");
                if (res.ProgramSteps > 0) parts.Add(res.ProgramSteps + (res.ProgramSteps == 1 ? " passo de programas feito" : " passos de programas feitos"));
                if (res.WindowsOldRemoved) parts.Add("Windows.old apagado");
                string done = parts.Count == 0
                    ? "Nada novo para aplicar: o PC já estava otimizado."
                    : string.Join(", ", parts) + (withRestorePoint ? " (com ponto de restauração)." : ".");
                // "Pronto!" and green only when everything succeeded and nothing was blocked;
                // blocked items alone turn the notice to a warning.
                SetNotice((res.Ok ? "Pronto! " : "") + done + BlockedSentence(res)
                    + (res.Ok ? " Tudo fica no Windows mesmo com o SuperPack fechado." : " Alguns itens não foram aplicados."),
                    warn: !res.Ok || res.Blocked.Count > 0, success: res.Ok && res.Blocked.Count == 0);
                ShowResultDetails(res);
            }
            LayoutAll();
        });
        await RefreshPlanAsync();
    }

    /// <summary>Pede confirmação e desfaz tudo que a otimização anterior ligou neste PC.</summary>
    public async Task UndoAsync()
    {
        if (_busy) return;
        // The record is read again at click time, since it may have changed since the last probe.
        var record = _runner.LastRecord();
        if (record == null)
        {
            SetNotice("Não há nada guardado para desfazer neste PC.", warn: true);
            return;
        }
        string what = "Isso desliga o que a otimização ligou neste PC: " + record.TweakIds.Count
            + " ajuste(s), " + record.Services.Count + " serviço(s) religado(s)"
            + (record.Timer ? ", o programa do relógio de 0,5 ms" : "")
            + (record.DiskRenamed ? " e o nome do disco C:" : "")
            + ". Desfazer agora?";
        if (!Confirm(what)) return;
        SetBusy(true);
        SetNotice("Desfazendo…");
        // Unlike apply, undo has no try/catch here; a failure inside Undo is expected to come back
        // in res.Errors.
        TechOptResult res = Async && IsHandleCreated
            ? await Task.Run(() => _runner.Undo())
            : _runner.Undo();
        OnUiThread(() =>
        {
            SetBusy(false);
            var parts = new List<string>();
            if (res.TweaksOn > 0) parts.Add(res.TweaksOn + (res.TweaksOn == 1 ? " ajuste desligado" : " ajustes desligados"));
            if (res.ServicesOff > 0) parts.Add(res.ServicesOff + (res.ServicesOff == 1 ? " serviço religado" : " serviços religados"));
            if (res.TimerInstalled) parts.Add("relógio de 0,5 ms removido");
            if (res.DiskRenamed) parts.Add("nome do disco C: restaurado");
            SetNotice(parts.Count == 0
                ? "Nada a desfazer."
                : string.Join(", ", parts) + (res.Ok ? "." : ". Alguns itens não foram desfeitos."), warn: !res.Ok, success: res.Ok && parts.Count > 0);
            _details.ForeColor = Theme.StatusDanger;
            // Shows at most six error lines.
            _details.Text = res.Errors.Count == 0 ? "" : string.Join("\n", res.Errors.Take(6));
            LayoutAll();
        });
        await RefreshPlanAsync();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _apply.Enabled = !busy && _planReady;
        // Never turns Undo on; it only keeps it off while busy, and RefreshPlanAsync enables it
        // again from the saved record.
        _undo.Enabled = !busy && _undo.Enabled;   // habilita por ultimo em RefreshPlanAsync
        _applyNoPoint.Enabled = !busy;
        // Toggles are locked during a run so the selection cannot change under an apply in
        // progress.
        foreach (var g in _groups) g.Toggle.Enabled = !busy;
        if (!busy) UpdateApplyText();
    }

    private void SetNotice(string text, bool warn = false, bool success = false)
    {
        _notice.Text = text;
        // Success takes priority over warning when both flags are set.
        _notice.ForeColor = success ? Theme.StatusOk : warn ? Theme.StatusWarning : Theme.TextMuted;
    }

    // --- Timer (Protocolo do Tempo) -------------------------------------------------------------

    /// <summary>Atualiza a nota do estado do relógio e do timer (retoma sozinho a cada segundo).</summary>
    private void UpdateTimerInfo()
    {
        var timer = TimerQuery.Read();
        string cur = timer.HasValue ? timer.Value.CurrentMs.ToString("0.00", Br) + " ms" : "indisponível";
        // When the timer cannot be read, the Windows default resolution is shown as the baseline.
        string coarse = timer.HasValue ? timer.Value.CoarsestMs.ToString("0.00", Br) + " ms" : "15,62 ms";
        // "Installed" comes from the last probe, while "running" is checked again on every tick.
        string helper = _helperInstalled ? (SafeRunning() ? "instalado e rodando" : "instalado (abre no próximo login)") : "não instalado";
        var holders = TimerQuery.KnownHolders();
        string others = holders.Count > 0
            ? " · Também segurando o relógio: " + string.Join(", ", holders) + " (feche para testar só o SuperPack)"
            : "";
        _timerInfo.Text = "Relógio do Windows agora: " + cur + " (o padrão é " + coarse + ") · Programa do SuperPack: " + helper + others;
        // Green only when the current resolution is 1 ms or finer.
        _timerInfo.ForeColor = timer.HasValue && timer.Value.CurrentMs <= 1.0 ? Theme.StatusOk : Theme.TextMuted;
    }

    private bool SafeRunning() { try { return _runner.Timer.Running(); } catch { return false; } }

    // --- Medir o temporizador (microbenchmark) ------------------------------------------------

    /// <summary>Roda a medição em segundo plano, mostra e guarda no histórico. Nunca aplica nada
    /// no relógio, mesmo que o timer esteja instalado.</summary>
    public async Task MeasureAsync()
    {
        // No measurement during apply or undo, since those change the clock being measured.
        if (_busy) return;
        _measure.Enabled = false;
        _measureResult.Text = "Medindo… (leva alguns segundos)";
        _measureResult.ForeColor = Theme.TextMuted;
        LayoutAll();
        TimerPrecision r = null;
        try
        {
            // Any exception, and a null result, both end in the "could not measure" message.
            r = Async && IsHandleCreated ? await Task.Run(() => Measure()) : Measure();
        }
        catch { /* medição falhou: não derruba a página */ }
        OnUiThread(() =>
        {
            _measure.Enabled = true;
            if (r == null)
            {
                _measureResult.Text = "Não consegui medir agora.";
                LayoutAll();
                return;
            }
            _history.Insert(0, r);
            // The history keeps the five newest measurements, newest first; the result text lists
            // up to four earlier ones.
            if (_history.Count > 5) _history.RemoveAt(5);
            var lines = new List<string>
            {
                r.Level.ToUpperInvariant() + ": média " + r.AvgMs.ToString("0.0", Br) + " ms · 99% abaixo de "
                    + r.P99Ms.ToString("0.0", Br) + " ms · pior caso " + r.MaxMs.ToString("0.0", Br) + " ms"
                    + (r.TimerMs.HasValue ? " (relógio em " + r.TimerMs.Value.ToString("0.00", Br) + " ms)" : ""),
                r.Explanation
            };
            if (_history.Count > 1)
                lines.Add("Medidas anteriores: " + string.Join("  |  ",
                    _history.Skip(1).Select(h => h.WhenLocal.ToString("HH:mm", Br) + " " + h.Level.ToLowerInvariant()
                        + " (" + h.AvgMs.ToString("0.0", Br) + " ms)")));
            _measureResult.Text = string.Join("\n", lines);
            // The colour depends on the exact Level strings; any other level uses the plain text
            // colour.
            _measureResult.ForeColor = r.Level == "Preciso" ? Theme.StatusOk
                                     : r.Level == "Médio" ? Theme.StatusWarning : Theme.Text;
            LayoutAll();
        });
    }

    // --- Utilidades de interface ----------------------------------------------------------------

    private void OnUiThread(Action action)
    {
        // Posted callbacks can arrive after the page is closed; those are dropped.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // o handle pode ter sido destruido entre o IsDisposed e o marshal: a janela ja fechou
            try { Invoke(action); }
            catch (InvalidOperationException) { }
        }
        else action();
    }

    private void ShowResultDetails(TechOptResult res)
    {
        // Errors come first, then blocked items; at most six lines are shown, for example eight
        // lines show six plus "(e mais 2)".
        var lines = new List<string>(res.Errors);
        lines.AddRange(res.Blocked);
        _details.ForeColor = res.Errors.Count > 0 ? Theme.StatusDanger : Theme.StatusWarning;
        _details.Text = lines.Count == 0
            ? ""
            : string.Join("\n", lines.Take(6)) + (lines.Count > 6 ? "\n(e mais " + (lines.Count - 6) + ")" : "");
    }

    private static string BlockedSentence(TechOptResult res) =>
        res.Blocked.Count == 0 ? ""
            : " " + res.Blocked.Count + (res.Blocked.Count == 1
                ? " ajuste ficou de fora porque o Windows deste PC o bloqueia (explicação abaixo)."
                : " ajustes ficaram de fora porque o Windows deste PC os bloqueia (explicação abaixo).");

    // --- Layout ---------------------------------------------------------------------------------

    private static int TextHeight(string text, Font f, int width) =>
        string.IsNullOrEmpty(text) ? 0
            : TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;

    private void LayoutAll()
    {
        // Leaves room for the vertical scrollbar and never goes below 700 px, so narrow windows
        // scroll sideways instead of squeezing the cards.
        int width = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 700);
        // AutoScrollPosition is negative when scrolled, so adding it places the cards relative to
        // the visible area.
        var scroll = AutoScrollPosition;
        int left = Padding.Left + scroll.X;
        int top = Padding.Top + scroll.Y;
        int gap = 10;

        // Cabeçalho: título + botões à direita + descrição + linha do resumo.
        int x = width - 24;
        foreach (var b in new[] { _defaults, _selectNone, _selectAll })
        {
            x -= b.Width;
            b.Location = new Point(x, 14);
            x -= 8;
        }
        _desc.Width = width - 48;
        int dh = TextHeight(_desc.Text, BodyFont, width - 48);
        _desc.Height = dh + 2;
        _summary.SetBounds(24, 52 + dh + 12, width - 48, 24);
        int headH = _summary.Bottom + 16;
        _head.SetBounds(left, top, width, headH);
        top += headH + gap + 2;

        // Cada bloco visível: switch grande + nota de contagem embaixo.
        bool formattedBlocks = false;
        foreach (var (group, card, toggle) in _groups)
        {
            // The formatted switch card is inserted just before the first formatted-only group,
            // whether or not those cards are visible.
            if (group.FormattedOnly && !formattedBlocks)
            {
                // assim que abre os blocos de programa, acomoda a faixa do pacote tecnico embaixo
                // do switch de formatado (rotulo + botao no mesmo nivel)
                formattedBlocks = true;
                int descH = TextHeight(_formatted.Description, BodyFont, width - 24 - 70 - 40);
                int switchH = Math.Max(64, 40 + descH + 12);
                _formatted.SetBounds(12, 8, width - 24, switchH);
                // 56 extra px for the pack row (a 44 px label plus 12 of margin), only while the
                // row is shown.
                int rowExtra = _packLabel.Visible ? 56 : 0;   // 16 de folga + faixa do pacote
                if (rowExtra > 0)
                {
                    _packButton.SetBounds(width - 24 - _packButton.Width, switchH + 10,
                        _packButton.Width, 40);
                    _packLabel.SetBounds(24, switchH + 8,
                        Math.Max(200, width - 24 - _packButton.Width - 40 - 24), 44);
                }
                _formatCard.SetBounds(left, top, width, switchH + 16 + rowExtra);
                top += switchH + 16 + rowExtra + gap;
            }
            // Hidden cards take no space, but their bounds are left unchanged.
            if (!card.Visible) continue;
            // The description wraps in the width left after the card margins and the switch area
            // on the right.
            int switchWidth = width - 24 - 70 - 220;
            int titleH = TextHeight(group.Description, BodyFont, switchWidth);
            int toggleH = Math.Max(64, 40 + titleH + 12);
            toggle.SetBounds(12, 8, width - 24, toggleH);

            int cardH = toggleH + 16;                  // 8 em cima + 8 embaixo
            if (group.Kind == TechOptKind.TimerHelper)
            {
                int infoH = TextHeight(_timerInfo.Text, BodyFont, width - 24 - 48) + 4;
                _timerInfo.SetBounds(36, toggleH + 10, width - 24 - 48, infoH);
                cardH += infoH + 12;
            }
            var note = _notes[group.Id];
            int noteH = TextHeight(note.Text, BodyFont, width - 24 - 48);
            if (noteH > 0)
            {
                // cardH already includes the 8 px bottom margin, so cardH - 8 puts the note right
                // under the content above it.
                note.SetBounds(36, cardH - 8, width - 24 - 48, noteH + 2);
                cardH += noteH + 8;
            }
            else note.SetBounds(36, 0, 0, 0);
            card.SetBounds(left, top, width, cardH);
            top += cardH + gap;
        }
        top += 4;

        // Rodapé: botões na esquerda/direita, avisos embaixo (só mostra o que tem texto).
        int noticeH = TextHeight(_notice.Text, CapFont, width - 48);
        int detailsH = TextHeight(_details.Text, BodyFont, width - 48);
        int y = 20;
        _apply.Location = new Point(24, y);
        _applyNoPoint.Location = new Point(24 + _apply.Width + 12, y);
        _undo.Location = new Point(width - 24 - _undo.Width, y);
        y += 60;
        _notice.SetBounds(24, y, width - 48, noticeH);
        // Empty notice or details add no height, so the footer shrinks to the buttons alone.
        y += noticeH > 0 ? noticeH + 8 : 0;
        _details.SetBounds(24, y, width - 48, detailsH);
        y += detailsH > 0 ? detailsH + 8 : 0;
        int actionsH = y + 12;
        _actions.SetBounds(left, top, width, actionsH);
        top += actionsH + gap + 2;

        // Cartão de medir o relógio.
        _measureDesc.Width = width - 48;
        int dh2 = TextHeight(_measureDesc.Text, BodyFont, width - 48);
        _measureDesc.Height = dh2 + 2;
        int top2 = 48 + dh2 + 12;
        _measure.Location = new Point(24, top2);
        int mw = width - 48 - _measure.Width - 16;
        int rh = TextHeight(_measureResult.Text, BodyFont, mw);
        _measureResult.SetBounds(24 + _measure.Width + 16, top2, mw, Math.Max(44, rh + 4));
        int mh = top2 + Math.Max(44, rh + 4) + 20;
        _measureCard.SetBounds(left, top, width, mh);
        top += mh + Padding.Bottom;

        // top already includes the negative scroll offset; subtracting scroll.Y gives the full
        // content height, for example top 900 at scroll Y -200 gives 1100.
        AutoScrollMinSize = new Size(0, top - scroll.Y);
    }

    protected override void Dispose(bool disposing)
    {
        // The one-second timer is stopped and released with the page, so it never ticks on a
        // disposed control.
        if (disposing) { _tick.Stop(); _tick.Dispose(); }
        base.Dispose(disposing);
    }
}
