/*
 * Builds a settings tab for a screen colour filter applied through the video card, laid out as
 * three cards: filter editing (presets, five sliders, apply, save, delete, hotkey), automatic
 * switching per game, and a read-only list of displays. Two pieces of state drive it: _s, the
 * settings read from and written back to _kit.Store after each change, and _draft, the filter
 * being edited. ReloadAll reloads both and rebuilds the dynamic controls while _loading is set,
 * and every change handler checks that flag so programmatic updates are not saved back. Slider and
 * preset changes update _draft, save it, refresh the visuals and reapply when the filter is
 * manually on. DoLayout positions every control by hand in one top-to-bottom pass.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Filters;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Aba de filtro de cor: o SuperPack muda as cores da TELA pela placa de video, sem entrar
/// no jogo. Liga e desliga sozinho com o jogo, com atalho e filtro por jogo.
/// </summary>
public sealed class GameFiltersView : UserControl
{
    /// <summary>
    /// Edge is the outer margin around the cards, and Pad is the inner margin inside each card.
    /// </summary>
    private const int Edge = 32;
    private const int Pad = 24;

    private readonly FilterKit _kit;
    private readonly Func<IReadOnlyList<GameEntry>> _library;
    /// <summary>
    /// Debounce timer for live reapplying: each slider move restarts it, so a drag produces one
    /// Apply about 90 ms after the last move.
    /// </summary>
    private readonly System.Windows.Forms.Timer _reapply = new() { Interval = 90 };

    private readonly List<ModernButton> _presetButtons = [];
    /// <summary>
    /// One row per library game; the stored game id is the key used in _s.PerGame.
    /// </summary>
    private readonly List<(Label, DarkSelect, string)> _gameRows = [];            // (rotulo, seletor, gameId)
    /// <summary>
    /// Title and detail labels per display, kept so they can be removed and disposed on rebuild.
    /// </summary>
    private readonly List<(Label, Label)> _displayRows = [];                      // (titulo, detalhe)

    // Topo
    private readonly Label _intro;

    // Card principal: filtro + atalho
    private readonly RoundedPanel _filterCard;
    private readonly Label _fTitle;
    private readonly Label _fSub;
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _canvas = new();
    private readonly Label _status;

    // Card ligar sozinho
    private readonly RoundedPanel _autoCard;
    private readonly Label _aTitle;
    private readonly Label _aSub;
    private readonly SettingToggle _auto;
    private readonly Label _aDefault;
    private readonly DarkSelect _defaultSelect;
    private readonly Label _gamesTitle;
    private readonly Label _gamesEmpty;
    private readonly Label _aNote;

    // Card telas
    private readonly RoundedPanel _displayCard;
    private readonly Label _dTitle;
    private readonly Label _dSub;
    private readonly Label _dNote;

    // Controles
    private readonly (Label Name, FlatSlider Slider, Label Value)[] _sliders;
    private readonly ModernButton _apply;
    private readonly ModernButton _save;
    private readonly ModernButton _delete;
    private readonly Label _keyLabel;
    private readonly HotKeyBox _keyBox = new() { Name = "togglekey", BackColor = Theme.Surface };
    private readonly Label _keyHint;
    /// <summary>
    /// Last hotkey that registered successfully, restored into the box when a new combination is
    /// rejected.
    /// </summary>
    private HotKey _lastKey = new();

    /// <summary>
    /// Win32 SetWindowTheme from uxtheme.dll, used only to give the scroll panel's scrollbars the
    /// dark theme.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string? pszSubIdList);

    public GameFiltersView(FilterKit kit, Func<IReadOnlyList<GameEntry>>? library = null)
    {
        _kit = kit;
        _library = library ?? (() => new List<GameEntry>());
        // _s and _draft are declared further down but must be set here before any handler or
        // ReloadAll can read them.
        _s = _kit.Store.Load();
        // Starts from the saved draft or, when none exists, from the "Competitivo" preset; the
        // result is a copy passed through Clamp, so editing it never touches the preset object.
        _draft = (_s.Draft ?? FilterPresets.Find("Competitivo")!.Clone()).Clone().Clamp();

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;

        _scroll.BackColor = Theme.Background;
        DarkScrollbar(_scroll);
        _canvas.BackColor = Theme.Background;
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);

        _intro = new Label
        {
            Text = "Muda as cores da tela pela própria placa de vídeo: não entra no jogo, não gasta FPS e os anti-cheat não enxergam. Escolha um filtro pronto ou ajuste à mão, e deixe ligar sozinho quando o jogo abrir.",
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f),
            BackColor = Theme.Background
        };
        _canvas.Controls.Add(_intro);
        _intro.Text = "";
        _intro.Visible = false;

        // Card 1: filtro (presets + barras + acoes)
        _filterCard = Card();
        _fTitle = Lbl("Filtro", Pad, 18, 400, Pad, SemiBold(12f), Theme.Text);
        _fSub = Lbl("Escolha um pronto ou mexa nas barras. Ligado, a mudança aparece na hora.", Pad, 46, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _filterCard.Controls.AddRange([_fTitle, _fSub]);

        string[] sliderNames = ["Brilho", "Contraste", "Gama (sombras)", "Saturação", "Tom quente (luz azul)"];
        _sliders = new (Label, FlatSlider, Label)[5];
        // Each row is minimum, maximum and step per slider; gamma is stored times 100, so 60..220
        // means 0.60..2.20.
        int[,] ranges = { { -30, 30, 1 }, { -30, 30, 1 }, { 60, 220, 5 }, { 0, 200, 5 }, { 0, 100, 5 } };
        // Origin per slider; gamma's 100 corresponds to 1.00 once OnSlider divides by 100.
        int[] origins = { 0, 0, 100, 100, 0 };
        for (var i = 0; i < 5; i++)
        {
            var label = Lbl(sliderNames[i], 0, 0, 200, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Text);
            var slider = new FlatSlider
            {
                Name = "slider-" + i,
                Minimum = ranges[i, 0],
                Maximum = ranges[i, 1],
                Step = ranges[i, 2],
                Origin = origins[i],
                BackColor = Theme.Surface
            };
            var value = Lbl("", 0, 0, 90, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Accent);
            value.TextAlign = ContentAlignment.MiddleRight;
            // A per-iteration copy is needed because a for loop shares i across iterations;
            // without it every handler would see i == 5 and index past the array.
            var idx = i;
            slider.ValueChanged += (_, _) => OnSlider(idx);
            _sliders[i] = (label, slider, value);
            _filterCard.Controls.AddRange([label, slider, value]);
        }

        _apply = Button("Ligar agora", "apply", 190, primary: true);
        _apply.Click += (_, _) => ToggleApply();
        _save = Button("Salvar como…", "save", 150);
        _save.Click += (_, _) => SaveAs();
        _delete = Button("Apagar este filtro", "delete", 170);
        _delete.Click += (_, _) => DeleteCurrent();

        _keyLabel = Lbl("Atalho para ligar e desligar", Pad, 0, 330, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Text);
        _keyHint = Lbl("Vale com o jogo na frente (o SuperPack precisa estar aberto). Clique na caixa e aperte a combinação; Delete tira o atalho.", Pad, 0, 700, 20, new Font(Theme.Family, 9f), Theme.TextMuted);
        // While the box records a combination, AppShell.FilterKeyPause is told so, keeping the
        // pressed keys from reaching the registered filter hotkey.
        _keyBox.RecordingChanged += (_, _) => AppShell.FilterKeyPause(_keyBox.Recording);
        _keyBox.ValueChanged += (_, _) => OnKeyChanged();

        _status = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);

        _filterCard.Controls.AddRange([_apply, _save, _delete, _keyLabel, _keyBox, _keyHint, _status]);

        // Card 2: ligar sozinho
        _autoCard = Card();
        _aTitle = Lbl("Ligar sozinho com o jogo", Pad, 18, 500, Pad, SemiBold(12f), Theme.Text);
        _aSub = Lbl("Quando um jogo da Biblioteca abre, o filtro liga; quando ele fecha, as cores voltam ao normal. O SuperPack precisa estar aberto (ele fica na bandeja).", Pad, 46, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _auto = new SettingToggle
        {
            Title = "Ligar o filtro sozinho quando um jogo abrir",
            Description = "Vale para os jogos da aba Biblioteca. Dá para escolher um filtro diferente para cada jogo logo abaixo.",
            WrapDescription = true,
            BackColor = Theme.Surface,
            Size = new Size(600, 70),
            Name = "auto"
        };
        // The _loading check stops ReloadAll's own assignment of Checked from triggering a
        // redundant save.
        _auto.CheckedChanged += (_, _) =>
        {
            if (_loading) return;
            _s.AutoApply = _auto.Checked;
            _kit.Store.Save(_s);
        };
        _aDefault = Lbl("Filtro padrão dos jogos", Pad, 0, 260, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Text);
        _defaultSelect = new DarkSelect { Name = "default", Width = 260, BackColor = Theme.Surface };
        // Saving the default also rebuilds the game rows, because each row's first option text
        // embeds the current default name.
        _defaultSelect.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _defaultSelect.SelectedItem is not Opt o) return;
            _s.GameFilter = o.Value;
            _kit.Store.Save(_s);
            RebuildGameRows();
        };
        _gamesTitle = Lbl("Um filtro para cada jogo", Pad, 0, 400, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Text);
        _gamesEmpty = Lbl("Nenhum jogo na Biblioteca ainda. Adicione jogos na aba Biblioteca e eles aparecem aqui.", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _aNote = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9f), Theme.TextMuted);
        _autoCard.Controls.AddRange([_aTitle, _aSub, _auto, _aDefault, _defaultSelect, _gamesTitle, _gamesEmpty, _aNote]);

        // Card 3: telas
        _displayCard = Card();
        _dTitle = Lbl("Sua placa de vídeo e suas telas", Pad, 18, 500, Pad, SemiBold(12f), Theme.Text);
        _dSub = Lbl("Brilho, contraste, gama e tom quente usam a curva de cor do Windows (vale em qualquer jogo, inclusive tela cheia). A saturação depende da placa:", Pad, 46, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _dNote = Lbl("Com HDR ligado no Windows, a curva de cor é ignorada: desligue o HDR para usar o filtro. O filtro vale para a tela toda enquanto estiver ligado e some sozinho quando o SuperPack fecha.", Pad, 0, 700, 20, new Font(Theme.Family, 9f), Theme.TextMuted);
        _displayCard.Controls.AddRange([_dTitle, _dSub, _dNote]);

        _canvas.Controls.AddRange([_filterCard, _autoCard, _displayCard]);

        // Stops first so the timer fires once per burst; it only reapplies if the filter is still
        // manually on.
        _reapply.Tick += (_, _) =>
        {
            _reapply.Stop();
            if (_manualOn) ApplyNow();
        };
        // Evento do motor: pode vir de outra thread. Nunca move controle da interface por ele.
        _kit.Engine.Changed += OnEngineChanged;
        // Both the view and the scroll panel trigger layout, since the panel's client width drives
        // all widths.
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Re-reads the store and the library every time the tab becomes visible, so games added
        // since then get rows.
        VisibleChanged += (_, _) => { if (Visible) ReloadAll(); };

        ReloadAll();
    }

    private static void DarkScrollbar(Control c)
    {
        // The theme needs a window handle, so it is applied on HandleCreated; any failure is
        // ignored because only looks are affected.
        c.HandleCreated += (_, _) =>
        {
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { /* cosmetico */ }
        };
    }

    private static Font SemiBold(float size) => new(Theme.Family, size, FontStyle.Bold);

    private static RoundedPanel Card() => new()
    {
        Radius = 16,
        BackColor = Theme.Surface,
        BorderColor = Theme.Border
    };

    private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, h),
        Font = font,
        ForeColor = color,
        BackColor = Theme.Surface
    };

    private static ModernButton Button(string text, string name, int width, bool primary = false) => new()
    {
        Text = text,
        Name = name,
        Radius = 10,
        Size = new Size(width, primary ? 44 : 38),
        Cursor = Cursors.Hand,
        Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
        FillColor = primary ? Theme.Accent : Theme.Surface,
        HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
        BorderColor = primary ? Theme.Accent : Theme.Border,
        ForeColor = primary ? Theme.OnAccent : Theme.Text,
        BackColor = Theme.Surface
    };

    /// <summary>
    /// Returns 0 for empty text so empty labels collapse to no height; otherwise it measures with
    /// word wrap at a width of at least 20 and adds 2 pixels, e.g. a width of 10 is measured as 20.
    /// </summary>
    private static int TextHeight(string text, Font font, int width)
    {
        if (text.Length == 0) return 0;
        return TextRenderer.MeasureText(text, font, new Size(Math.Max(20, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 2;
    }

    /// <summary>Os presets embutidos mais os personalizados salvos.</summary>
    private IEnumerable<ColorFilter> AllFilters => FilterPresets.BuiltIn.Concat(_s.Custom);

    // ---------------- carregar estado ----------------

    public void ReloadAll()
    {
        // All control assignments below run with _loading set, so handlers skip saving; finally
        // clears the flag even if a rebuild throws.
        _loading = true;
        try
        {
            _s = _kit.Store.Load();
            // Keeps the current draft when the store holds none.
            _draft = (_s.Draft ?? _draft).Clone().Clamp();
            _auto.Checked = _s.AutoApply;
            // Falls back to HotKey(1, 0x77) when no key is stored, and records it as _lastKey so a
            // later rejected key can revert to it.
            _keyBox.Value = _lastKey = _s.ToggleKey ?? new HotKey(1, 0x77 /* VK_F8 */);
            RebuildPresetButtons();
            RebuildSelects();
            RebuildGameRows();
            RebuildDisplays();
            SyncSliders();
        }
        finally
        {
            _loading = false;
        }
        // Runs after the flag is cleared so buttons, status colours and layout reflect the fully
        // loaded state.
        RefreshState();
    }

    private void RebuildPresetButtons()
    {
        // Old buttons are removed and disposed before new ones are made, so rebuilding after a
        // save or delete does not stack duplicates.
        foreach (var old in _presetButtons)
        {
            _filterCard.Controls.Remove(old);
            old.Dispose();
        }
        _presetButtons.Clear();
        foreach (var f in AllFilters)
        {
            var name = f.Name;
            // Width is the bold text width plus 34 pixels of padding, so each button fits its
            // name.
            var width = TextRenderer.MeasureText(name, new Font(Theme.Family, 9.5f, FontStyle.Bold)).Width + 34;
            // The "preset-" + name control name is what RefreshState compares against to highlight
            // the matching preset.
            var b = Button(name, "preset-" + name, width);
            b.Height = 36;
            b.Click += (_, _) => SelectFilter(name);
            _presetButtons.Add(b);
            _filterCard.Controls.Add(b);
        }
    }

    private void RebuildSelects()
    {
        var items = AllFilters.Select(f => (object)new Opt { Text = f.Name, Value = f.Name }).ToList();
        // FindIndex is -1 when GameFilter names no existing filter, e.g. after a rename; Math.Max
        // turns that into 0, the first filter. Names compare case-insensitively.
        var index = Math.Max(0, AllFilters.Select(f => f.Name).ToList().FindIndex(n => string.Equals(n, _s.GameFilter, StringComparison.CurrentCultureIgnoreCase)));
        _defaultSelect.SetItems(items, index);
    }

    private void RebuildGameRows()
    {
        // Saves and restores the caller's flag instead of clearing it, so being called from
        // ReloadAll does not end loading early; setting it stops SetItems from firing saves.
        var wasLoading = _loading;
        _loading = true;
        foreach (var (label, sel, _) in _gameRows)
        {
            _autoCard.Controls.Remove(label);
            _autoCard.Controls.Remove(sel);
            label.Dispose();
            sel.Dispose();
        }
        _gameRows.Clear();

        List<GameEntry> games;
        // Only games with an executable path and not of the GameUrl type are listed, sorted by
        // name; if the library delegate throws, the card shows the empty message instead.
        try { games = _library().Where(g => g.Type != GameType.GameUrl && g.ExePath.Length > 0).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch { games = []; }
        _gamesEmpty.Visible = games.Count == 0;

        foreach (var g in games)
        {
            var label = Lbl(g.Name, 0, 0, 300, 22, new Font(Theme.Family, 10f), Theme.Text);
            var sel = new DarkSelect { Name = "game-" + g.Id, Width = 260, BackColor = Theme.Surface };
            var defaultName = _s.GameFilter;
            // Value "" means follow the default and removes the game's PerGame entry; "Normal"
            // stores an explicit no-filter choice.
            var items = new List<object>
            {
                new Opt { Text = "Padrão (" + defaultName + ")", Value = "" },
                new Opt { Text = "Sem filtro neste jogo", Value = "Normal" }
            };
            // "Normal" is left out here because the second fixed option already stands for it.
            items.AddRange(AllFilters.Where(f => f.Name != "Normal").Select(f => (object)new Opt { Text = f.Name, Value = f.Name }));
            var own = _s.PerGame.TryGetValue(g.Id, out var v) ? v : "";
            // A game with no entry has own == "", matching the first option; a stored name that no
            // longer exists yields -1, which Math.Max maps to the default option.
            var index = items.FindIndex(o => ((Opt)o).Value.Equals(own, StringComparison.CurrentCultureIgnoreCase));
            sel.SetItems(items, Math.Max(0, index));
            var id = g.Id;
            sel.SelectedIndexChanged += (_, _) =>
            {
                if (_loading || sel.SelectedItem is not Opt o) return;
                if (o.Value.Length == 0) _s.PerGame.Remove(id);
                else _s.PerGame[id] = o.Value;
                _kit.Store.Save(_s);
            };
            _gameRows.Add((label, sel, id));
            _autoCard.Controls.AddRange([label, sel]);
        }
        // Restores the caller's flag before laying out the new rows.
        _loading = wasLoading;
        DoLayout();
    }

    private void RebuildDisplays()
    {
        foreach (var (title, detail) in _displayRows)
        {
            _displayCard.Controls.Remove(title);
            _displayCard.Controls.Remove(detail);
            title.Dispose();
            detail.Dispose();
        }
        _displayRows.Clear();

        List<DisplayMethod> methods;
        // If describing the displays throws, the card falls through to the "no display" rows
        // below.
        try { methods = _kit.Engine.Describe(); }
        catch { methods = []; }

        foreach (var d in methods)
        {
            var title = Lbl(d.Display.Label + (d.Display.Adapter.Length > 0 ? "  ·  " + d.Display.Adapter : "") + (d.Display.Primary ? "  ·  principal" : ""),
                0, 0, 500, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Text);
            // The Replace collapses a doubled period when the saturation text or the appended
            // warning already ends in one, e.g. "...ou janela." + "." becomes "...ou janela.".
            // Green only when saturation is supported including exclusive full screen.
            var detail = Lbl(("Saturação: " + d.Saturation + (d.HasSaturation && !d.SaturationExclusive ? ". Em jogo de tela cheia exclusiva a saturação não vale: use tela cheia sem bordas ou janela." : "") + ".").Replace("..", "."),
                0, 0, 500, 20, new Font(Theme.Family, 9.5f), d.HasSaturation && d.SaturationExclusive ? Theme.StatusOk : Theme.TextMuted);
            _displayRows.Add((title, detail));
            _displayCard.Controls.AddRange([title, detail]);
        }

        // Placeholder rows go into _displayRows like real ones, so layout and DisplayLines handle
        // them the same way.
        if (methods.Count == 0)
        {
            var none = Lbl("Não achei nenhuma tela.", 0, 0, 500, 22, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.StatusWarning);
            var noneDetail = Lbl("O Windows não listou telas ligadas.", 0, 0, 500, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
            _displayRows.Add((none, noneDetail));
            _displayCard.Controls.AddRange([none, noneDetail]);
        }
    }

    // ---------------- dados da aba ----------------

    private sealed class Opt
    {
        /// <summary>
        /// Text is what ToString returns for display; Value is what gets stored in settings.
        /// </summary>
        public string Text = "";
        public string Value = "";
        public override string ToString() => Text;
    }

    private FilterSettings _s;
    private ColorFilter _draft;
    private bool _loading;
    /// <summary>
    /// Cleared by ToggleApply's reset, by applying a neutral filter, by a failed apply that leaves
    /// the engine off, and by SyncFromEngine when the engine is no longer active.
    /// </summary>
    private bool _manualOn;                                  // o usuario ligou o filtro por aqui

    public HotKeyBox KeyBox => _keyBox;
    public ModernButton ApplyButton => _apply;
    public ModernButton SaveButton => _save;
    public ModernButton DeleteButton => _delete;
    public SettingToggle AutoToggle => _auto;
    public DarkSelect DefaultSelect => _defaultSelect;
    public IReadOnlyList<ModernButton> PresetButtons => _presetButtons;
    public FlatSlider BrightnessSlider => _sliders[0].Slider;
    public FlatSlider ContrastSlider => _sliders[1].Slider;
    public FlatSlider GammaSlider => _sliders[2].Slider;
    public FlatSlider SaturationSlider => _sliders[3].Slider;
    public FlatSlider WarmthSlider => _sliders[4].Slider;
    /// <summary>
    /// Builds a new list on every read, so callers get a snapshot of the current rows.
    /// </summary>
    public IReadOnlyList<DarkSelect> GameSelects => _gameRows.Select(r => r.Item2).ToList();
    public IReadOnlyList<string> GameNames => _gameRows.Select(r => r.Item1.Text).ToList();
    public IReadOnlyList<string> DisplayLines => _displayRows.Select(r => r.Item1.Text + " — " + r.Item2.Text).ToList();
    public string StatusText => _status.Text;
    public ColorFilter Draft => _draft;
    public FilterSettings Settings => _s;
    public bool ManualOn => _manualOn;

    // ---------------- sincronizar barras e rotulos ----------------

    private void SyncSliders()
    {
        var wasLoading = _loading;
        // Setting slider values raises ValueChanged; the flag makes OnSlider return early so these
        // writes do not save or reapply.
        _loading = true;
        _sliders[0].Slider.Value = _draft.Brightness;
        _sliders[1].Slider.Value = _draft.Contrast;
        // Gamma is shown times 100 and rounded, e.g. 1.35 becomes 135.
        _sliders[2].Slider.Value = (int)Math.Round(_draft.Gamma * 100);
        _sliders[3].Slider.Value = _draft.Saturation;
        _sliders[4].Slider.Value = _draft.Warmth;
        _loading = wasLoading;
        UpdateValueLabels();
    }

    private void UpdateValueLabels()
    {
        // Only positive values get "+"; zero prints "0%" and negatives carry their own minus sign.
        _sliders[0].Value.Text = (_draft.Brightness > 0 ? "+" : "") + _draft.Brightness + "%";
        _sliders[1].Value.Text = (_draft.Contrast > 0 ? "+" : "") + _draft.Contrast + "%";
        // Uses the pt-BR culture, so 1.35 is shown as "1,35".
        _sliders[2].Value.Text = _draft.Gamma.ToString("0.00", Br);
        _sliders[3].Value.Text = _draft.Saturation + "%";
        _sliders[4].Value.Text = _draft.Warmth + "%";
    }

    private string MatchingName()
    {
        // Returns the first filter whose values equal the draft, or "" when none does;
        // RefreshState, DeleteCurrent and OnSlider all depend on this name.
        return AllFilters.FirstOrDefault(f => f.SameValues(_draft))?.Name ?? "";
    }

    private void OnSlider(int i)
    {
        if (_loading) return;
        // All five values are reread from the sliders on every change, so the draft always mirrors
        // the whole bar set.
        _draft.Brightness = _sliders[0].Slider.Value;
        _draft.Contrast = _sliders[1].Slider.Value;
        // Integer slider back to gamma, e.g. 135 becomes 1.35.
        _draft.Gamma = _sliders[2].Slider.Value / 100.0;
        _draft.Saturation = _sliders[3].Slider.Value;
        _draft.Warmth = _sliders[4].Slider.Value;
        _draft.Name = MatchingName();          // bateu com um filtro conhecido? reusa o nome
        UpdateValueLabels();
        // Every slider change is saved immediately, so the draft survives restarts.
        SaveDraft();
        RefreshState();
        // Se ja esta ligado por aqui, reaplica depois de uma pausa curta (coalescida).
        if (_manualOn) { _reapply.Stop(); _reapply.Start(); }
    }

    private void SaveDraft()
    {
        // A copy is stored so later edits to _draft do not change the saved object before the next
        // save.
        _s.Draft = _draft.Clone();
        _kit.Store.Save(_s);
    }

    // ---------------- acoes ----------------

    public void SelectFilter(string name)
    {
        // Looks the name up among built-ins and custom filters; an unknown name does nothing.
        var build = FilterPresets.Find(name, _s.Custom);
        if (build is null) return;
        // A copy is edited so moving sliders never changes the preset itself.
        _draft = build.Clone();
        SyncSliders();
        // Name is set after the sliders sync so the draft carries the preset's own name.
        _draft.Name = build.Name;
        SaveDraft();
        RefreshState();
        if (_manualOn) ApplyNow();                // com ele ligado, a troca aparece na hora
    }

    /// <summary>Liga no modo manual, ou volta ao normal se ja estiver ligado.</summary>
    public void ToggleApply()
    {
        // Branches on the engine's real state rather than _manualOn, so the button also resets a
        // filter that automatic mode turned on.
        if (_kit.Engine.Active)
        {
            var back = _kit.Engine.Reset();
            _manualOn = false;
            SetStatus(back.Ok ? "Cores de volta ao normal." : back.Summary, back.Ok);
        }
        else
        {
            _manualOn = true;
            ApplyNow();
        }
        RefreshState();
    }

    public void ApplyNow()
    {
        // Stops any queued debounce tick so the same values are not applied twice.
        _reapply.Stop();
        var report = _kit.Engine.Apply(_draft);
        // A neutral filter changes nothing, so it does not count as manually on.
        if (_draft.IsNeutral) _manualOn = false;
        // The warning is chosen by searching the engine's report text for that phrase.
        var sat = report.Applied.Any(a => a.Contains("não vale em tela cheia"))
            ? " Atenção: em alguma tela a saturação usa o filtro de cor do Windows e não vale em jogo de tela cheia exclusiva."
            : "";
        SetStatus(report.Ok
            ? (_kit.Engine.Active ? "Ligado: " + _draft.Summary + "." + sat : "As cores estão normais (este filtro não muda nada).")
            : report.Summary, report.Ok);
        // If the apply failed and the engine is off, the manual flag is dropped; if the engine is
        // still active the flag is kept.
        if (!report.Ok && !_kit.Engine.Active) _manualOn = false;
        RefreshState();
    }

    // ---------------- salvar, apagar e atalho ----------------

    public void SaveAs()
    {
        // The prompt is prefilled only with a custom name, so saving never offers to reuse a
        // built-in name; null means the user cancelled.
        var name = PromptDialog.Ask(this, "Salvar filtro", "Nome do filtro (ex.: Meu mapa escuro):",
            _draft.Name.Length > 0 && !FilterPresets.IsBuiltInName(_draft.Name) ? _draft.Name : "");
        if (name is null) return;
        // ValidateName returns an error message, or null when the name is acceptable.
        var bad = FilterPresets.ValidateName(name);
        if (bad is not null) { SetStatus(bad, false); return; }

        var copy = _draft.Clone();
        copy.Name = name.Trim();
        copy.BuiltIn = false;
        copy.Clamp();
        // Any custom filter with the same name, ignoring case, is replaced, so saving under an
        // existing name overwrites it.
        _s.Custom.RemoveAll(c => string.Equals(c.Name, copy.Name, StringComparison.CurrentCultureIgnoreCase));
        _s.Custom.Add(copy);
        _draft.Name = copy.Name;
        SaveDraft();
        // Status is set after ReloadAll so the message is the last thing written to the label.
        ReloadAll();   // os selects de jogo usam a lista de filtros, que acabou de mudar
        SetStatus("Filtro \"" + copy.Name + "\" salvo.", true);
    }

    public void DeleteCurrent()
    {
        // Only a custom filter whose name equals the draft's matching name can be deleted; if a
        // built-in has identical values it matches first and nothing happens.
        var match = _s.Custom.FirstOrDefault(c => string.Equals(c.Name, MatchingName(), StringComparison.CurrentCultureIgnoreCase));
        if (match is null) return;
        if (AppDialog.Show(this, "Apagar o filtro \"" + match.Name + "\"? Os jogos que usavam ele passam a usar o padrão.", "Apagar filtro",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        _s.Custom.Remove(match);
        // Keys are copied into a list first because removing from the dictionary while enumerating
        // it would throw.
        foreach (var kv in _s.PerGame.Where(kv => string.Equals(kv.Value, match.Name, StringComparison.CurrentCultureIgnoreCase)).Select(kv => kv.Key).ToList())
            _s.PerGame.Remove(kv);
        // A deleted default falls back to "Competitivo".
        if (string.Equals(_s.GameFilter, match.Name, StringComparison.CurrentCultureIgnoreCase))
            _s.GameFilter = "Competitivo";
        _draft.Name = "";
        SaveDraft();
        ReloadAll();
        SetStatus("Filtro \"" + match.Name + "\" apagado.", true);
    }

    private void OnKeyChanged()
    {
        var key = _keyBox.Value;
        // A set key that cannot be registered is rejected and the box returns to the last accepted
        // key, leaving settings unchanged.
        if (key.IsSet && !AppShell.FilterKeyRegister(key))
        {
            _keyBox.Value = _lastKey;
            SetStatus("Outro programa já usa essa combinação. Escolha outra.", false);
            return;
        }
        // A cleared key is still passed to registration so the previous combination is released.
        if (!key.IsSet) AppShell.FilterKeyRegister(key);   // libera o atalho antigo
        _lastKey = key;
        _s.ToggleKey = key;
        _kit.Store.Save(_s);
        SetStatus(key.IsSet ? "Atalho: " + HotKeyText.Format(key) + "." : "Sem atalho: o filtro só liga e desliga por aqui.", true);
    }

    private void OnEngineChanged()
    {
        // The engine can raise this during or after disposal, so it returns early instead of
        // touching controls.
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            // Marshals to the UI thread with BeginInvoke; the catch covers the handle being
            // destroyed between the check and the call.
            try { BeginInvoke(SyncFromEngine); } catch { }
            return;
        }
        SyncFromEngine();
    }

    private void SyncFromEngine()
    {
        // Checked again because the queued call can run after the view was disposed.
        if (IsDisposed) return;
        if (!_kit.Engine.Active) _manualOn = false;
        RefreshState();
    }

    private void SetStatus(string text, bool ok)
    {
        _status.Text = text;
        // Failures show the warning colour; successes are green only while the engine is active,
        // otherwise muted.
        _status.ForeColor = ok ? (_kit.Engine.Active ? Theme.StatusOk : Theme.TextMuted) : Theme.StatusWarning;
        // Layout is redone because the status height, and with it the card height, depends on the
        // text.
        DoLayout();
    }

    // ---------------- estado visual ----------------

    private void RefreshState()
    {
        var match = MatchingName();
        foreach (var b in _presetButtons)
        {
            // Exactly the button named after MatchingName is highlighted; when the draft matches
            // no filter, none is.
            var selected = b.Name == "preset-" + match;
            b.FillColor = selected ? Theme.Accent : Theme.Surface;
            b.HoverColor = selected ? Theme.AccentHover : Theme.SurfaceHover;
            b.BorderColor = selected ? Theme.Accent : Theme.Border;
            b.ForeColor = selected ? Theme.OnAccent : Theme.Text;
            b.Invalidate();
        }
        _apply.Text = _kit.Engine.Active ? "Voltar ao normal" : "Ligar agora";
        var custom = _s.Custom.Any(c => string.Equals(c.Name, match, StringComparison.CurrentCultureIgnoreCase));
        // Saving is allowed for a non-neutral draft whose values match nothing or match a custom
        // filter; matching a built-in disables it.
        _save.Enabled = !_draft.IsNeutral && (match.Length <= 0 || !FilterPresets.IsBuiltInName(match));
        _delete.Visible = custom;
        _aNote.Text = _auto.Checked ? "" : "Desligado: nenhum jogo liga o filtro sozinho.";
        DoLayout();
    }

    private void DoLayout()
    {
        // Returns early when called before the constructor has created the sliders and titles.
        if (IsDisposed || _sliders is null || _fTitle is null) return;
        // Width never drops below 880, e.g. a 700-pixel panel gives content 880 - 64 = 816 and w =
        // 816 - 48 = 768, with horizontal scrolling beyond that.
        var content = Math.Max(_scroll.ClientSize.Width, 880) - Edge * 2;
        var w = content - Pad * 2;

        // With empty intro text the height is 0, so the first card starts at y = 22 + 0 + 18 = 40.
        _intro.SetBounds(Edge, 22, content, TextHeight(_intro.Text, _intro.Font, content));
        var y = _intro.Bottom + 18;

        _fSub.SetBounds(Pad, 46, w, TextHeight(_fSub.Text, _fSub.Font, w));
        var fy = _fSub.Bottom + 14;
        var fx = Pad;
        foreach (var b in _presetButtons)
        {
            // Wraps to a new row 44 pixels lower when the button would pass the right edge, except
            // for the first button of a row, so an over-wide button is not pushed down endlessly.
            if (fx + b.Width > Pad + w && fx > Pad) { fx = Pad; fy += 44; }
            b.Location = new Point(fx, fy);
            fx += b.Width + 8;
        }
        fy += 54;
        foreach (var (label, slider, value) in _sliders)
        {
            label.SetBounds(Pad, fy + 4, 210, 22);
            value.SetBounds(Pad + w - 90, fy + 4, 90, 22);
            // Slider spans from x = 244 with width w - 320; for w = 768 it is 448 wide, ending at
            // 692, just before the value label at 24 + 768 - 90 = 702.
            slider.SetBounds(244, fy, w - 220 - 100, 30);
            fy += 38;
        }
        fy += 8;
        _apply.Location = new Point(Pad, fy);
        _save.Location = new Point(_apply.Right + 10, fy + 3);
        _delete.Location = new Point(_save.Right + 10, fy + 3);
        fy += _apply.Height + 16;
        _keyLabel.SetBounds(Pad, fy + 6, 300, 22);
        _keyBox.SetBounds(334, fy, 210, 34);
        fy += 40;
        _keyHint.SetBounds(Pad, fy, w, TextHeight(_keyHint.Text, _keyHint.Font, w));
        fy = _keyHint.Bottom + 12;
        _status.SetBounds(Pad, fy, w, TextHeight(_status.Text, _status.Font, w));
        // The card ends below the status label, adding 6 pixels when it is empty and 20 when it
        // holds text.
        _filterCard.SetBounds(Edge, y, content, _status.Bottom + (_status.Text.Length == 0 ? 6 : 20));
        y = _filterCard.Bottom + 16;

        _aSub.SetBounds(Pad, 46, w, TextHeight(_aSub.Text, _aSub.Font, w));
        var ay = _aSub.Bottom + 8;
        using (var altFont = new Font(Theme.Family, 8.5f))
        {
            // The toggle's description is measured with an 8.5-point font at w - 92 to size the
            // toggle, at least 70 pixels; the temporary font is disposed by the using block.
            var needed = TextHeight(_auto.Description, altFont, w - 76 - 16);
            _auto.SetBounds(12, ay, w + Pad, Math.Max(70, 34 + needed + 12));
        }
        ay = _auto.Bottom + 10;
        _aDefault.SetBounds(Pad, ay + 6, 260, 22);
        _defaultSelect.SetBounds(294, ay, 260, 34);
        ay += 50;
        _gamesTitle.SetBounds(Pad, ay, w, 22);
        ay += 30;
        if (_gameRows.Count == 0)
        {
            _gamesEmpty.SetBounds(Pad, ay, w, TextHeight(_gamesEmpty.Text, _gamesEmpty.Font, w));
            ay = _gamesEmpty.Bottom + 8;
        }
        foreach (var (label, sel, _) in _gameRows)
        {
            // Game names get at least 120 pixels and leave 280 on the right for the 260-pixel
            // selector.
            label.SetBounds(Pad, ay + 6, Math.Max(120, w - 280), 22);
            sel.SetBounds(Pad + w - 260, ay, 260, 34);
            ay += 42;
        }
        _aNote.SetBounds(Pad, ay, w, TextHeight(_aNote.Text, _aNote.Font, w));
        _autoCard.SetBounds(Edge, y, content, _aNote.Bottom + (_aNote.Text.Length == 0 ? 10 : 20));
        y = _autoCard.Bottom + 16;

        _dSub.SetBounds(Pad, 46, w, TextHeight(_dSub.Text, _dSub.Font, w));
        var dy = _dSub.Bottom + 12;
        foreach (var (title, detail) in _displayRows)
        {
            title.SetBounds(Pad, dy, w, 22);
            var dh = TextHeight(detail.Text, detail.Font, w);
            detail.SetBounds(Pad, dy + 22, w, dh);
            // Each display takes a 22-pixel title, the measured detail height and a 10-pixel gap.
            dy += 22 + dh + 10;
        }
        _dNote.SetBounds(Pad, dy + 2, w, TextHeight(_dNote.Text, _dNote.Font, w));
        _displayCard.SetBounds(Edge, y, content, _dNote.Bottom + 20);
        y = _displayCard.Bottom + Edge;

        // The canvas is resized to the full content plus both edges and to the total height, and
        // ScrollExtent.Set gets that height for the scroll panel.
        _canvas.SetBounds(_canvas.Left, _canvas.Top, content + Edge * 2, y);
        ScrollExtent.Set(_scroll, y);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing keeps the engine from holding this view and calling into it after
            // disposal; the debounce timer is disposed too.
            _kit.Engine.Changed -= OnEngineChanged;
            _reapply.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// pt-BR culture used only to format the gamma value with a comma decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
