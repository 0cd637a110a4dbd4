/*
 * A WinForms page that previews and applies game configuration presets through an
 * IGamePresetService, with backup and undo handled by the service. The constructor builds three
 * cards: a config-file picker, one toggle per preset group, and a before→after plan. It then calls
 * Reload, which recreates the service from the injected factory, discovers config sets and refills
 * the selector. Selection and toggle changes call RefreshPlan, which asks the service for a plan,
 * rebuilds the rows and enables Apply and Undo. Apply and Undo call the service and then
 * RefreshPlan. Each of these paths ends in DoLayout, which stacks everything top to bottom and
 * sets the scrollable height.
 */
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Presets de jogo: grava na configuração que o próprio jogo lê (cfg/ini/cvars), com backup e undo.
/// A tela lista os arquivos de configuração encontrados, mostra o que cada grupo do preset muda
/// (antes → depois) e só grava quando o usuário manda aplicar.
/// </summary>
public sealed class GamePresetsView : UserControl
{
    /// <summary>Cria sempre o serviço do mesmo jogo da aba e mantém a lista do objetivo separada dela.</summary>
    public static Func<IGamePresetService>? FactoryFor(GameEntry? game)
    {
        // A config-file game takes precedence, so the profile lookup is skipped. Otherwise a
        // profile-based factory is returned, or null when neither applies. The lambdas read the
        // static fields when invoked, so a test that replaces ServiceFactory or ProfileFactory
        // after this call still takes effect.
        if (GameConfigPresets.AppliesTo(game)) return () => ServiceFactory();
        var profile = GameProfiles.For(game);
        return profile is null ? null : () => ProfileFactory(profile);
    }

    /// <summary>Fábrica do serviço. Trocável para teste, igual a pasta do jogo na aba Jogo.</summary>
    public static Func<IGamePresetService> ServiceFactory = () => new GameConfigService();

    /// <summary>Fábrica dos presets por perfil de jogo. Trocável para teste, igual ao serviço acima.</summary>
    public static Func<GameProfile, IGamePresetService> ProfileFactory = p => new ProfileConfigService(p);

    /// <summary>Abre a pasta com o que o jogo grava. Trocável, como as fábricas acima.</summary>
    public static Action<string> OpenFolderAction = dir =>
    {
        try
        {
            // The folder is quoted so a path containing spaces reaches explorer as a single
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            /* pasta que não abre não trava: o preset funciona mesmo assim */
        }
    };

    /// <summary>
    /// Margin is the gap between the page edge and each card; Pad is the inner left and right
    /// padding of a card (card width = w − 2·Margin, content width = card width − 2·Pad).
    /// </summary>
    private const int Margin = 32;
    private const int Pad = 28;

    /// <summary>
    /// Not readonly because Reload replaces it with a fresh instance from _make; _make is kept for
    /// exactly that.
    /// </summary>
    private IGamePresetService _svc;
    private readonly Func<IGamePresetService> _make;

    // Rolagem vertical: a página inteira rola, como as outras abas.
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// DoLayout sizes this panel to the full content height so the outer panel's AutoScroll can
    /// scroll it.
    /// </summary>
    private readonly Panel _canvas = new();

    private readonly Label _title;
    private readonly Label _intro;

    // Arquivo de configuração.
    private readonly RoundedPanel _fileCard;
    private readonly Label _fileTitle;
    private readonly DarkSelect _select = new();
    private readonly Label _fileInfo;
    private readonly ModernButton _refresh;
    private readonly ModernButton _openFolder;

    // Preset.
    private readonly RoundedPanel _presetCard;
    private readonly Label _presetTitle, _presetSub;
    private readonly List<SettingToggle> _toggles = [];
    private readonly ModernButton _apply, _undo;
    private readonly Label _status;

    // Antes → depois.
    private readonly RoundedPanel _planCard;
    private readonly Label _planTitle, _planSummary;
    /// <summary>
    /// One entry per planned change that will actually alter the file; RefreshPlan removes and
    /// disposes all four labels of every row before rebuilding.
    /// </summary>
    private readonly List<(Label name, Label cur, Label arrow, Label to)> _rows = [];

