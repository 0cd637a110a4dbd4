using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Input;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// One page that answers two questions: what rate are the mouse and the
/// controller really feeding the system at (measured on this PC), and which
/// Windows behaviours add input lag and can be turned off cleanly.
/// It ends with per-game input profiles. The page talks to
/// <see cref="TweakEngine"/> and <see cref="InputProfiles"/> only.
/// </summary>
public sealed class GameInputView : UserControl
{
    /// <summary>
    /// Shared by every instance and never disposed, so each page reuses the same four font objects.
    /// </summary>
    private static readonly Font HeadFont = new(Theme.Family, 14f, FontStyle.Bold);
    private static readonly Font BodyFont = new(Theme.Family, 9.5f);
    private static readonly Font CapFont = new(Theme.Family, 9.5f, FontStyle.Bold);
    private static readonly Font SecFont = new(Theme.Family, 11f, FontStyle.Bold);

    /// <summary>Display order in the page.</summary>
    public static readonly string[] TweakIds =
    [
        "mouse", "game-bar-button", "sticky-keys",
        "usb-suspend-off", "kbd-fast", "device-power"
    ];

    /// <summary>Source/engine factories so tests never open the real input or registry.</summary>
    public static Func<IInputSource> SourceFactory = () => new WindowsInputSource();
    /// <summary>
    /// Both factories are read once per constructor, so swapping them affects only pages built
    /// afterwards.
    /// </summary>
    public static Func<TweakEngine> EngineFactory = () => new TweakEngine();

    /// <summary>Seconds a measurement runs.</summary>
    public static int MeasureSeconds = 5;

    /// <summary>Tests toggle a tweak and assert the result synchronously;
    /// the app applies tweaks on a thread pool thread so the page never freezes.</summary>
    public static bool Async = true;

    /// <summary>Profile choices shown in the per-game combo.</summary>
    public static readonly InputProfile[] ProfileChoices =
    [
        InputProfile.Normal, InputProfile.Controller, InputProfile.MouseKeyboard, InputProfile.Manual
    ];

    /// <summary>
    /// Created from SourceFactory in the constructor and used for every measurement this page runs.
    /// </summary>
    private readonly IInputSource _source;
    private readonly TweakEngine _engine;
    private readonly RoundedPanel _head, _meter, _tweaks, _games;
    private readonly Label _gTitle, _gDesc, _gStatus, _gEmpty;
    private readonly Label _title, _desc, _mTitle, _mDesc;
    private readonly Label _mouseSummary, _mouseAdvice, _padSummary, _padAdvice, _progress;
    private readonly Label _tTitle, _tDesc, _notice;
    private readonly ModernButton _mouseBtn, _padBtn, _allBtn;
    /// <summary>
    /// Keyed by tweak id. It holds exactly one toggle per entry of TweakIds, added in that order by
    /// the constructor.
    /// </summary>
    private readonly Dictionary<string, SettingToggle> _toggles = [];
    /// <summary>
    /// Optional callbacks. When a callback is null, the page treats the library as empty, skips
    /// saving, and reports Game Mode as off.
    /// </summary>
    private readonly Func<IReadOnlyList<GameEntry>>? _library;
    private readonly Action? _saveLibrary;
    private readonly Func<bool>? _modeOn;
    /// <summary>
    /// One row per listed game. The label and combo are children of _games and are disposed
    /// whenever RefreshGames rebuilds the list.
    /// </summary>
    private readonly List<(GameEntry Game, Label Name, DarkSelect Profile)> _gameRows = [];
    /// <summary>
    /// Set while RefreshGames fills the combos, so the SetItems calls do not count as user choices.
    /// </summary>
    private bool _loadingGames;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set while RefreshStatus writes Checked, so the toggle handler does not apply or revert a
    /// tweak because of a programmatic change.
    /// </summary>
    private bool _loading;
    private bool _busy;

