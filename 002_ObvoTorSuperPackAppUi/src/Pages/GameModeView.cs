/*
 * Builds the scrolling gaming-mode page: a breadcrumb header, a main card with the on/off button
 * and shortcuts, fixed cards for the steps and features, and a per-game list of advanced
 * adjustments. State is read from GameModeStore into _cfg at construction and again each time the
 * control becomes visible. Render refreshes texts, rebuilds the game rows and then calls DoLayout,
 * which places everything from the scroll panel's width. The apps, history and game dialogs share
 * one overlay panel: BeginModal clears it and creates the card, the caller adds controls, and
 * EndModal or the history's own close button shows it. Saving runs the given action, closes the
 * overlay, re-renders and fires the change callback.
 */
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Modo de Jogo: programas de fundo, jogo com prioridade e serviços em pausa.</summary>
public sealed class GameModeView : UserControl
{
    /// <summary>
    /// Margin is the page's side margin and the space below the last card; Pad is the inner padding
    /// of cards and also the square size of every badge.
    /// </summary>
    private const int Margin = 32;
    private const int Pad = 28;

    private readonly GameModeStore _store;
    private readonly IProcessControl _procs;
    private readonly Action _changed;
    private readonly Action _openLibrary;
    /// <summary>
    /// Returns the name of the game currently running, or null; Render uses it to choose the status
    /// text.
    /// </summary>
    private readonly Func<string?>? _playing;
    private readonly Func<IReadOnlyList<SessionEntry>>? _history;
    /// <summary>
    /// Replaced as a whole on each Reload; Toggle and SaveApps change it in place and then save it
    /// through _store.
    /// </summary>
    private GameModeConfig _cfg;

    private readonly Label _crumbLib, _crumbSep, _title, _activeLabel;
    private readonly Label _heroTitle, _startSub, _stepsTitle, _featTitle, _featSub;
    private readonly RoundedPanel _heroCard, _stepsCard, _featCard;
    private readonly ModernButton _toggle, _apps, _viewGames, _reports;
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>
    /// Filled only by OpenHistoryModal, cleared at each opening and capped at 30 entries, so it
    /// reflects the most recent opening of that dialog.
    /// </summary>
    private readonly List<string> _historyTitles = [];
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _canvas = new();
    /// <summary>
    /// Parallel lists indexed by step or feature position; DoLayout reads index i from all three,
    /// so each list must hold exactly Steps.Length or Features.Length entries in the same order.
    /// </summary>
    private readonly List<Label> _stepBadge = [], _stepTitle = [], _stepDesc = [];
    private readonly List<Label> _featBadge = [], _featName = [], _featDesc = [];

    /// <summary>
    /// Full-size overlay that holds at most one RoundedPanel card, because BeginModal clears its
    /// controls before adding a new card.
    /// </summary>
    private readonly Panel _modal = new();
    /// <summary>
    /// Empty until OpenAppsModal runs, which replaces it with one toggle per known program.
    /// </summary>
    private SettingToggle[] _appToggles = [];
    private TextBox? _others;
    // "" (nenhum), "apps", "history", "game"
    private string _modalKind = "";

    // Lista de jogos (dentro do Ajustes Avançados) e ajustes específicos de um jogo.
    private readonly Func<IReadOnlyList<GameEntry>>? _games;
    private readonly Action? _saveGames;
    private readonly Func<CpuTopology>? _topology;
    /// <summary>
    /// Filled the first time Topology is read and reused on later openings of the game dialog.
    /// </summary>
    private CpuTopology? _topo;
    private readonly RoundedPanel _gamesCard;
    private readonly Label _gamesTitle, _gamesSub, _gamesEmpty;
    /// <summary>
    /// One tuple per game, in the sorted order built by RebuildGames; GameButtons and
    /// GamesSummary(i) index into this order.
    /// </summary>
    private readonly List<(Label name, Label hint, ModernButton btn)> _gameRows = [];
    /// <summary>
    /// Recreated each time OpenGameModal runs; SaveGame reads all four, so a game dialog has to
    /// have been opened before it is called.
    /// </summary>
    private SettingToggle? _tCpu0, _tCcd, _tSmt, _tFso;

    /// <summary>Botões "Ajustar" da lista de jogos.</summary>
    public IReadOnlyList<ModernButton> GameButtons =>
        _gameRows.Select(r => r.btn).ToList();

    /// <summary>Toggles do modal de ajustes de um jogo: CPU 0, segundo CCD, SMT, FSO.</summary>
    public IReadOnlyList<SettingToggle> GameToggles =>
        [_tCpu0!, _tCcd!, _tSmt!, _tFso!];

    /// <summary>Resumo da linha de status (ajustes ativos) do jogo no índice dado.</summary>
    public string GamesSummary(int i) => _gameRows[i].hint.Text;

    public ModernButton ToggleButton => _toggle;
    public ModernButton AppsButton => _apps;
    public bool ModalOpen => _modal.Visible;
    public string ModalKind => _modalKind;
    /// <summary>
    /// Normal means the mode is off; Render and Toggle treat every other profile value as active.
    /// </summary>
    public ModeProfile ActiveProfile => _cfg.Active;
    public GameModeConfig Config => _cfg;
    public IReadOnlyList<SettingToggle> AppToggles => _appToggles;
    public TextBox OthersBox => _others!;
    public string StatusText => _startSub.Text;
    public string ActiveText => _activeLabel.Text;
    public IReadOnlyList<string> FeatureTitles => _featName.Select(l => l.Text).ToList();
    public IReadOnlyList<string> HistoryTitles => _historyTitles;