    /// <summary>
    /// Result of the last Discover; the selector's indices map one-to-one onto this list, which
    /// Current relies on.
    /// </summary>
    private IReadOnlyList<ConfigSet> _sets = [];
    /// <summary>
    /// Set while Reload refills the selector so SelectedIndexChanged and toggle events do not run
    /// RefreshPlan on half-updated state. Reload calls RefreshPlan itself once at the end.
    /// </summary>
    private bool _loading;

    public IReadOnlyList<SettingToggle> Toggles => _toggles;
    public DarkSelect FileSelect => _select;
    public ModernButton ApplyButton => _apply;
    public ModernButton UndoButton => _undo;
    public ModernButton RefreshButton => _refresh;
    public ModernButton OpenFolderButton => _openFolder;
    public string StatusText => _status.Text;
    public string FileInfoText => _fileInfo.Text;
    public string PlanSummaryText => _planSummary.Text;
    /// <summary>
    /// Flattens each row to "name: current → new" using the formatted texts shown on screen.
    /// </summary>
    public IReadOnlyList<string> PlanRows => _rows.Select(r => r.name.Text + ": " + r.cur.Text + " → " + r.to.Text).ToList();
    public IReadOnlyList<ConfigSet> Sets => _sets;

    /// <summary>
    /// True only when every toggle reports that its text fits; with no toggles it is trivially
    /// true.
    /// </summary>
    public bool TextsFit() => _toggles.All(t => t.TextFits());

    /// <summary>make injetável: é o que permite testar a tela sem escrever a configuração do jogo de verdade.</summary>
    public GamePresetsView(Func<IGamePresetService>? make = null)
    {
        // Without an injected factory the static ServiceFactory is read each time _make runs,
        // rather than being captured once here.
        _make = make ?? (() => ServiceFactory());
        // The toggles below are built once from this instance's Groups. Later Reload calls replace
        // _svc but keep these toggles and their ConfigGroup tags.
        _svc = _make();

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;

        _scroll.BackColor = Theme.Background;
        DarkScrollbar(_scroll);
        _canvas.BackColor = Theme.Background;
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);