    public ModernButton MouseButton => _mouseBtn;
    public ModernButton PadButton => _padBtn;
    public ModernButton AllButton => _allBtn;
    public string MouseSummary => _mouseSummary.Text;
    public string MouseAdvice => _mouseAdvice.Text;
    public string PadSummary => _padSummary.Text;
    public string PadAdvice => _padAdvice.Text;
    public string ProgressText => _progress.Text;
    public string NoticeText => _notice.Text;
    public IReadOnlyDictionary<string, SettingToggle> Toggles => _toggles;
    public bool Busy => _busy;

    public GameInputView(Func<IReadOnlyList<GameEntry>>? library = null, Action? saveLibrary = null,
        Func<bool>? modeOn = null)
    {
        _library = library;
        _saveLibrary = saveLibrary;
        _modeOn = modeOn;
        // The source and engine are fixed for the page's lifetime. The static factories are read
        // here, before any control exists.
        _source = SourceFactory();
        _engine = EngineFactory();
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        // ---------------- Header.
        _head = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "input-head" };
        _title = new Label
        {
            Text = "Resposta: menos atraso no mouse, no teclado e no controle",
            AutoSize = true, ForeColor = Theme.Text, Font = HeadFont,
            BackColor = Theme.Surface, Location = new Point(24, 16)
        };
        _desc = new Label
        {
            Text = "Meça o que o mouse e o controle estão mandando ao Windows e ligue os ajustes que tiram atraso de entrada. Os ajustes ficam gravados no Windows; só o medidor precisa do SuperPack aberto.",
            Location = new Point(24, 48), Size = new Size(900, 42),
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface
        };
        _head.Controls.Add(_title);
        _head.Controls.Add(_desc);
        Controls.Add(_head);