    /// <summary>Confere se os textos dos cartões cabem na altura dos seus rótulos.</summary>
    public bool TextsFit() =>
        _featName.Concat(_featDesc).Concat(_stepTitle).Concat(_stepDesc).Concat(new[] { _heroTitle, _startSub })
            .All(l => TextRenderer.MeasureText(l.Text, l.Font, new Size(Math.Max(1, l.Width), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height <= l.Height + 1);

    /// <summary>
    /// Only changed and openLibrary have no default. Controls are created first, then Reload
    /// renders the state, and DoLayout is called explicitly because Render skips layout while no
    /// window handle exists.
    /// </summary>
    public GameModeView(GameModeStore store, IProcessControl procs, Action changed, Action openLibrary,
        Func<string?>? playing = null, Func<IReadOnlyList<SessionEntry>>? history = null,
        Func<IReadOnlyList<GameEntry>>? games = null, Action? saveGames = null,
        Func<CpuTopology>? topology = null)
    {
        _store = store;
        _procs = procs;
        _changed = changed;
        _openLibrary = openLibrary;
        _playing = playing;
        _history = history;
        _games = games;
        _saveGames = saveGames;
        _topology = topology;
        // The config is loaded before any control is built so that Render and DoLayout never see a
        // missing _cfg.
        _cfg = store.Load();

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        _scroll.BackColor = Theme.Background;
        // The theme is applied in a HandleCreated handler because SetWindowTheme needs the native
        // window handle, which does not exist yet at this point.
        DarkScrollbar(_scroll);
        _canvas.BackColor = Theme.Background;
        // The canvas grows to the full content height in DoLayout, and the scroll panel scrolls
        // over it.
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);

        _crumbLib = new Label { Text = "Biblioteca", AutoSize = true, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9F), Cursor = Cursors.Hand, BackColor = Theme.Background };
        // Clicking the first crumb goes back to the library through the callback supplied by the
        // owner.
        _crumbLib.Click += (_, _) => _openLibrary?.Invoke();
        _crumbSep = new Label { Text = "/  Modo de Jogo", AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9F, FontStyle.Bold), BackColor = Theme.Background };
        _title = new Label { Text = "Modo de Jogo", AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 20F, FontStyle.Bold), BackColor = Theme.Background };
        _activeLabel = new Label { AutoSize = true, Font = new Font(Theme.Family, 9F, FontStyle.Bold),
            BackColor = Theme.Background };
        // The header labels sit directly on the canvas, which is why they use the page background
        // rather than the card surface.
        _canvas.Controls.AddRange([_crumbLib, _crumbSep, _title, _activeLabel]);

        // Cartão principal: ativar, apps e relatórios
        _heroCard = Card();
        // Only the x, y and height of these two labels matter here; DoLayout overwrites their
        // widths, and the subtitle's height as well.
        _heroTitle = Lbl("Desempenho máximo para jogar", Pad, 22, 400, 26, new Font(Theme.Family, 13F, FontStyle.Bold), Theme.Text);
        _startSub = Lbl("", Pad, 54, 400, 40, new Font(Theme.Family, 9.5F), Theme.TextMuted);
        _heroCard.Controls.Add(_heroTitle);
        _heroCard.Controls.Add(_startSub);

        // The toggle is the only primary button, so it is 46 px tall instead of 42 and its colours
        // are swapped again by Render according to the state.
        _toggle = Btn("Ativar", "toggle", 200, true);
        _toggle.Click += (_, _) => Toggle();
        _apps = Btn("Programas a fechar  ›", "apps", 190, false);
        _apps.Click += (_, _) => OpenAppsModal();
        _reports = Btn("Ver relatórios", "reports", 150, false);
        _reports.Click += (_, _) => OpenHistoryModal();
        _viewGames = Btn("Ver os meus jogos  ›", "viewGames", 190, false);
        _viewGames.Click += (_, _) => _openLibrary?.Invoke();
        _heroCard.Controls.AddRange([_toggle, _apps, _reports, _viewGames]);

        // Como funciona em três passos
        _stepsCard = Card();
        _stepsTitle = Lbl("Como funciona", Pad, 20, 400, 24, new Font(Theme.Family, 12F, FontStyle.Bold), Theme.Text);
        _stepsCard.Controls.Add(_stepsTitle);
        // Each step gets a numbered badge counting from 1, a title and a description, and all
        // three are added to the card together.
        for (int i = 0; i < Steps.Length; i++)
        {
            var badge = new Label { Text = (i + 1).ToString(), Size = new Size(Pad, Pad),
                TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.TextMuted,
                BackColor = Theme.IconBadge, Font = new Font(Theme.Family, 9F, FontStyle.Bold) };
            // The zero location and width of 100 are overwritten by DoLayout; only the font and
            // colour set here persist.
            var t = Lbl(Steps[i].title, 0, 0, 100, 22, new Font(Theme.Family, 10F, FontStyle.Bold), Theme.Text);
            var d = Lbl(Steps[i].desc, 0, 0, 100, 20, new Font(Theme.Family, 9.5F), Theme.TextMuted);
            _stepBadge.Add(badge);
            _stepTitle.Add(t);
            _stepDesc.Add(d);
            _stepsCard.Controls.AddRange([badge, t, d]);
        }

        // O que o Modo de Jogo faz
        _featCard = Card();
        _featTitle = Lbl("O que o Modo de Jogo faz", Pad, 20, 500, 24, new Font(Theme.Family, 12F, FontStyle.Bold), Theme.Text);
        _featSub = Lbl("Tudo isso é aplicado com o jogo aberto e desfeito sozinho quando ele fecha.", Pad, 48, 700, 20,
            new Font(Theme.Family, 9.5F), Theme.TextMuted);
        _featCard.Controls.Add(_featTitle);
        _featCard.Controls.Add(_featSub);
        // Each feature gets a check badge, a name and a description, placed into two columns by
        // DoLayout.
        foreach (var (name, desc) in Features)
        {
            var badge = new Label { Text = "✓", Size = new Size(Pad, Pad), TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Accent, BackColor = Theme.IconBadge,
                Font = new Font(Theme.Family, 10F, FontStyle.Bold) };
            var t = Lbl(name, 0, 0, 100, 22, new Font(Theme.Family, 10F, FontStyle.Bold), Theme.Text);
            var d = Lbl(desc, 0, 0, 100, 20, new Font(Theme.Family, 9.5F), Theme.TextMuted);
            _featBadge.Add(badge);
            _featName.Add(t);
            _featDesc.Add(d);
            _featCard.Controls.AddRange([badge, t, d]);
        }

        // Lista dos jogos encontrados na Biblioteca, com seus
        // próprios ajustes por baixo do modo automático.
        _gamesCard = Card();
        _gamesTitle = Lbl("Ajustes avançados por jogo", Pad, 20, 500, 24,
            new Font(Theme.Family, 12F, FontStyle.Bold), Theme.Text);
        _gamesSub = Lbl("Para quem quer ir além: escolha em quais processadores cada jogo roda e se a tela cheia usa a otimização do Windows. Vale quando o SuperPack está aberto na bandeja.", Pad, 48, 700, 20,
            new Font(Theme.Family, 9.5F), Theme.TextMuted);
        _gamesEmpty = Lbl("Nenhum jogo na Biblioteca ainda. Abra a Biblioteca e clique em Atualizar para procurar os jogos instalados.", Pad, 96, 700, 20,
            new Font(Theme.Family, 9.5F), Theme.TextMuted);
        // Game rows are not created here; RebuildGames adds them to this card on every Render.
        _gamesCard.Controls.AddRange([_gamesTitle, _gamesSub, _gamesEmpty]);

        _canvas.Controls.AddRange([_heroCard, _stepsCard, _featCard, _gamesCard]);

        // Modal (apps / histórico / jogo), por cima da página
        _modal.Dock = DockStyle.Fill;
        // A near-black backdrop that covers the page while a dialog is open.
        _modal.BackColor = Color.FromArgb(10, 12, 14);
        _modal.Visible = false;
        // The card is re-centred whenever the overlay changes size.
        _modal.Resize += (_, _) => CenterModalCard();
        // e.Location and card.Bounds are both in overlay coordinates, so a press anywhere outside
        // the card closes the dialog without saving.
        _modal.MouseDown += (_, e) =>
        {
            var card = ModalCard();
            if (card is not null && !card.Bounds.Contains(e.Location)) CloseModal();
        };
        // The overlay is added after the scroll panel, and each dialog calls BringToFront when it
        // is shown so that it sits above the page.
        Controls.Add(_modal);

        // Layout also runs when the scroll panel resizes, because its client width changes, for
        // example when a scrollbar appears.
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Relê o estado do modo a cada visita à página, para o "Ativado/Desativado"
        // aparecer atualizado.
        VisibleChanged += (_, _) => { if (Visible) Reload(); };
        // Reload renders the texts first so that DoLayout can measure their real heights.
        Reload();
        DoLayout();
    }

    private static void DarkScrollbar(Control c)
    {
        // Aplica o tema escuro do Windows na barra de rolagem (combinar com o visual).
        c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };
    }
    /// <summary>
    /// Shared look for the four page cards.
    /// </summary>
    private static RoundedPanel Card() => new() { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border };
    /// <summary>
    /// Creates a fixed-size label on the card surface colour, for use inside cards; callers that
    /// need other colours or sizes change them afterwards.
    /// </summary>
    private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color)
        => new() { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = font, ForeColor = color, BackColor = Theme.Surface };
    /// <summary>
    /// A primary button is 46 px tall with accent colours, any other is 42 px with surface colours;
    /// Name lets outside code tell the buttons apart.
    /// </summary>
    private static ModernButton Btn(string text, string name, int width, bool primary)
        => new()
        {
            Text = text, Name = name, Radius = 10, Size = new Size(width, primary ? 46 : 42),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.Surface, HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text
        };
    /// <summary>
    /// Returns the height of the text wrapped at the given width, using at least 20 px of width,
    /// plus 2 px; for example, text that wraps to three lines of 17 px gives 53.
    /// </summary>
    private static int TextHeight(string text, Font font, int width)
        => TextRenderer.MeasureText(text, font, new Size(Math.Max(20, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;

    /// <summary>
    /// Reads the saved config again, discarding any unsaved change held in _cfg, and redraws the
    /// page.
    /// </summary>
    public void Reload()
    {
        _cfg = _store.Load();
        Render();
    }

    /// <summary>
    /// Picks one of three status texts: mode off, mode on with a game running, or mode on with
    /// nothing running. The toggle's label and colours are inverted when the mode is active.
    /// </summary>
    private void Render()
    {
        bool active = _cfg.Active != ModeProfile.Normal;
        var playing = _playing?.Invoke();
        _activeLabel.Text = active ? "Ativado" : "Desativado";
        _activeLabel.ForeColor = active ? Theme.Accent : Theme.TextMuted;
        _startSub.Text = !active
            ? "Ative para o SuperPack ajustar o PC enquanto um jogo da Biblioteca estiver aberto. Quando o jogo fecha, tudo volta ao que era."
            : playing is not null
                ? $"Aplicado agora em {playing}. Quando o jogo fechar, tudo volta ao que era."
                : "Ativado. Vale quando você abrir um jogo da Biblioteca, com o SuperPack aberto na bandeja.";
        _toggle.Text = active ? "Desativar" : "Ativar";
        _toggle.FillColor = active ? Theme.Surface : Theme.Accent;
        _toggle.HoverColor = active ? Theme.SurfaceHover : Theme.AccentHover;
        _toggle.BorderColor = Theme.Accent;
        _toggle.ForeColor = active ? Theme.Accent : Theme.OnAccent;
        _toggle.Invalidate();
        // Rows are rebuilt before layout so that the new rows get their positions in the same
        // pass.
        RebuildGames();
        PlaceHeaderBits();
        // Without a handle the control has no final size yet; the constructor calls DoLayout
        // itself after this.
        if (IsHandleCreated) DoLayout();
    }

    /// <summary>Quantos ajustes avançados estão ativos em um jogo (para o resumo da linha).</summary>
    private static int AdjustCount(GameEntry g) =>
        g.SpecificCount + (g.NoFso ? 1 : 0);

    /// <summary>Reconstrói a lista de jogos a partir do estado atual.</summary>
    private void RebuildGames()
    {
        // The old rows are removed and disposed before new ones are created, so repeated renders
        // do not pile up controls on the card.
        foreach (var r in _gameRows)
        {
            _gamesCard.Controls.Remove(r.name);
            _gamesCard.Controls.Remove(r.hint);
            _gamesCard.Controls.Remove(r.btn);
            r.name.Dispose();
            r.hint.Dispose();
            r.btn.Dispose();
        }
        _gameRows.Clear();

        // A missing callback counts as an empty list, which shows the "no games" label instead of
        // any rows.
        var games = _games?.Invoke() ?? [];
        _gamesEmpty.Visible = games.Count == 0;
        // Sorted by name, ignoring case, in the current culture; button and summary indexes follow
        // this sorted order, not the order the callback returned.
        foreach (var g in games.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var adjust = AdjustCount(g);
            var name = Lbl(g.Name, Pad, 0, 300, 22, new Font(Theme.Family, 10F, FontStyle.Bold), Theme.Text);
            name.AutoEllipsis = true;
            // Singular or plural text: 1 gives "1 ajuste ativo", 2 gives "2 ajustes ativos", and 0
            // gives "Nenhum ajuste" in the muted colour.
            var hint = Lbl(adjust == 0 ? "Nenhum ajuste" : $"{adjust} ajuste{(adjust == 1 ? "" : "s")} ativo{(adjust == 1 ? "" : "s")}",
                Pad, 0, 300, 18, new Font(Theme.Family, 9F),
                adjust == 0 ? Theme.TextMuted : Theme.Accent);
            // Each button's handler is bound to its own game entry, so clicking it opens the
            // dialog for that game.
            var captured = g;
            var btn = Btn("Ajustar  ›", "game", 150, false);
            btn.Click += (_, _) => OpenGameModal(captured);
            _gamesCard.Controls.AddRange([name, hint, btn]);
            _gameRows.Add((name, hint, btn));
        }
    }

    /// <summary>
    /// Switches between Normal and GamingMode; any profile other than Normal switches to Normal.
    /// Saves first, then redraws, then notifies the owner.
    /// </summary>
    private void Toggle()
    {
        _cfg.Active = _cfg.Active == ModeProfile.Normal ? ModeProfile.GamingMode : ModeProfile.Normal;
        _store.Save(_cfg);
        Render();
        _changed?.Invoke();
    }

    /// <summary>
    /// The status label is placed 16 px to the right of the "/ Modo de Jogo" crumb, so this must
    /// run after the crumbs are positioned, as DoLayout does.
    /// </summary>
    private void PlaceHeaderBits()
    {
        // O título fica oculto e o estado vai à direita do "/ Modo de Jogo"
        _title.Visible = false;
        _title.Location = new Point(Margin, 46);
        _activeLabel.Location = new Point(_crumbSep.Right + 16, 22);
    }

    private void DoLayout()
    {
        // Content is laid out for a width of at least 880 px; at a 1000 px client width, the
        // usable width is 1000 - 64 = 936.
        int pageW = Math.Max(_scroll.ClientSize.Width, 880);
        int width = pageW - Margin * 2;
        int left = Margin;

        _crumbLib.Location = new Point(left, 22);
        _crumbSep.Location = new Point(_crumbLib.Right + 6, 22);
        PlaceHeaderBits();

        // Cartão principal
        int y = 60;
        // Reserves room for the 200 px toggle and a 24 px gap: at a width of 936, the text gets
        // 936 - 56 - 200 - 24 = 656 px.
        int heroW = width - Pad * 2 - 200 - 24; // largura do texto até os botões
        _heroTitle.Width = heroW;
        _startSub.Width = heroW;
        // The subtitle's height follows its wrapped text, so the row of buttons below moves down
        // when the status text is longer.
        _startSub.Height = TextHeight(_startSub.Text, _startSub.Font, heroW);
        _toggle.Location = new Point(width - Pad - _toggle.Width, 22);
        // The buttons sit 18 px below the subtitle but never above y = 90 (Pad + 62).
        int btnY = Math.Max(_startSub.Bottom + 18, Pad + 62);
        int bx = Pad;
        foreach (var b in new[] { _apps, _reports, _viewGames })
        {
            b.Location = new Point(bx, btnY);
            bx += b.Width + 12;
        }
        // Card height is the button row's top, plus the 42 px button, plus 24 px of bottom
        // padding.
        _heroCard.SetBounds(left, y, width, btnY + 42 + 24);
        y = _heroCard.Bottom + 16;

        // Como funciona
        const int gap = 24;
        // Equal columns with 24 px gaps: at a width of 936 with three steps, (936 - 56 - 48) / 3 =
        // 277 px each.
        int stepW = (width - (Pad * 2) - gap * (Steps.Length - 1)) / Steps.Length;
        int stepRow = 0;
        for (int i = 0; i < Steps.Length; i++)
        {
            // Each column starts at its badge; the title and description start 40 px to the right
            // of that point.
            int x = Pad + i * (stepW + gap);
            _stepBadge[i].Location = new Point(x, 62);
            _stepTitle[i].SetBounds(x + 40, 62, stepW - 40, 22);
            int dh = TextHeight(_stepDesc[i].Text, _stepDesc[i].Font, stepW - 40);
            _stepDesc[i].SetBounds(x + 40, 88, stepW - 40, dh);
            // The row height follows the tallest column: the 26 px title band plus that column's
            // wrapped description.
            stepRow = Math.Max(stepRow, 26 + dh);
        }
        // The card height is 62 px above the row plus 26 px below it.
        _stepsCard.SetBounds(left, y, width, 62 + stepRow + 26);
        y = _stepsCard.Bottom + 16;

        // O que o Modo de Jogo faz (duas colunas)
        _featSub.Width = width - Pad * 2;
        // Two feature columns: at a width of 936, (936 - 56 - 24) / 2 = 428 px each.
        int colW = (width - Pad * 2 - gap) / 2;
        int fy = 92; // faixa do cabeçalho do card (título + subtítulo)
        int rowH = 0;
        for (int i = 0; i < Features.Length; i++)
        {
            // Even indexes go in the left column and odd ones in the right. A row advances after
            // the right column or after the last item, so the 11 features make 6 rows and the last
            // one holds a single item.
            int col = i % 2;
            int x = Pad + col * (colW + gap);
            _featBadge[i].Location = new Point(x, fy);
            _featName[i].SetBounds(x + 40, fy, colW - 40, 22);
            int dh = TextHeight(_featDesc[i].Text, _featDesc[i].Font, colW - 40);
            _featDesc[i].SetBounds(x + 40, fy + 26, colW - 40, dh);
            rowH = Math.Max(rowH, 26 + dh);
            if (col == 1 || i == Features.Length - 1)
            {
                // The next row starts 22 px below the tallest item of this row.
                fy += rowH + 22;
                rowH = 0;
            }
        }
        // After the loop, fy already includes the trailing 22 px gap, so Pad - gap adds 4 more px,
        // leaving 26 px below the last row.
        _featCard.SetBounds(left, y, width, fy + Pad - gap);
        y = _featCard.Bottom + 16;

        // Lista de jogos (dentro do Ajustes Avançados): cabeçalho, vazio ou os jogos
        // da Biblioteca, cada um com o resumo dos seus ajustes e o botão "Ajustar".
        _gamesSub.Width = width - Pad * 2;
        _gamesSub.Height = TextHeight(_gamesSub.Text, _gamesSub.Font, width - Pad * 2);
        // The list starts 16 px below the subtitle, whose height depends on the wrapped text.
        int gy = _gamesSub.Bottom + 16;
        // The "no games" label is only positioned when there are no rows; its visibility is set by
        // RebuildGames, and it takes up Pad (28) px of height.
        if (_gameRows.Count == 0)
        {
            _gamesEmpty.Width = width - Pad * 2;
            _gamesEmpty.Location = new Point(Pad, gy);
            gy += Pad;
        }
        // Each row is 56 px tall. Name and hint are 170 px narrower than the content so they do
        // not overlap the 150 px right-aligned button.
        const int gameRowH = 56;
        foreach (var (name, hint, btn) in _gameRows)
        {
            name.SetBounds(Pad, gy + 4, width - Pad * 2 - 170, 22);
            hint.SetBounds(Pad, gy + 26, width - Pad * 2 - 170, 18);
            btn.Location = new Point(width - Pad - btn.Width, gy + 3);
            gy += gameRowH;
        }
        // 12 px of padding below the last row or the empty message.
        _gamesCard.SetBounds(left, y, width, gy + 12);

        // The canvas height and the scroll extent both use the content bottom plus Margin, so the
        // last card has space below it when scrolled to the end.
        int contentBottom = _gamesCard.Bottom + Margin;
        _canvas.SetBounds(_canvas.Left, _canvas.Top, pageW, contentBottom);
        ScrollExtent.Set(_scroll, contentBottom);
    }

    // ---------- Modais ----------

    private RoundedPanel? ModalCard() => _modal.Controls.OfType<RoundedPanel>().FirstOrDefault();

    /// <summary>
    /// Both coordinates are clamped to 0, so when the overlay is smaller than the card its top-left
    /// corner stays inside the overlay.
    /// </summary>
    private void CenterModalCard()
    {
        var card = ModalCard();
        if (card is not null)
            card.Location = new Point(Math.Max(0, (_modal.Width - card.Width) / 2),
                Math.Max(0, (_modal.Height - card.Height) / 2));
    }

    /// <summary>
    /// Only hides the overlay and clears the kind; the card stays until the next BeginModal clears
    /// it, and nothing is saved or rendered again.
    /// </summary>
    public void CloseModal()
    {
        _modal.Visible = false;
        _modalKind = "";
    }

    /// <summary>Prepara o cartão do modal (título + subtítulo); o chamador adiciona os controles e
    /// termina com <see cref="EndModal"/>.</summary>
    private RoundedPanel BeginModal(string kind, string title, string subtitle, int height, int width = 520)
    {
        // Removes the previous card so that ModalCard and CenterModalCard only ever see the new
        // one.
        _modal.Controls.Clear();
        _modalKind = kind;
        // Height is the requested value capped by the overlay height minus 24, but never below
        // 420: with 640 requested and a 500 px overlay it becomes max(420, 476) = 476; with a 300
        // px overlay it becomes 420.
        var card = new RoundedPanel
        {
            Radius = 18, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Size = new Size(width, Math.Min(height, Math.Max(420, _modal.Height - 24)))
        };
        // Cabeçalho fixo (título + subtítulo).
        const int headY = 22, headH = 28, subY = 56, subH = 40;
        // Title and subtitle have fixed heights inside a 24 px side margin; content added by
        // callers starts below about y = 100.
        card.Controls.Add(Lbl(title, 24, headY, width - 48, headH, new Font(Theme.Family, 14F, FontStyle.Bold), Theme.Text));
        card.Controls.Add(Lbl(subtitle, 24, subY, width - 48, subH, new Font(Theme.Family, 8.5F), Theme.TextMuted));
        _modal.Controls.Add(card);
        return card;
    }

    /// <summary>
    /// Two 230 px buttons placed 66 px above the card's bottom: 24 + 230 + 12 + 230 + 24 = 520,
    /// which matches the default card width.
    /// </summary>
    private void EndModal(RoundedPanel card, Action save)
    {
        var save_btn = new ModernButton
        {
            Text = "Salvar", Radius = 10, Size = new Size(230, 42),
            Location = new Point(24, card.Height - 66), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent, Name = "save"
        };
        var cancel = new ModernButton
        {
            Text = "Cancelar", Radius = 10, Size = new Size(230, 42),
            Location = new Point(266, card.Height - 66), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border,
            ForeColor = Theme.Text, Name = "cancel"
        };
        // Order on save: apply the dialog's action, close, redraw so that the game rows and status
        // reflect the change, then notify the owner.
        save_btn.Click += (_, _) => { save(); CloseModal(); Render(); _changed?.Invoke(); };
        cancel.Click += (_, _) => CloseModal();
        card.Controls.Add(save_btn);
        card.Controls.Add(cancel);
        // The overlay is shown and raised before centering, once the card's final size is known.
        _modal.Visible = true;
        _modal.BringToFront();
        CenterModalCard();
    }

    /// <summary>
    /// Unlike the other dialogs, this one has no save step: it builds its own single close button
    /// instead of calling EndModal.
    /// </summary>
    public void OpenHistoryModal()
    {
        var card = BeginModal("history", "Relatórios das sessões",
            "Cada partida com o Modo de Jogo ativo: o que o SuperPack mudou, o que já estava certo e o que deu problema.", 640, 600);
        // The scrolling area fills the space between the 100 px header and the 80 px reserved at
        // the bottom for the close button.
        var area = new Panel { Location = new Point(8, 100), Size = new Size(card.Width - 16, card.Height - 100 - 80), AutoScroll = true, BackColor = Theme.Surface };
        DarkScrollbar(area);
        var sessions = _history?.Invoke() ?? [];
        _historyTitles.Clear();
        int iy = 8;
        // Text width is fixed at 528 px to fit inside the 600 px card and the 584 px area with a
        // 16 px indent.
        int width = 528;
        if (sessions.Count == 0)
        {
            area.Controls.Add(Lbl(
                  "Nenhuma sessão ainda. Ative o Modo de Jogo e abra um jogo da Biblioteca, com o SuperPack aberto na bandeja.",
                  16, iy, width, 40, new Font(Theme.Family, 9.5F), Theme.TextMuted));
        }
        // Shows at most the first 30 sessions in the order the callback returns them.
        foreach (var s in sessions.Take(30))
        {
            var title = s.Game;
            _historyTitles.Add(title);
            // For a finished session, shows the end time and duration rounded to whole minutes, at
            // least 1: from 20:00 to 20:44:40 gives 44.67, shown as 45 min; a 20-second session
            // rounds to 0 and is shown as 1 min.
            var dur = s.End is { } e
                ? $" → {e:HH:mm}  ·  {Math.Max(1, (int)Math.Round((e - s.Start).TotalMinutes))} min"
                : "  ·  em andamento";
            var when = $"{s.Start:dd/MM/yyyy HH:mm}{dur}";
            var lines = new List<string>();
            // When nothing was applied, the "nothing changed" line appears only if there were also
            // no errors; the errors then appear on their own line.
            if (s.Applied.Count > 0) lines.Add("Aplicado: " + string.Join("; ", s.Applied));
            else if (s.Errors.Count == 0) lines.Add("Nada foi alterado: o seu PC já estava como o Modo de Jogo pede.");
            if (s.AlreadyOk.Count > 0) lines.Add("Já estava certo: " + string.Join("; ", s.AlreadyOk));
            if (s.Errors.Count > 0) lines.Add("Problemas: " + string.Join("; ", s.Errors));
            if (s.Note.Length > 0) lines.Add(s.Note);
            var body = string.Join("\n", lines);
            var font = new Font(Theme.Family, 9F);
            // The body is measured at the 528 px width with up to 2000 px of height, plus 4 px, so
            // that the whole text fits in a non-auto-size label.
            int bodyH = TextRenderer.MeasureText(body, font, new Size(width, 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 4;

            area.Controls.Add(Lbl(title, 16, iy, width, 22, new Font(Theme.Family, 10.5F, FontStyle.Bold), Theme.Text));
            area.Controls.Add(Lbl(when, 16, iy + 24, width, 18, new Font(Theme.Family, 8.5F), Theme.TextMuted));
            var bodyLbl = Lbl(body, 16, iy + 46, width, bodyH, font, Theme.TextMuted);
            bodyLbl.AutoSize = false;
            area.Controls.Add(bodyLbl);
            // The next entry starts 18 px below this body; the divider is drawn 10 px above that
            // point, which is 8 px below the body.
            iy += 46 + bodyH + 18;
            area.Controls.Add(new Panel { Location = new Point(16, iy - 10), Size = new Size(width, 1), BackColor = Theme.Border });
        }
        // Scrolling extends 8 px past the last divider.
        area.AutoScrollMinSize = new Size(0, iy + 8);
        card.Controls.Add(area);
        var close = new ModernButton
        {
            Text = "Fechar", Radius = 10, Size = new Size(card.Width - 48, 42),
            Location = new Point(24, card.Height - 66), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border,
            ForeColor = Theme.Text, Name = "close"
        };
        close.Click += (_, _) => CloseModal();
        card.Controls.Add(close);
        _modal.Visible = true;
        _modal.BringToFront();
        CenterModalCard();
    }

    // ---------- Ajustes por jogo ----------

    /// <summary>Topologia da CPU (cacheada), para a página saber quais ajustes o processador suporta.</summary>
    private CpuTopology Topology => _topo ??= (_topology ?? CpuTopologyReader.Read)();

    /// <summary>Monta uma linha de ajuste (toggle) no card e a devolve.</summary>
    private SettingToggle GameRow(RoundedPanel card, int i, string title, string badge, string desc)
    {
        // Rows are 98 px apart starting at y = 104: tops at 104, 202, 300 and 398, each 90 px
        // tall, so with a 570 px card the fourth row ends at 488, above the buttons at 504.
        var t = new SettingToggle
        {
            Title = title, Description = desc, Hint = badge, WrapDescription = true,
            Location = new Point(8, 104 + i * 98), Size = new Size(504, 90),
            BackColor = Theme.Surface
        };
        card.Controls.Add(t);
        return t;
    }

    /// <summary>Ajustes avançados de um jogo da lista (modal "Ajustar" de cada jogo).</summary>
    public void OpenGameModal(GameEntry g)
    {
        var card = BeginModal("game", "Ajustes de " + g.Name,
            "O SuperPack aplica quando o jogo abre, enquanto estiver aberto na bandeja.", 570, 520);
        // The toggles are created new for each opening and stored in fields, so GameToggles and
        // SaveGame act on the dialog most recently opened.
        _tCpu0 = GameRow(card, 0, "Desativar CPU 0", "Seguro",
            "Mantém o jogo fora do processador mais disputado pelo Windows, para rodar de forma mais fluida.");
        _tCcd = GameRow(card, 1, "Desativar o segundo CCD", "",
            "Roda o jogo só no primeiro chip, para tempos de quadro mais consistentes em Ryzen de dois chips.");
        _tSmt = GameRow(card, 2, "Desativar SMT / Hyper-Threading", "Avançado",
            "Roda o jogo só nos núcleos físicos, para tempos de quadro mais previsíveis.");
        _tFso = GameRow(card, 3, "Desativar otimizações de tela cheia", "Atenção",
            "O jogo roda em tela cheia de verdade, sem a janela otimizada do Windows. Pode tirar travadas e input lag, ou piorar: teste.");

        var topo = Topology;
        _tCpu0!.Checked = g.NoCpu0;
        // CCD and SMT are shown as checked only when the processor supports them, and are disabled
        // otherwise, so their saved flags can only be turned on where supported.
        _tCcd!.Checked = g.SingleCcd && topo.HasSecondCcd;
        _tSmt!.Checked = g.NoSmt && topo.HasSmt;
        _tFso!.Checked = g.NoFso;
        _tCcd.Enabled = topo.HasSecondCcd;
        _tCcd.Hint = topo.HasSecondCcd ? "" : "Não suportado";
        _tSmt.Enabled = topo.HasSmt;

        // The save action is bound to this game entry, which SaveGame changes in place.
        EndModal(card, () => SaveGame(g));
    }

    /// <summary>Aplica os toggles do modal ao jogo (NoCpu0/SingleCcd/NoSmt) e, se a
    /// otimização de tela cheia mudou, grava (ou remove) a flag na chave do .exe.</summary>
    public void SaveGame(GameEntry g)
    {
        // Masks with the topology again, so an unsupported option is stored as false whatever the
        // toggle shows.
        var topo = Topology;
        g.NoCpu0 = _tCpu0!.Checked;
        g.SingleCcd = _tCcd!.Checked && topo.HasSecondCcd;
        g.NoSmt = _tSmt!.Checked && topo.HasSmt;
        // The registry is touched only when the fullscreen option changed; an exception from
        // GameFso.Set is caught, and g.NoFso keeps the new value either way.
        if (_tFso!.Checked != g.NoFso)
        {
            g.NoFso = _tFso.Checked;
            try { GameFso.Set(FsoRegistryFactory(), g.ExePath, g.NoFso); } catch { }
        }
        // The entry has already been changed in place, so the callback persists whatever list
        // holds it.
        _saveGames?.Invoke();
    }

    /// <summary>Fábrica do registro de FSO do modo de jogo. Por padrão o registro real;
    /// pode ser trocada por outra implementação.</summary>
    public static Func<IRegistryAccess> FsoRegistryFactory = () => new RealRegistry();

    /// <summary>
    /// The array order is the display order, and its length sets how many two-column rows DoLayout
    /// creates.
    /// </summary>
    private static readonly (string title, string desc)[] Features =
    [
        ("Modo Jogo do Windows", "O Windows dá prioridade ao jogo e segura atualizações de driver e notificações enquanto você joga."),
        ("Sem gravação em segundo plano", "Desliga a gravação da Barra de Jogos do Xbox, que gasta processador e placa de vídeo o tempo todo."),
        ("Prioridade para o jogo", "O jogo recebe fatias de processador maiores que os programas de fundo, e o sistema responde mais rápido a ele."),
        ("Fecha programas dispensáveis", "Fecha OneDrive, Teams, atualizadores e outros da lista (você escolhe em \"Programas a fechar\"). Lojas de jogos e o Windows nunca são fechados."),
        ("Prioridade alta no jogo", "O processo do jogo passa à frente dos outros na fila do processador e sai do modo de economia de energia do Windows. Some sozinho quando o jogo fecha."),
        ("Memória livre para o jogo", "Quando o cache do Windows (memória em espera) está grande e a RAM livre está curta, esvazia esse cache para o jogo ter mais memória logo ao abrir."),
        ("Serviços pesados em pausa", "Para Pesquisa do Windows, SysMain, telemetria, Otimização de Entrega e outros que gastam disco, CPU e internet. Voltam sozinhos quando o jogo fecha."),
        ("Plano de energia SOLRITRA", "Usa o plano de energia SOLRITRA (baixa latência) durante o jogo e volta ao seu plano quando o jogo fecha."),
        ("Todos os núcleos ativos", "Impede o processador de \"dormir\" núcleos, o que evita engasgos no meio da partida."),
        ("Jogo fora do processador 0", "Tira o jogo do processador 0, o mais disputado pelo Windows."),
        ("Placa de vídeo de alto desempenho", "Pede a placa de vídeo mais forte e prioridade de GPU para o jogo (útil em notebook com duas placas)."),
    ];

    /// <summary>
    /// The number of entries sets how many equal columns the steps card is divided into.
    /// </summary>
    private static readonly (string title, string desc)[] Steps =
    [
        ("Deixe ativado", "Basta o Modo de Jogo ficar ativado e o SuperPack aberto na bandeja."),
        ("Abra um jogo da Biblioteca", "Quando o jogo abre, o SuperPack aplica tudo o que está na lista abaixo."),
        ("Feche o jogo", "Tudo volta ao que era antes. O que já estava certo no seu PC não é mexido."),
    ];

    /// <summary>Abre o modal com os programas a fechar quando um jogo abre.</summary>
    public void OpenAppsModal()
    {
        var card = BeginModal("apps", "Programas a fechar",
            "Fechados quando um jogo abre. Quem tem janela é avisado antes de fechar. Lojas de jogos e o Windows nunca são fechados.", 640, 520);

        // Lista rolável dos programas conhecidos.
        var list = new Panel { Location = new Point(8, 100), Size = new Size(card.Width - 16, card.Height - 126 - 8 - 100),
            AutoScroll = true, BackColor = Theme.Surface };
        // Gives the inner list the same dark scrollbar theme as the page.
        DarkScrollbar(list);
        // Current close list, matched without regard to case, to decide which toggles start
        // checked.
        var have = new HashSet<string>(_cfg.AppsToClose, StringComparer.OrdinalIgnoreCase);
        // One toggle per known program, each 62 px apart; Tag holds the exe name that SaveApps
        // reads back.
        _appToggles = new SettingToggle[ModeProfiles.Known.Count];
        for (int i = 0; i < _appToggles.Length; i++)
        {
            var k = ModeProfiles.Known[i];
            var t = new SettingToggle
            {
                Title = k.Label, Description = k.Exe + ".exe",
                Checked = have.Contains(k.Exe), Tag = k.Exe,
                Location = new Point(0, i * 62), Size = new Size(486, 60),
                BackColor = Theme.Surface
            };
            _appToggles[i] = t;
            list.Controls.Add(t);
        }
        list.AutoScrollMinSize = new Size(0, _appToggles.Length * 62);
        card.Controls.Add(list);

        card.Controls.Add(Lbl("Outros programas (nomes dos .exe, separados por vírgula)",
            24, card.Height - 126, 472, 18, new Font(Theme.Family, 8.5F), Theme.TextMuted));
        // Only names outside the known list go into the text box; known programs appear only as
        // toggles.
        var known = new HashSet<string>(ModeProfiles.Known.Select(k => k.Exe), StringComparer.OrdinalIgnoreCase);
        _others = new TextBox
        {
            Location = new Point(24, card.Height - 104), Size = new Size(472, 26),
            BackColor = Theme.Background, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font(Theme.Family, 9.5F),
            Text = string.Join(", ", _cfg.AppsToClose.Where(a => !known.Contains(a)))
        };
        card.Controls.Add(_others);

        // The save action is SaveApps, run by the dialog's save button before the overlay closes.
        EndModal(card, SaveApps);
    }

    /// <summary>Grava os toggles e os "outros". Se a lista for a padrão, zera a personalização.</summary>
    public void SaveApps()
    {
        // Starts from the exe names of the checked toggles.
        var apps = _appToggles.Where(t => t.Checked).Select(t => (string)t.Tag!).ToList();
        if (_others is not null)
        {
            // Entries are separated by commas or semicolons, trimmed, and empty ones dropped.
            foreach (var raw in _others.Text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())) // net48: sem TrimEntries
            {
                // Strips a trailing ".exe" and lowercases: " Discord.EXE" becomes "discord". Names
                // in ModeProfiles.Protected and names already in the list are skipped.
                var exe = raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? raw[..^4] : raw;
                exe = exe.ToLowerInvariant();
                if (exe.Length > 0 && !ModeProfiles.Protected.Contains(exe) && !apps.Contains(exe)) apps.Add(exe);
            }
        }

        // When the result has the same count as the defaults and contains all of them, CloseApps
        // is set to null instead of a copy of the default list.
        bool defaultApps = apps.Count == ModeProfiles.DefaultApps().Count && ModeProfiles.DefaultApps().All(apps.Contains);
        _cfg.CloseApps = defaultApps ? null : apps;
        _store.Save(_cfg);
    }

    /// <summary>
    /// Escape closes an open dialog without saving and is consumed; any other key, or Escape with
    /// no dialog open, goes to the base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc fecha o modal aberto
        if (keyData == Keys.Escape && _modal.Visible)
        {
            CloseModal();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