        _title = new Label { Text = "Presets de jogo", AutoSize = true, ForeColor = Theme.Text, Font = new Font(Theme.Family, 20f, FontStyle.Bold), BackColor = Theme.Background };
        _intro = new Label
        {
            Text = "Ajustes do jogo gravados no arquivo de configuração dele. O SuperPack faz backup antes de mexer e você desfaz com um clique.",
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5f), BackColor = Theme.Background,
        };
        _canvas.Controls.AddRange([_title, _intro]);
        _intro.Text = "";
        _intro.Visible = false;

        _fileCard = Card();
        _fileTitle = Lbl("Arquivo de configuração do jogo", Pad, 20, 500, 24, new Font(Theme.Family, 12f, FontStyle.Bold), Theme.Text);

        _select.Location = new Point(Pad, 58);
        _select.Size = new Size(400, 34);
        _select.Font = new Font(Theme.Family, 9.5f);
        // Changing the selected file set rebuilds the before→after rows unless Reload is
        // mid-refill.
        _select.SelectedIndexChanged += (_, _) => { if (!_loading) RefreshPlan(); };

        _refresh = Button("Atualizar", "refresh", 130);
        _refresh.Click += (_, _) => Reload();
        _openFolder = Button("Abrir pasta", "openFolder", 140);
        // _svc is read at click time, so the folder comes from the service created by the latest
        // Reload.
        _openFolder.Click += (_, _) => OpenFolderAction(_svc.FolderToOpen);

        _fileInfo = Lbl("", Pad, 104, 600, 36, new Font(Theme.Family, 9f), Theme.TextMuted);
        _fileCard.Controls.AddRange([_fileTitle, _select, _refresh, _openFolder, _fileInfo]);

        _presetCard = Card();
        _presetTitle = Lbl("Preset SOLRITRA FPS", Pad, 20, 500, 24, new Font(Theme.Family, 12f, FontStyle.Bold), Theme.Text);
        _presetSub = Lbl(PresetSubText(), Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _presetCard.Controls.Add(_presetTitle);
        _presetCard.Controls.Add(_presetSub);

        // Each toggle's Tag holds its ConfigGroup, which Chosen casts back when planning and
        // applying.
        foreach (var g in _svc.Groups)
        {
            var t = new SettingToggle
            {
                Title = g.Title, Description = g.Description, WrapDescription = true,
                Checked = g.DefaultOn,
                Tag = g,
                BackColor = Theme.Surface,
            };
            var n = g.Changes.Count;
            // Pluralised hint, e.g. a group with 1 change shows "1 ajuste" and one with 3 shows "3
            // ajustes".
            t.Hint = $"{n} ajuste{(g.Changes.Count == 1 ? "" : "s")}";
            // Initial size only; DoLayout resets each toggle's bounds from the height of its
            // wrapped description.
            t.Size = new Size(600, 90);
            t.CheckedChanged += (_, _) => { if (!_loading) RefreshPlan(); };
            _toggles.Add(t);
            _presetCard.Controls.Add(t);
        }

        _apply = Button("Aplicar preset", "apply", 200, primary: true);
        _apply.Click += (_, _) => ApplyPreset();
        _undo = Button("Desfazer a última aplicação", "undo", 250);
        _undo.Click += (_, _) => UndoLast();
        _status = Lbl("", Pad, 0, 600, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _presetCard.Controls.AddRange([_apply, _undo, _status]);

        _planCard = Card();
        _planTitle = Lbl("O que vai mudar no seu arquivo", Pad, 20, 500, 24, new Font(Theme.Family, 12f, FontStyle.Bold), Theme.Text);
        _planSummary = Lbl("", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _planCard.Controls.Add(_planTitle);
        _planCard.Controls.Add(_planSummary);

        _canvas.Controls.AddRange([_fileCard, _presetCard, _planCard]);
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Every time the page becomes visible it reloads, so the file list and plan are current
        // whenever the tab is shown.
        VisibleChanged += (_, _) => { if (Visible) Reload(); };

        Reload();
    }

    /// <summary>Barrinha de rolagem nas cores da casa.</summary>
    private static void DarkScrollbar(Control c)
        => c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };

    /// <summary>
    /// SetWindowTheme needs a window handle, which is why DarkScrollbar applies it on
    /// HandleCreated. The "DarkMode_Explorer" sub-app name requests the dark Explorer theme for the
    /// scrollbars, and failures are ignored.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string? pszSubAppName, string? pszSubIdList);

    // ===== Layout ============================================================

    private static RoundedPanel Card() => new() { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border };
    /// <summary>
    /// Labels default to the Surface background because they are placed on cards, not on the page.
    /// </summary>
    private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color)
        => new() { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = font, ForeColor = color, BackColor = Theme.Surface };

    /// <summary>
    /// Primary buttons are 46 px tall instead of 42 and use the accent fill, hover and border
    /// colours.
    /// </summary>
    private static ModernButton Button(string text, string name, int width, bool primary = false)
        => new()
        {
            Text = text, Name = name, Radius = 10, Size = new Size(width, primary ? 46 : 42),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, primary ? 9.5f : 9.5f, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.Surface,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
        };

    // ===== Estado ============================================================

    private static int TextHeight(string text, Font font, int width)
        => TextRenderer.MeasureText(text, font, new Size(Math.Max(20, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;

    /// <summary>
    /// The service's Note is appended with a leading space only when it is non-empty. Reload calls
    /// this again because the new service may carry a different note.
    /// </summary>
    private string PresetSubText()
        => "Escolha o que aplicar. O que já estiver igual ou mais baixo no seu arquivo não é mexido, e nada sobe a qualidade do que você deixou menor."
           + (_svc.Note.Length > 0 ? " " + _svc.Note : "");

    /// <summary>
    /// Null when nothing is selected or the index is out of range, e.g. when Discover returned no
    /// sets.
    /// </summary>
    private ConfigSet? Current => _select.SelectedIndex >= 0 && _select.SelectedIndex < _sets.Count ? _sets[_select.SelectedIndex] : null;

    /// <summary>
    /// Groups come out in toggle order; Tag is never null here since the constructor sets it on
    /// every toggle.
    /// </summary>
    private IEnumerable<ConfigGroup> Chosen => _toggles.Where(t => t.Checked).Select(t => (ConfigGroup)t.Tag!);

    /// <summary>Recria o serviço e procura de novo onde está a configuração neste PC.</summary>
    public void Reload()
    {
        // A fresh service on every reload, so discovery starts from a clean instance.
        _svc = _make();
        _presetSub.Text = PresetSubText();
        _loading = true;
        try
        {
            // Recarregar mantém selecionado o mesmo conjunto, se ele ainda existir.
            var keep = Current?.Name;
            _sets = _svc.Discover();
            // Keeps the previous selection by name. For example, with B selected and rediscovered
            // sets [C, B], idx becomes 1. If B is gone, FindIndex gives −1 and Math.Max turns it
            // into 0, and with no prior selection idx is 0 as well.
            var idx = keep is null ? 0 : Math.Max(0, _sets.ToList().FindIndex(s => s.Name == keep));
            _select.SetItems(_sets.Select(s => s.Display), idx);
        }
        finally
        {
            _loading = false;
        }
        RefreshPlan();
    }

    // ===== Antes → depois ====================================================

    /// <summary>Mostra o valor como o arquivo diz: true/false viram ligado/desligado e vazio vira travessão.</summary>
    private static string Fmt(string v) => v.Equals("true", StringComparison.OrdinalIgnoreCase) ? "ligado"
        : v.Equals("false", StringComparison.OrdinalIgnoreCase) ? "desligado"
        : v.Length == 0 ? "—" : v;

    /// <summary>
    /// Rebuilds the plan display for the current set and checked groups; it runs after selection or
    /// toggle changes, Reload, Apply and Undo.
    /// </summary>
    private void RefreshPlan()
    {
        // Old row labels are detached from the card and disposed so repeated refreshes do not
        // accumulate controls.
        foreach (var (a, b, c, d) in _rows)
        {
            _planCard.Controls.Remove(a);
            _planCard.Controls.Remove(b);
            _planCard.Controls.Remove(c);
            _planCard.Controls.Remove(d);
            a.Dispose();
            b.Dispose();
            c.Dispose();
            d.Dispose();
        }
        _rows.Clear();

        var set = Current;
        // With no set, the service's MissingHint is shown and both buttons are disabled. Layout
        // runs and the method returns without calling Plan.
        if (set is null)
        {
            _fileInfo.Text = _svc.MissingHint;
            _planSummary.Text = "Sem arquivo do jogo não há o que mostrar.";
            _apply.Enabled = _undo.Enabled = false;
            DoLayout();
            return;
        }

        // Only file names are listed; the extra sentence appears when the set has more than one
        // file.
        _fileInfo.Text = "Arquivos: " + string.Join(", ", set.Files.Select(Path.GetFileName)) + "."
                         + (set.Files.Count > 1 ? "  O jogo lê o mais recente, então o SuperPack ajusta todos." : "");

        var chosen = Chosen.ToList();
        var plan = _svc.Plan(set, chosen);
        // Only entries with status Changes become rows; AlreadyMatches and missing key or section
        // entries are only counted for the summary.
        var movers = plan.Where(p => p.Status == PlanStatus.Changes).ToList();
        var already = plan.Count(p => p.Status == PlanStatus.AlreadyMatches);
        var missing = plan.Count(p => p.Status is PlanStatus.KeyMissing or PlanStatus.SectionMissing);

        // For example, 3 movers, 1 already matching and 2 missing give "3 ajustes vão mudar · 1 já
        // está assim · 2 não existem nesta versão do jogo.". With no group checked, the summary
        // asks the user to check one instead.
        _planSummary.Text = chosen.Count == 0
            ? "Marque pelo menos um grupo acima."
            : $"{movers.Count} ajuste{(movers.Count == 1 ? " vai mudar" : "s vão mudar")}  ·  {already} já {(already == 1 ? "está" : "estão")} assim"
              + (missing > 0 ? $"  ·  {missing} {(missing == 1 ? "não existe" : "não existem")} nesta versão do jogo" : "") + ".";

        foreach (var p in movers)
        {
            // Created at 0,0 with placeholder widths; DoLayout gives every row its real columns.
            var name = Lbl(p.Label, 0, 0, 100, 22, new Font(Theme.Family, 10f), Theme.Text);
            var cur = Lbl(Fmt(p.Current), 0, 0, 100, 22, new Font(Theme.Family, 10f), Theme.TextMuted);
            cur.TextAlign = ContentAlignment.MiddleRight;
            var arrow = Lbl("→", 0, 0, 24, 22, new Font(Theme.Family, 10f), Theme.TextMuted);
            arrow.TextAlign = ContentAlignment.MiddleCenter;
            var to = Lbl(Fmt(p.New), 0, 0, 100, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Accent);
            _rows.Add((name, cur, arrow, to));
            _planCard.Controls.AddRange([name, cur, arrow, to]);
        }

        // Apply needs at least one checked group and at least one real change. Undo depends only
        // on the service's answer for this set, not on the toggles.
        _apply.Enabled = chosen.Count > 0 && movers.Count > 0;
        _undo.Enabled = _svc.CanUndo(set);
        DoLayout();
    }

    // ===== Ações =============================================================

    private void ApplyPreset()
    {
        var set = Current;
        if (set is null) return;

        // Chosen is evaluated against the toggle state at the moment of the click.
        var report = _svc.Apply(set, Chosen);
        // A failure is reported twice, in the status line in warning colour and in a modal dialog.
        if (!report.Ok)
        {
            SetStatus(report.Error, error: true);
            AppDialog.Show(report.Error, "Preset de jogo", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        else
        {
            // FilesWritten of 0 means the file already matched; otherwise the Changed count is
            // pluralised, e.g. 1 → "1 ajuste aplicado".
            SetStatus(report.FilesWritten == 0
                ? "Nada para mudar: o arquivo já está como o preset pede."
                : $"Pronto: {report.Changed} ajuste{(report.Changed == 1 ? " aplicado" : "s aplicados")}, com backup guardado. Abra o jogo e grave na aba Jogo do Monitor para medir.");
        }
        // Refreshing afterwards shows the new current values and updates whether Undo is
        // available.
        RefreshPlan();
    }

    private void UndoLast()
    {
        var set = Current;
        if (set is null) return;

        // The service restores the set from its backup; the outcome is reported the same way as
        // Apply.
        var report = _svc.Undo(set);
        if (!report.Ok)
        {
            SetStatus(report.Error, error: true);
            AppDialog.Show(report.Error, "Preset de jogo", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        else
        {
            SetStatus("Desfeito: o arquivo voltou ao que era antes da última aplicação.");
        }
        // Rebuilds the plan so the restored values and the new Undo state are shown.
        RefreshPlan();
    }

    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        // Errors use the warning colour and success the accent. Layout is redone because the
        // status height changes the preset card's height.
        _status.ForeColor = error ? Theme.StatusWarning : Theme.Accent;
        DoLayout();
    }

    /// <summary>Posiciona os cartões e ajusta a altura do que há dentro da rolagem.</summary>
    private void DoLayout()
    {
        // Width is floored at 880, so a narrower window scrolls horizontally. For example, a
        // client width of 1000 gives card width 936 and content width 880.
        var w = Math.Max(_scroll.ClientSize.Width, 880);
        var cW = w - Margin * 2; // cartão
        var iW = cW - Pad * 2;   // conteúdo

        _title.Visible = false;
        _title.Location = new Point(Margin, 0);
        _intro.SetBounds(Margin, _title.Bottom + 8, cW, TextHeight(_intro.Text, _intro.Font, cW));

        // y tracks the top of the next card as the cards are stacked with 16 px gaps.
        var y = 24; // primeira linha de cartão

        // Arquivo.
        // Os três controles dividem a linha para que a caixa de seleção não avance sobre os botões.
        _refresh.Location = new Point(cW - Pad - _refresh.Width, 54);
        // Buttons are placed right to left and the selector takes the rest, at least 200 px. With
        // card width 936, refresh sits at 778, open folder at 626, and the selector is 586 wide.
        _openFolder.Location = new Point(_refresh.Left - 12 - _openFolder.Width, 54);
        _select.SetBounds(Pad, 58, Math.Max(200, _openFolder.Left - 12 - Pad), 34);
        _fileInfo.SetBounds(Pad, 106, iW, TextHeight(_fileInfo.Text, _fileInfo.Font, iW));
        // The file card's height follows the bottom of the info text, which can wrap to several
        // lines.
        _fileCard.SetBounds(Margin, y, cW, _fileInfo.Bottom + 22);
        y = _fileCard.Bottom + 16;

        // Preset.
        _presetSub.SetBounds(Pad, 48, iW, TextHeight(_presetSub.Text, _presetSub.Font, iW));
        var ty = _presetSub.Bottom + 14;
        using (var small = new Font(Theme.Family, 8.5f))
        {
            foreach (var t in _toggles)
            {
                // O grupo cresce quando a descrição quebra em mais linhas.
                var need = TextHeight(t.Description, small, iW - 76 - 16);
                // Toggles sit 16 px in from each card edge, 12 px wider than the content area on
                // each side. Their height is at least 70; e.g. a description measuring 40 px gives
                // 34 + 40 + 12 = 86.
                t.SetBounds(16, ty, iW + 24, Math.Max(70, 34 + need + 12));
                ty += t.Height + 4;
            }
        }
        ty += 12;
        _apply.Location = new Point(Pad, ty);
        // Undo is 2 px lower so the 42 px button is vertically centred against the 46 px Apply
        // button.
        _undo.Location = new Point(Pad + _apply.Width + 12, ty + 2);
        ty += _apply.Height + 14;
        // An empty status takes no height and leaves only 8 px of bottom padding instead of 22.
        _status.SetBounds(Pad, ty, iW, _status.Text.Length == 0 ? 0 : TextHeight(_status.Text, _status.Font, iW));
        ty = _status.Bottom + (_status.Text.Length == 0 ? 8 : 22);
        _presetCard.SetBounds(Margin, y, cW, ty);
        y = _presetCard.Bottom + 16;

        // Antes → depois.
        _planSummary.SetBounds(Pad, 48, iW, TextHeight(_planSummary.Text, _planSummary.Font, iW));
        var ry = _planSummary.Bottom + 14;
        const int valW = 170, arrW = 28;
        // The name column gets the leftover width, at least 100; with content width 880 that is
        // 880 − 340 − 28 − 8 = 504.
        var nameW = Math.Max(100, iW - valW * 2 - arrW - 8);
        foreach (var r in _rows)
        {
            // Each row is laid out right to left from the card's right padding: new value, arrow,
            // current value. Rows are 30 px apart.
            r.to.SetBounds(cW - Pad - valW, ry, valW, 24);
            r.arrow.SetBounds(r.to.Left - arrW, ry, arrW, 24);
            r.cur.SetBounds(r.arrow.Left - valW, ry, valW, 24);
            r.name.SetBounds(Pad, ry, nameW, 24);
            ry += 30;
        }
        _planCard.SetBounds(Margin, y, cW, ry + 14);

        // The content height is the plan card's bottom plus a margin; it sizes the canvas and is
        // passed to ScrollExtent.Set for the scroll panel.
        var content = _planCard.Bottom + Margin;
        _canvas.SetBounds(_canvas.Left, _canvas.Top, w, content);
        ScrollExtent.Set(_scroll, content);
    }
}