        // ---------------- Measurement.
        _meter = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "input-meter" };
        _mTitle = new Label { Text = "Medidor de resposta", AutoSize = true, ForeColor = Theme.Accent, Font = SecFont, BackColor = Theme.Surface, Location = new Point(24, 16) };
        // MeasureSeconds is read into this text once, so changing it later leaves the description
        // showing the old number.
        _mDesc = new Label
        {
            Text = $"Clique em medir e mexa o mouse em círculos (ou os direcionais do controle) durante {MeasureSeconds} segundos. O SuperPack conta quantas leituras por segundo chegam ao Windows. Mouse bom para jogo manda 1000 por segundo; controle comum manda 125.",
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface
        };
        _mouseBtn = MakeButton("Medir o mouse", "input-mouse", 200);
        _padBtn = MakeButton("Medir o controle", "input-pad", 200);
        _progress = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "input-progress", Text = "" };
        _mouseSummary = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "input-mouse-summary", Text = "" };
        _mouseAdvice = new Label { ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface, Name = "input-mouse-advice", Text = "" };
        _padSummary = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "input-pad-summary", Text = "" };
        _padAdvice = new Label { ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface, Name = "input-pad-advice", Text = "" };
        _mouseBtn.Click += async (_, _) => await MeasureAsync(controller: false);
        _padBtn.Click += async (_, _) => await MeasureAsync(controller: true);
        foreach (Control c in new Control[] { _mTitle, _mDesc, _mouseBtn, _padBtn, _progress, _mouseSummary, _mouseAdvice, _padSummary, _padAdvice })
            _meter.Controls.Add(c);
        Controls.Add(_meter);

        // ---------------- Tweaks.
        _tweaks = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "input-tweaks" };
        _tTitle = new Label { Text = "Ajustes que cortam atraso", AutoSize = true, ForeColor = Theme.Accent, Font = SecFont, BackColor = Theme.Surface, Location = new Point(24, 16) };
        _tDesc = new Label
        {
            Text = "Cada ajuste liga e desliga na hora, e o desfazer devolve o valor que o Windows tinha. O efeito é pequeno e depende do PC: use o medidor para conferir. Alguns valem só depois de reiniciar ou de sair e entrar no Windows.",
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface
        };
        _tweaks.Controls.Add(_tTitle);
        _tweaks.Controls.Add(_tDesc);
        foreach (string id in TweakIds)
        {
            SystemTweak tw = TweakCatalog.ById(id);
            var sw = new SettingToggle
            {
                Title = tw.Title, Description = tw.Description, WrapDescription = true, Height = 76,
                Name = $"input-tweak-{id}", BackColor = Theme.Surface,
                Hint = tw.Risk == TweakRisk.Cuidado ? "Cuidado" : tw.Note,
                HintColor = tw.Risk == TweakRisk.Cuidado ? Theme.StatusWarning : null,
            };
            // Each toggle carries its own id in the closure. Both user clicks and programmatic
            // Checked changes raise this event, which is why _loading exists.
            sw.CheckedChanged += async (_, _) => await OnToggledAsync(id, sw);
            _toggles[id] = sw;
            _tweaks.Controls.Add(sw);
        }
        _allBtn = MakeButton("Ligar todos", "input-all", 170);
        _allBtn.Click += async (_, _) => await ApplyAllAsync();
        _notice = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "input-notice", Text = "" };
        _tweaks.Controls.Add(_allBtn);
        _tweaks.Controls.Add(_notice);
        Controls.Add(_tweaks);

        // ---------------- Per-game profiles.
        _games = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "input-games" };
        _gTitle = new Label { Text = "Perfil por jogo", AutoSize = true, ForeColor = Theme.Accent, Font = SecFont, BackColor = Theme.Surface, Location = new Point(24, 16) };
        _gDesc = new Label
        {
            Text = "Escolha o que tirar de atraso em cada jogo. O perfil liga sozinho quando o jogo abre e volta ao que era quando o jogo fecha (nada fica mudado depois). Vale com o Modo Jogo ligado e com o SuperPack aberto. Controle: o botão Xbox deixa de abrir a Barra de Jogos. Mouse e teclado: sem aceleração do mouse e sem aviso de Teclas de Aderência. Nos dois casos as portas USB ficam acordadas.",
            ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface
        };
        _gStatus = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "input-games-status", Text = "" };
        _gEmpty = new Label { ForeColor = Theme.TextMuted, Font = BodyFont, BackColor = Theme.Surface, Name = "input-games-empty",
            Text = "Nenhum jogo na Biblioteca ainda. Adicione os seus jogos na aba Biblioteca." };
        _games.Controls.Add(_gTitle);
        _games.Controls.Add(_gDesc);
        _games.Controls.Add(_gStatus);
        _games.Controls.Add(_gEmpty);
        Controls.Add(_games);

        Resize += (_, _) => LayoutAll();
        // Re-reading on show keeps the toggles and rows in step with changes made elsewhere. It is
        // skipped while busy so a running job's results are not disturbed.
        VisibleChanged += (_, _) =>
        {
            if (Visible && !_busy) { RefreshStatus(); RefreshGames(); }
        };
        // The initial refresh runs before any handle exists, so later tweak runs in that state go
        // through the synchronous branch.
        RefreshStatus();
        RefreshGames();
        LayoutAll();
    }

    private static ModernButton MakeButton(string text, string name, int width)
    {
        return new ModernButton
        {
            Text = text, Name = name, Radius = 12, Size = new Size(width, 42),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill, HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border, ForeColor = Theme.Text,
        };
    }

    /// <summary>
    /// Runs one capture at a time on the UI thread and returns immediately if another job holds
    /// _busy. A controller measurement first checks that a gamepad is connected and only reports
    /// the problem if none is found.
    /// </summary>
    public async Task MeasureAsync(bool controller)
    {
        if (_busy) return;
        if (controller && !_source.GamepadConnected())
        {
            ShowResult(controller: true, null, "Não achei um controle ligado. Conecte o controle (de preferência com o cabo USB) e tente de novo.");
            LayoutAll();
            return;
        }
        _busy = true;
        SetEnabled(false);
        _cts = new CancellationTokenSource();
        _progress.Text = $"{(controller ? "Mexa os direcionais e os botões do controle…" : "Mexa o mouse em círculos…")} {MeasureSeconds} s";
        // Clears the old summary and advice for this device only; the other device's result stays
        // on screen.
        ShowResult(controller, null, "");
        LayoutAll();
        IReadOnlyList<double> stamps = Array.Empty<double>();
        try
        {
            // The source may call this from another thread. BeginInvoke moves the text update onto
            // the UI thread, and the _busy check stops a late callback from overwriting the
            // cleared progress line.
            Action<int> progress = n =>
            {
                try
                {
                    // The handle can be destroyed between this check and BeginInvoke. The empty
                    // catch absorbs that race.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(() => { if (_busy) _progress.Text = $"{n} leituras recebidas…"; });
                }
                catch { }
            };
            // If the capture is cancelled or throws, stamps stays an empty array.
            stamps = controller
                ? await _source.CaptureGamepadAsync(MeasureSeconds, progress, _cts.Token)
                : await _source.CaptureMouseAsync(MeasureSeconds, progress, _cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { ShowResult(controller, null, "Não consegui medir: " + e.Message); }
        // Dispose cancels _cts, so a capture interrupted by closing the page ends here without
        // touching disposed controls.
        if (IsDisposed) return;
        _busy = false;
        SetEnabled(true);
        _progress.Text = "";
        // The "Não consegui" prefix can only come from the catch above, because the summary was
        // cleared before capturing. For a mouse that failed, the error text stays and analysis is
        // skipped.
        if (_mouseSummary.Text.StartsWith("Não consegui") && !controller) { LayoutAll(); return; }
        InputRateResult r = InputRateAnalysis.Analyze(stamps, controller);
        ShowResult(controller, r, null);
        LayoutAll();
    }

    /// <summary>
    /// Either shows a plain message (r null) in the warning colour with the advice cleared, or
    /// shows the analysis result prefixed with the device name.
    /// </summary>
    private void ShowResult(bool controller, InputRateResult? r, string? message)
    {
        Label summary = controller ? _padSummary : _mouseSummary;
        Label advice = controller ? _padAdvice : _mouseAdvice;
        if (r is null)
        {
            summary.Text = message ?? "";
            advice.Text = "";
            summary.ForeColor = Theme.StatusWarning;
            return;
        }
        summary.Text = (controller ? "Controle: " : "Mouse: ") + r.Summary;
        advice.Text = r.Advice;
        // A sample that is not Enough is always amber, whatever its Level. Otherwise Level 2 is
        // OK, 1 is warning, and any other value is danger.
        summary.ForeColor = !r.Enough ? Theme.StatusWarning
            : r.Level == 2 ? Theme.StatusOk
            : r.Level == 1 ? Theme.StatusWarning : Theme.StatusDanger;
    }

    private void SetEnabled(bool on) => _mouseBtn.Enabled = _padBtn.Enabled = on;

    // ------------------------------------------------------------------ Tweaks

    /// <summary>Syncs the toggles to the real machine; unavailable ones are disabled and stay off.</summary>
    public void RefreshStatus()
    {
        // RefreshStatus is also called after every tweak run, so the shown state comes from
        // GetStatus, not from what the user clicked.
        _loading = true;
        try
        {
            foreach (string id in TweakIds)
            {
                SystemTweak tw = TweakCatalog.ById(id);
                string? why = null;
                // An exception from Unavailable leaves why null, so that toggle is shown as
                // enabled and its status is read normally.
                try { why = _engine.Unavailable(tw); } catch { }
                SettingToggle sw = _toggles[id];
                sw.Enabled = why is null;
                // Unavailable tweaks are always shown unchecked, even if GetStatus would report
                // them enabled.
                sw.Checked = why is null && _engine.GetStatus(tw) == TweakStatus.Enabled;
                sw.Invalidate();
            }
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Applies or reverts one tweak according to the toggle's new state, then reports the outcome
    /// in the notice line and resyncs all toggles.
    /// </summary>
    private async Task OnToggledAsync(string id, SettingToggle sw)
    {
        // A flip made while busy or during RefreshStatus is not sent to the engine. The next
        // RefreshStatus sets the toggle back to the real state.
        if (_loading || _busy) return;
        SystemTweak tw = TweakCatalog.ById(id);
        bool on = sw.Checked;
        _busy = true;
        SetEnabled(false);
        TweakRunResult r;
        // With Async set and a handle present, the engine work runs on the thread pool and the
        // await returns to the UI thread. Otherwise it runs inline, so tests can check the result
        // as soon as the call returns.
        try { r = Async && IsHandleCreated ? await Task.Run(() => on ? _engine.Apply(tw) : _engine.Revert(tw)) : (on ? _engine.Apply(tw) : _engine.Revert(tw)); }
        catch (Exception e) { r = new TweakRunResult(); r.Errors.Add(e.Message); }
        if (IsDisposed) return;
        _busy = false;
        SetEnabled(true);
        if (!r.Ok)
            SetNotice($"Não consegui {(on ? "ligar" : "desligar")} \"{tw.Title}\": " + string.Join(" ", r.Errors.Take(2)), warn: true);
        else
            SetNotice((on ? "Ligado: " : "Desligado (voltou ao que era): ") + tw.Title + "." + (on && tw.Note.Length > 0 ? " Atenção: " + tw.Note + "." : ""), success: true);
        RefreshStatus();
        LayoutAll();
    }

    /// <summary>"Ligar todos": turns on every tweak that is not on yet; one that
    /// fails is named at the end and the rest keep going.</summary>
    public async Task ApplyAllAsync()
    {
        if (_busy) return;
        _busy = true;
        SetEnabled(false);
        _allBtn.Enabled = false;
        var done = new List<string>();
        var errors = new List<string>();
        foreach (string id in TweakIds)
        {
            SystemTweak tw = TweakCatalog.ById(id);
            // Disabled (unavailable) toggles and already-checked ones are skipped. With all six
            // already on, done stays empty and the notice says everything was on.
            if (!_toggles[id].Enabled || _toggles[id].Checked) continue;
            TweakRunResult r;
            try { r = Async && IsHandleCreated ? await Task.Run(() => _engine.Apply(tw)) : _engine.Apply(tw); }
            catch (Exception e) { r = new TweakRunResult(); r.Errors.Add(e.Message); }
            if (r.Ok) done.Add(tw.Title);
            else errors.Add(tw.Title + ": " + string.Join(" ", r.Errors.Take(1)));
        }
        if (IsDisposed) return;
        _busy = false;
        SetEnabled(true);
        _allBtn.Enabled = true;
        // Example: four applied and one failed gives "Ligados: 4. Não consegui: <title>:
        // <message>" in the warning colour.
        if (errors.Count > 0) SetNotice("Ligados: " + done.Count + ". Não consegui: " + string.Join("; ", errors), warn: true);
        else SetNotice(done.Count == 0 ? "Tudo já estava ligado." : "Pronto! Ligados: " + done.Count + (done.Count == 1 ? " ajuste." : " ajustes.") + " Alguns valem só depois de reiniciar ou de sair e entrar no Windows.", success: true);
        RefreshStatus();
        LayoutAll();
    }

    /// <summary>
    /// When both flags are set, success wins. With neither set, the text uses the muted colour.
    /// </summary>
    private void SetNotice(string text, bool warn = false, bool success = false)
    {
        _notice.Text = text;
        _notice.ForeColor = success ? Theme.StatusOk : warn ? Theme.StatusWarning : Theme.TextMuted;
    }

    // ------------------------------------------------------------------ Games

    /// <summary>The per-game rows, for tests and live values.</summary>
    public IReadOnlyList<(GameEntry Game, Label Name, DarkSelect Profile)> GameRows => _gameRows;
    public string GamesStatusText => _gStatus.Text;
    public bool GamesEmptyVisible => _gEmpty.Visible;

    /// <summary>Rebuilds the per-game list from the shared library.</summary>
    public void RefreshGames()
    {
        _loadingGames = true;
        try
        {
            foreach (var row in _gameRows)
            {
                _games.Controls.Remove(row.Name);
                _games.Controls.Remove(row.Profile);
                row.Name.Dispose();
                row.Profile.Dispose();
            }
            _gameRows.Clear();
            IReadOnlyList<GameEntry> lib = Array.Empty<GameEntry>();
            // A library callback that throws is treated like an empty library, which shows the "no
            // games" label.
            try { lib = _library?.Invoke() ?? lib; } catch { }
            // Entries of type Link and entries with no executable path are left out. The rest are
            // sorted by name using the current culture, ignoring case.
            foreach (GameEntry g in lib
                .Where(x => x.Type != GameType.Link && x.ExePath.Length > 0)
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var name = new Label { Text = g.Name, ForeColor = Theme.Text, Font = CapFont, BackColor = Theme.Surface, AutoEllipsis = true };
                var sel = new DarkSelect { Name = "input-game-" + g.Id, Width = 280 };
                // Preselects the game's current profile. A profile not among ProfileChoices gives
                // IndexOf −1, which Math.Max turns into 0 (Normal).
                sel.SetItems(ProfileChoices.Select(InputProfiles.Name), Math.Max(0, Array.IndexOf(ProfileChoices, InputProfiles.Of(g))));
                // Each row's handler writes to its own game entry through this captured local.
                GameEntry game = g;
                sel.SelectedIndexChanged += (_, _) =>
                {
                    if (_loadingGames || sel.SelectedIndex < 0) return;
                    InputProfile chosen = ProfileChoices[sel.SelectedIndex];
                    // The profile is stored on the shared GameEntry as its integer value, and the
                    // entry is then saved through the callback.
                    game.InputMode = (int)chosen;
                    try { _saveLibrary?.Invoke(); } catch { }
                    SetNotice(game.Name + ": " + InputProfiles.Name(chosen) + ". " + InputProfiles.Describe(chosen), success: true);
                    LayoutAll();
                };
                _games.Controls.Add(name);
                _games.Controls.Add(sel);
                _gameRows.Add((g, name, sel));
            }
        }
        finally { _loadingGames = false; }
        _gEmpty.Visible = _gameRows.Count == 0;
        // The status line only reflects Game Mode at refresh time; it is recomputed on the next
        // RefreshGames, for example when the page becomes visible.
        bool on = _modeOn?.Invoke() ?? false;
        _gStatus.Text = on
            ? "O Modo Jogo está ligado: o perfil entra sozinho quando o jogo abrir."
            : "O Modo Jogo está desligado: ligue na aba Modo Jogo para o perfil valer.";
        _gStatus.ForeColor = on ? Theme.StatusOk : Theme.StatusWarning;
        LayoutAll();
    }

    // ------------------------------------------------------------------ Layout

    private static int TextHeight(string text, Font f, int width)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Widths under 100 are raised to 100, so a very narrow card never measures against a zero
        // or negative wrap width.
        return TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
    }

    /// <summary>
    /// Stacks the four cards top to bottom and sizes each from its content, then sets the scroll
    /// range to the total height. Every text change must be followed by this call.
    /// </summary>
    private void LayoutAll()
    {
        // Room for the vertical scroll bar is always reserved, and 640 is the minimum card width.
        // Example: a client width of 1000, padding of 32+32 and a 17-pixel bar give 887, so inner
        // is 839.
        int cardW = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 640);
        Point asp = AutoScrollPosition;
        // AutoScrollPosition is negative once scrolled. Adding it places controls in client
        // coordinates so the cards scroll together.
        int x0 = Padding.Left + asp.X, y = Padding.Top + asp.Y;
        int inner = cardW - 48;

        _desc.Width = inner;
        int dH = TextHeight(_desc.Text, BodyFont, inner);
        _desc.Height = dH + 2;
        // The description starts at 48 and gets 18 pixels below it, so the header height follows
        // its wrapped line count.
        int headerH = 48 + dH + 18;
        _head.SetBounds(x0, y, cardW, headerH);
        y += headerH + 12;

        int ym = 52;
        int mdH = TextHeight(_mDesc.Text, BodyFont, inner);
        _mDesc.SetBounds(24, ym, inner, mdH + 2);
        ym += mdH + 14;
        _mouseBtn.Location = new Point(24, ym);
        _padBtn.Location = new Point(24 + _mouseBtn.Width + 12, ym);
        ym += 52;
        int prH = TextHeight(_progress.Text, CapFont, inner);
        _progress.SetBounds(24, ym, inner, prH + 2);
        // The progress line takes space only while it has text, so the cards below shift up after
        // a measurement ends.
        ym += prH > 0 ? prH + 10 : 0;
        // Mouse and controller results use the same stacking. A device that has never been
        // measured has empty labels and adds no height.
        foreach ((Label Summary, Label Advice) in new (Label, Label)[] { (_mouseSummary, _mouseAdvice), (_padSummary, _padAdvice) })
        {
            Label summary = Summary;
            Control adv = Advice;
            int sH = TextHeight(summary.Text, CapFont, inner);
            int aH = TextHeight(adv.Text, BodyFont, inner);
            summary.SetBounds(24, ym, inner, sH + 2);
            ym += sH > 0 ? sH + 4 : 0;
            adv.SetBounds(24, ym, inner, aH + 2);
            ym += aH > 0 ? aH + 12 : 0;
        }
        int mH = ym + 12;
        _meter.SetBounds(x0, y, cardW, mH);
        y += mH + 12;

        int yt = 52;
        int tdH = TextHeight(_tDesc.Text, BodyFont, inner);
        _tDesc.SetBounds(24, yt, inner, tdH + 2);
        yt += tdH + 14;
        foreach (string id in TweakIds)
        {
            _toggles[id].SetBounds(24, yt, inner, 76);
            // Each toggle is 76 high with an 8-pixel gap, so six tweaks take 504 pixels.
            yt += 84;
        }
        yt += 6;
        _allBtn.Location = new Point(24, yt);
        yt += 54;
        int noH = TextHeight(_notice.Text, CapFont, inner);
        _notice.SetBounds(24, yt, inner, noH + 2);
        yt += noH > 0 ? noH + 10 : 0;
        int tH = yt + 12;
        _tweaks.SetBounds(x0, y, cardW, tH);
        y += tH + 12;

        int yg = 52;
        int gdH = TextHeight(_gDesc.Text, BodyFont, inner);
        _gDesc.SetBounds(24, yg, inner, gdH + 2);
        yg += gdH + 12;
        int gsH = TextHeight(_gStatus.Text, CapFont, inner);
        _gStatus.SetBounds(24, yg, inner, gsH + 2);
        yg += gsH + 14;
        foreach (var row in _gameRows)
        {
            // Each combo is a third of the inner width, held between 220 and 300. Example: inner
            // 839 gives 279, and inner 592 gives 197, which is raised to 220.
            int comboW = Math.Min(300, Math.Max(220, inner / 3));
            row.Profile.SetBounds(24 + inner - comboW, yg, comboW, 34);
            // The name fills the space left of the combo minus a 16-pixel gap, and AutoEllipsis
            // cuts long names.
            row.Name.SetBounds(24, yg + 6, inner - comboW - 16, 24);
            yg += 44;
        }
        if (_gEmpty.Visible)
        {
            _gEmpty.SetBounds(24, yg, inner, TextHeight(_gEmpty.Text, BodyFont, inner) + 2);
            yg += _gEmpty.Height + 8;
        }
        int gH = yg + 12;
        _games.SetBounds(x0, y, cardW, gH);
        y += gH + 12;
        y += Padding.Bottom;
        // Subtracting asp.Y turns the final y back into the full content height, so the scroll
        // range stays the same at any scroll position.
        AutoScrollMinSize = new Size(0, y - asp.Y);
    }

    protected override void Dispose(bool disposing)
    {
        // Cancelling signals a running capture to stop. MeasureAsync then sees IsDisposed and
        // returns without touching the controls.
        if (disposing) { try { _cts?.Cancel(); } catch { } }
        base.Dispose(disposing);
    }
}
