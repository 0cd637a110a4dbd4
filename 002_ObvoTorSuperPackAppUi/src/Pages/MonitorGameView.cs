/*
 * A WinForms page that records one game session through GameMonitorService and shows its FPS and
 * sensor readings live, then lists the saved sessions and lays chosen ones side by side. The
 * constructor builds every control once on a canvas inside a scroll panel and wires each option
 * chip to a service setter. The view subscribes to the service's events while its handle exists:
 * live snapshots feed the stat cards and graph, state changes restyle the start button, and saves
 * rebuild the session list. RebuildSessions reloads the store, prunes the picked ids, redraws the
 * rows, calls BuildCompare and then DoLayout, which stacks everything top to bottom. The view
 * keeps its own state in _picked, _ref, _points and Comparison, and resizes rebuild the rows
 * through a 120 ms debounce timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages
{
    /// <summary>
    /// Grava um jogo do começo ao fim — FPS ao vivo com média, 1% low e 0,1% low, mais as sessões
    /// guardadas, para gravar de novo depois de uma mudança e ver o que mudou. O coração disso mora
    /// no <see cref="GameMonitorService"/>.
    /// </summary>
    public sealed class MonitorGameView : UserControl
    {
        /// <summary>
        /// Static and replaceable, so tests can swap it. It loads the game library for
        /// ListOpenGames. Any exception is swallowed and gives an empty library, so a broken store
        /// still leaves the game list usable.
        /// </summary>
        public static Func<IEnumerable<GameEntry>> LibraryProvider = () =>
        {
            try { return new GameLibraryStore(null).Load(); }
            catch { return Array.Empty<GameEntry>(); }
        };

        /// <summary>Em teste, uma lista de jogos abertos no lugar da de verdade.</summary>
        public static Func<System.Collections.Generic.List<BenchmarkPage.GameProcess>>? OpenGamesProvider;

        /// <summary>
        /// Horizontal padding on each side. ContentWidth and DoLayout subtract it twice, and it
        /// also serves as a gap in a few places.
        /// </summary>
        private const int Margin = 32;
        /// <summary>
        /// All numbers on this page are formatted with the pt-BR culture, so decimals use a comma
        /// (12.5 shows as "12,5").
        /// </summary>
        private static readonly System.Globalization.CultureInfo Br =
            System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Owns recording, settings, the session store and the hotkey. This view only sends
        /// commands and reflects its events.
        /// </summary>
        private readonly GameMonitorService _service;

        // ---- construção ---------------------------------------------------------
        private readonly Panel _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        /// <summary>
        /// Holds every control. DoLayout sets its height to the total stacked height so the outer
        /// scroll panel knows how far to scroll.
        /// </summary>
        private readonly Panel _canvas = new Panel();
        private readonly Label _intro = new Label();
        /// <summary>
        /// Holds either BenchmarkPage.GameProcess items or a single placeholder string when nothing
        /// is open.
        /// </summary>
        private readonly DarkSelect _gameSelect = new DarkSelect();
        private readonly ModernButton _refresh;
        private readonly ModernButton _start;
        /// <summary>
        /// Index 0 means quality is not given. ToggleRecording turns it into an empty string.
        /// </summary>
        private readonly DarkSelect _qualitySelect = new DarkSelect();
        private readonly TextBox _labelBox = new TextBox();
        private readonly Label _labelCaption = new Label();
        private readonly ModernButton _copy;
        private readonly ModernButton _present;
        private readonly HotKeyBox _keyBox = new HotKeyBox();
        private readonly Label _keyLabel = new Label();
        private readonly Chip _overlayChip = new Chip("Overlay no jogo");
        private readonly Chip _latencyChip = new Chip("Medir latência");
        private readonly Chip _latencyAdvChip = new Chip("Avançado: GPU e PC");
        private readonly Chip _autoChip = new Chip("Gravar sozinho ao abrir o jogo");
        private readonly Chip _windowChip = new Chip("Abrir a janela de desempenho");
        private readonly Chip _reportChip = new Chip("Abrir o relatório ao fechar o jogo");
        private readonly Chip _sensorsChip = new Chip("Ler temperatura e clock");
        private readonly ModernButton _openWindow;
        private readonly Label _status = new Label();
        private readonly Label _sensors = new Label();
        /// <summary>
        /// Order matters: ShowLive writes values by index 0..5, matching the titles created in the
        /// constructor.
        /// </summary>
        private readonly StatCard[] _cards;
        private readonly FpsGraph _graph = new FpsGraph();
        /// <summary>
        /// Gets one SessionRowPanel per saved session, or one plain label when the store is empty.
        /// It is cleared and refilled on every rebuild.
        /// </summary>
        private readonly Panel _sessions = new Panel();
        private readonly Label _sessionsTitle = new Label();
        private readonly Label _compareTitle = new Label();
        private readonly Label _compareHint = new Label();
        /// <summary>
        /// Holds at most one panel, the comparison table built by BuildCompare.
        /// </summary>
        private readonly Panel _compare = new CompareHost();

        /// <summary>
        /// Passes wheel scrolling to the nearest scrollable ancestor, so the page keeps scrolling
        /// while the pointer is over a wide comparison. Only Shift+wheel stays with this panel.
        /// </summary>
        private sealed class CompareHost : Panel
        {
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // With Shift held and a horizontal scrollbar present, the panel's own default
                // wheel handling applies.
                if ((ModifierKeys & Keys.Shift) != 0 && HScroll)
                {
                    base.OnMouseWheel(e);
                    return;
                }
                // Walks up the parent chain to the first auto-scrolling ancestor whose content is
                // taller than its client area.
                for (Control? p = Parent; p is not null; p = p.Parent)
                {
                    if (p is ScrollableControl sp && sp.AutoScroll
                        && sp.DisplayRectangle.Height > sp.ClientSize.Height)
                    {
                        // AutoScrollPosition reads back negative offsets but is set with positive
                        // ones, so both are negated. Example: a read of (0,-300) and a wheel-up
                        // delta of 120 sets (0,180), which moves the page up.
                        sp.AutoScrollPosition = new Point(
                            -sp.AutoScrollPosition.X,
                            -sp.AutoScrollPosition.Y - e.Delta);
                        // Marks the event handled so the ancestor does not scroll a second time
                        // for the same notch.
                        if (e is HandledMouseEventArgs h) h.Handled = true;
                        return;
                    }
                }
                // No ancestor can scroll, so default behaviour applies.
                base.OnMouseWheel(e);
            }
        }

        /// <summary>
        /// FPS history for the graph. ShowLive caps it at 300 entries, and ToggleRecording clears
        /// it when a new recording starts.
        /// </summary>
        private readonly List<float> _points = new List<float>();
        /// <summary>
        /// Id of the session the user starred as reference. Every path that drops an id from
        /// _picked also resets this when it matches.
        /// </summary>
        private string? _ref;
        /// <summary>
        /// Ids ticked with "Comparar", in click order. BuildCompare keeps that order for its
        /// columns.
        /// </summary>
        private readonly List<string> _picked = new List<string>();
        /// <summary>
        /// Debounce for rebuilding rows. Each resize restarts it, so the rebuild runs 120 ms after
        /// the last resize.
        /// </summary>
        private readonly System.Windows.Forms.Timer _relayout = new System.Windows.Forms.Timer { Interval = 120 };
        /// <summary>
        /// Content width the current rows were built with. The -1 start value never equals a real
        /// width, so the first check always rebuilds.
        /// </summary>
        private int _builtWidth = -1;
        /// <summary>
        /// Keeps the service handlers from being attached twice when HandleCreated fires again
        /// after a handle is recreated.
        /// </summary>
        private bool _subscribed;

        // ---- acesso aos controles -----------------------------------------------

        public DarkSelect GameSelect => _gameSelect;
        public DarkSelect QualitySelect => _qualitySelect;
        public TextBox LabelBox => _labelBox;
        public ModernButton StartButton => _start;
        public ModernButton CopyButton => _copy;
        public ModernButton PresentButton => _present;
        public HotKeyBox KeyBox => _keyBox;
        public Chip OverlayChip => _overlayChip;
        public Chip LatencyChip => _latencyChip;
        public Chip LatencyAdvancedChip => _latencyAdvChip;
        public Chip AutoChip => _autoChip;
        public Chip WindowChip => _windowChip;
        public Chip ReportChip => _reportChip;
        public Chip SensorsChip => _sensorsChip;
        public ModernButton OpenWindowButton => _openWindow;
        /// <summary>
        /// Read-only views of the page state, exposed so callers can inspect it without reaching
        /// into private controls.
        /// </summary>
        public string StatusText => _status.Text;
        public string SensorsText => _sensors.Text;
        /// <summary>
        /// Builds a fresh list on every call, so the result is a snapshot.
        /// </summary>
        public IReadOnlyList<string> CardValues => _cards.Select(c => c.Value).ToList();
        public IReadOnlyList<string> CardTitles => _cards.Select(c => c.Title).ToList();
        public int GraphPoints => _points.Count;
        /// <summary>
        /// Counts only direct Panel children. The empty-store label is not a Panel, so an empty
        /// store gives 0.
        /// </summary>
        public int SessionRowCount => _sessions.Controls.OfType<Panel>().Count();
        /// <summary>
        /// Searches the rows recursively, because the buttons sit inside each row panel rather than
        /// directly in _sessions.
        /// </summary>
        public IReadOnlyList<ModernButton> Buttons => FindAll(_sessions).OfType<ModernButton>().ToList();
        public IEnumerable<Label> SessionLabels => FindAll(_sessions).OfType<Label>();
        public IEnumerable<Label> CompareLabels => FindAll(_compare).OfType<Label>();
        public IReadOnlyList<string> PickedIds => _picked;
        /// <summary>
        /// Null whenever fewer than two sessions are compared, because BuildCompare then leaves
        /// Comparison null.
        /// </summary>
        public string? ReferenceId => Comparison?.Reference.Id;
        public GameSessionTable? Comparison { get; private set; }

        /// <summary>
        /// Lazy depth-first walk that yields each control before its descendants.
        /// </summary>
        private static IEnumerable<Control> FindAll(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in FindAll(c))
                    yield return d;
            }
        }

        /// <summary>
        /// Builds all controls once. Their positions come later from DoLayout, which the last line
        /// here calls.
        /// </summary>
        public MonitorGameView(GameMonitorService service)
        {
            _service = service;
            BackColor = Theme.Background;
            Dock = DockStyle.Fill;

            _scroll.BackColor = Theme.Background;
            _canvas.BackColor = Theme.Background;
            _scroll.Controls.Add(_canvas);
            Controls.Add(_scroll);

            _intro.Text = "Grave o jogo do começo ao fim: FPS ao vivo, média, 1% low e 0,1% low. " +
                          "Guarde a sessão, faça a mudança (otimizar, trocar o driver, formatar) e grave de novo " +
                          "para comparar.";
            _intro.ForeColor = Theme.TextMuted;
            _intro.Font = Theme.FontBody;

            _gameSelect.Font = new Font(Theme.Family, 9.5f);
            _qualitySelect.Font = new Font(Theme.Family, 9.5f);
            // ToggleRecording strips the "Qualidade: " prefix from the chosen item, so "Qualidade:
            // Alta" is stored as "Alta".
            _qualitySelect.SetItems(new object[]
            {
                "Qualidade: não informar", "Qualidade: Baixa", "Qualidade: Média",
                "Qualidade: Alta", "Qualidade: Ultra", "Qualidade: Personalizada",
            });

            // The last argument becomes the control's Name, so each button can be found by name.
            _refresh = Btn("Atualizar lista", 150, false, "refresh");
            _refresh.Click += (_, _) => RefreshGames();
            _start = Btn("Iniciar gravação", 200, true, "start");
            _start.Click += (_, _) => ToggleRecording();

            _copy = Btn("Copiar resumo", 160, false, "copy-compare");
            _copy.Click += (_, _) => CopyCompare();
            _present = Btn("Relatório de teste", 190, true, "present-compare");
            _present.Click += (_, _) => OpenPresentation();

            _labelCaption.Text = "Identificação (opcional):";
            _labelCaption.ForeColor = Theme.TextMuted;
            _labelCaption.Font = new Font(Theme.Family, 8.5f);
            _labelCaption.TextAlign = ContentAlignment.MiddleLeft;
            _labelBox.BorderStyle = BorderStyle.FixedSingle;
            _labelBox.BackColor = Theme.Surface;
            _labelBox.ForeColor = Theme.Text;
            _labelBox.Font = new Font(Theme.Family, 10f);
            _labelBox.MaxLength = 80;

            _keyLabel.Text = "Atalho dentro do jogo (liga e desliga a gravação):";
            _keyLabel.ForeColor = Theme.TextMuted;
            _keyLabel.Font = new Font(Theme.Family, 8.5f);
            _keyLabel.TextAlign = ContentAlignment.MiddleLeft;
            _keyBox.Value = _service.Settings.ToggleKey;
            _keyBox.ValueChanged += (_, _) =>
            {
                // O valor salvo continua o anterior: SetToggleKey re-registra e devolve se deu certo.
                if (!_service.SetToggleKey(_keyBox.Value))
                    Say("Outro programa já usa essa combinação. Escolha outra.");
            };

            // Each chip starts from the saved setting. On click, the handler flips On and passes
            // the new value to the matching service setter, which keeps the setting stored.
            _overlayChip.On = _service.Settings.Overlay;
            _overlayChip.Click += (_, _) => { _overlayChip.On = !_overlayChip.On; _service.SetOverlay(_overlayChip.On); };

            _latencyChip.On = _service.Settings.Latency;
            _latencyChip.Click += (_, _) => { _latencyChip.On = !_latencyChip.On; _service.SetLatency(_latencyChip.On); };

            _latencyAdvChip.On = _service.Settings.LatencyAdvanced;
            _latencyAdvChip.Click += (_, _) =>
            {
                _latencyAdvChip.On = !_latencyAdvChip.On;
                _service.SetLatencyAdvanced(_latencyAdvChip.On);
            };

            _autoChip.On = _service.Settings.AutoRecord;
            _autoChip.Click += (_, _) => { _autoChip.On = !_autoChip.On; _service.SetAutoRecord(_autoChip.On); };

            _windowChip.On = _service.Settings.AutoWindow;
            _windowChip.Click += (_, _) => { _windowChip.On = !_windowChip.On; _service.SetAutoWindow(_windowChip.On); };

            _reportChip.On = _service.Settings.AutoReport;
            _reportChip.Click += (_, _) => { _reportChip.On = !_reportChip.On; _service.SetAutoReport(_reportChip.On); };

            _sensorsChip.On = _service.Settings.Sensors;
            _sensorsChip.Click += (_, _) => { _sensorsChip.On = !_sensorsChip.On; _service.SetSensors(_sensorsChip.On); };

            _openWindow = Btn("Abrir janela ao vivo", 190, false, "open-window");
            _openWindow.Click += (_, _) =>
            {
                // Does nothing unless this view is hosted inside an AppShell.
                if (FindForm() is AppShell shell) shell.ShowPerformanceWindow(manual: true);
            };

            _status.ForeColor = Theme.TextMuted;
            _status.Font = new Font(Theme.Family, 9f);
            _sensors.ForeColor = Theme.TextMuted;
            _sensors.Font = new Font(Theme.Family, 9f);

            _sessionsTitle.Text = "Sessões salvas";
            _sessionsTitle.ForeColor = Theme.Text;
            _sessionsTitle.Font = new Font(Theme.Family, 12f, FontStyle.Bold);
            _compareTitle.ForeColor = Theme.Text;
            _compareTitle.Font = new Font(Theme.Family, 12f, FontStyle.Bold);
            _compareHint.ForeColor = Theme.TextMuted;
            _compareHint.Font = new Font(Theme.Family, 9.5f);
            _sessions.BackColor = Theme.Background;
            _compare.BackColor = Theme.Background;

            // Titles only. The values start as "–" and are filled by ShowLive.
            _cards = new[]
            {
                new StatCard("FPS agora"),
                new StatCard("Média"),
                new StatCard("1% low"),
                new StatCard("0,1% low"),
                new StatCard("Pior quadro"),
                new StatCard("Tempo jogado"),
            };

            // Every control is added to the canvas exactly once. Later rebuilds only touch the
            // children of _sessions and _compare.
            foreach (Control c in new Control[]
            {
                _intro, _gameSelect, _refresh, _labelCaption, _labelBox, _qualitySelect, _start,
                _keyLabel, _keyBox, _overlayChip, _latencyChip, _latencyAdvChip, _autoChip,
                _windowChip, _reportChip, _sensorsChip, _openWindow, _status, _sensors,
                _graph, _sessionsTitle, _sessions, _compareTitle, _compareHint, _compare, _copy, _present,
            })
                _canvas.Controls.Add(c);
            foreach (var c in _cards) _canvas.Controls.Add(c);

            // Layout runs at once, but the rows have their width baked in, so they are rebuilt
            // later through the debounce timer.
            _scroll.Resize += (_, _) => { DoLayout(); ScheduleRebuild(); };
            _relayout.Tick += (_, _) =>
            {
                _relayout.Stop();
                // Rebuilds only if the width really changed since the last build. Resizes that end
                // at the same width cost nothing.
                if (ContentWidth() != _builtWidth) RebuildSessions();
            };

            // The service handlers are attached only while the control has a window handle and are
            // removed when the handle goes away.
            HandleCreated += (_, _) => Subscribe();
            HandleDestroyed += (_, _) => Unsubscribe();
            VisibleChanged += (_, _) =>
            {
                // Reloads the game list and sessions each time the page is shown again, so changes
                // made while it was hidden appear.
                if (Visible) { RefreshGames(); RebuildSessions(); }
            };

            // Initial pass: game list, empty cards, button state from the service, rows and
            // comparison, and layout.
            RefreshGames();
            ShowLive(null);
            RefreshState();
            RebuildSessions();
            DoLayout();
        }

        /// <summary>
        /// Primary buttons get the accent fill, and the rest get surface colours. Height defaults
        /// to 40, and the session rows shrink theirs to 28.
        /// </summary>
        private static ModernButton Btn(string text, int w, bool primary, string name)
        {
            var b = new ModernButton
            {
                Text = text,
                Name = name,
                Radius = 10,
                Size = new Size(w, 40),
                Cursor = Cursors.Hand,
                Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            };
            b.FillColor = primary ? Theme.Accent : Theme.Surface;
            b.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
            b.BorderColor = primary ? Theme.Accent : Theme.Border;
            b.ForeColor = primary ? Theme.OnAccent : Theme.Text;
            return b;
        }

        // ---- ligação ao serviço -------------------------------------------------

        private void Subscribe()
        {
            if (_subscribed) return;
            _subscribed = true;
            _service.Live += OnLive;
            _service.StateChanged += OnStateChanged;
            _service.Saved += OnSaved;
            _service.Message += OnMessage;
            // Syncs the button and status with a recording that may have started before this view
            // subscribed.
            RefreshState();
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            _subscribed = false;
            _service.Live -= OnLive;
            _service.StateChanged -= OnStateChanged;
            _service.Saved -= OnSaved;
            _service.Message -= OnMessage;
        }

        /// <summary>
        /// Each handler checks IsDisposed first, so an event raised after disposal does not touch
        /// disposed controls.
        /// </summary>
        private void OnLive(SessionLive l) { if (!IsDisposed) ShowLive(l); }
        private void OnStateChanged() { if (!IsDisposed) RefreshState(); }
        private void OnSaved(GameSession s) { if (!IsDisposed) RebuildSessions(); }
        private void OnMessage(string text) { if (!IsDisposed) Say(text); }
        private void Say(string text) => _status.Text = text;

        /// <summary>
        /// Unsubscribes so the service holds no reference to a disposed view, and stops the
        /// debounce timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Unsubscribe();
                _relayout.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---- comandos -----------------------------------------------------------

        public void RefreshGames()
        {
            // The list is frozen while recording, so the selected game cannot change under a
            // running session.
            if (_service.Recording) return;
            List<BenchmarkPage.GameProcess> procs;
            try
            {
                // A test provider, when set, replaces the real process scan entirely.
                procs = OpenGamesProvider is { } open
                    ? open()
                    : BenchmarkPage.ListOpenGames(LibraryProvider());
            }
            catch { procs = new(); }

            // Keeps the previous choice by matching Exe. If the game is gone, FindIndex returns -1
            // and Math.Max turns it into 0, the first item.
            int previous = _gameSelect.SelectedItem is BenchmarkPage.GameProcess prev
                ? Math.Max(0, procs.FindIndex(g => g.Exe == prev.Exe))
                : 0;
            if (procs.Count == 0)
            {
                // The placeholder is a string, so ToggleRecording's GameProcess check rejects it
                // and asks the user to refresh.
                _gameSelect.SetItems(new object[] { "(nenhum programa aberto — abra o jogo e clique em Atualizar lista)" });
                return;
            }
            _gameSelect.SetItems(procs.Cast<object>(), previous);
        }

        private void ToggleRecording()
        {
            // The same button stops the recording. The service then saves the session and raises
            // its events.
            if (_service.Recording) { _service.Stop(); return; }

            // O serviço é dono do sensor (overlay, latência e gravação automática): aqui só se escolhe o
            // jogo e como se identifica, e ele assume daí em diante.
            if (_gameSelect.SelectedItem is not BenchmarkPage.GameProcess game)
            {
                Say("Abra o jogo, volte aqui e clique em \"Atualizar lista\" para escolhê-lo.");
                return;
            }
            // Index 0 ("não informar") and -1 (nothing selected) both give an empty quality.
            string quality = _qualitySelect.SelectedIndex <= 0
                ? ""
                : _qualitySelect.SelectedItem?.ToString()?.Replace("Qualidade: ", "") ?? "";

            // Clears the graph before starting, so a new session never shows the tail of the
            // previous one.
            _points.Clear();
            _graph.SetPoints(_points);
            _service.Start(game, _labelBox.Text.Trim(), quality);
        }

        /// <summary>
        /// Restyles the start button and locks the choice inputs from the service's Recording flag.
        /// </summary>
        private void RefreshState()
        {
            bool recording = _service.Recording;
            _start.Text = recording ? "Parar e salvar" : "Iniciar gravação";
            _start.FillColor = recording ? Theme.Surface : Theme.Accent;
            _start.HoverColor = recording ? Theme.SurfaceHover : Theme.AccentHover;
            _start.BorderColor = recording ? Theme.StatusWarning : Theme.Accent;
            _start.ForeColor = recording ? Theme.StatusWarning : Theme.OnAccent;
            _start.Invalidate();
            // Game, label, quality and refresh are locked while recording, which matches
            // RefreshGames returning early.
            _gameSelect.Enabled = !recording;
            _labelBox.Enabled = !recording;
            _qualitySelect.Enabled = !recording;
            _refresh.Enabled = !recording;

            // While recording the status names the game. When idle it shows the service's last
            // message if there is one, and otherwise leaves the status untouched.
            if (recording && _service.GameName != null) Say($"Gravando {_service.GameName}…");
            else if (!recording && _service.LastMessage.Length > 0) Say(_service.LastMessage);
        }

        /// <summary>
        /// A null value gives "–". The default "0" format rounds, so 59.6 shows as "60".
        /// </summary>
        private static string F(double? v, string fmt = "0") =>
            v is { } x ? x.ToString(fmt, Br) : "–";

        /// <summary>
        /// A null snapshot resets the cards and sensor line to their empty state, which the
        /// constructor uses at start.
        /// </summary>
        private void ShowLive(SessionLive? l)
        {
            if (l is null)
            {
                foreach (var c in _cards) c.Value = "–";
                _sensors.Text = "Os sensores aparecem aqui durante a gravação.";
                return;
            }

            var elapsed = TimeSpan.FromSeconds(l.ElapsedSeconds);
            // A paused session shows the word "pausado" instead of a number.
            _cards[0].Value = l.Paused ? "pausado" : F(l.Fps);
            _cards[1].Value = F(l.AvgFps);
            _cards[2].Value = F(l.Low1);
            _cards[3].Value = F(l.Low01);
            // A worst frame of 0 or less means none was measured yet, so it shows a dash.
            _cards[4].Value = l.WorstMs > 0 ? l.WorstMs.ToString("0.0", Br) + " ms" : "–";
            // Minutes are total minutes, not capped at 60: 3725 s shows as "62:05".
            _cards[5].Value = ((int)elapsed.TotalMinutes) + ":" + elapsed.Seconds.ToString("00");
            // Accent set to false draws the value in the warning colour, which marks the paused
            // state.
            _cards[0].Accent = !l.Paused;

            // Points are added only when FPS is known and the game is not paused. Past 300 the
            // oldest is dropped, so the graph slides.
            if (l.Fps is { } ponto && !l.Paused)
            {
                _points.Add((float)ponto);
                if (_points.Count > 300) _points.RemoveAt(0);
                _graph.SetPoints(_points, l.AvgFps);
            }

            // RAM is converted from MB to GB by dividing by 1024. For example, 12288 of 16384 MB
            // shows as "12,0 de 16 GB", and a total of 0 shows a dash.
            _sensors.Text = (l.Paused ? "Jogo em segundo plano: a gravação espera ele voltar para a frente.   " : "")
                + "CPU " + F(l.Cpu) + "%  ·  GPU " + F(l.Gpu) + "%  ·  Temp. CPU " + F(l.CpuTemp) + "°C  ·  GPU "
                + F(l.GpuTemp) + "°C  ·  Clock GPU " + F(l.GpuClockMhz) + " MHz  ·  RAM "
                + (l.RamTotalMb > 0 ? (l.RamUsedMb / 1024d).ToString("0.0", Br) + " de " + (l.RamTotalMb / 1024d).ToString("0", Br) + " GB" : "–");
        }

        // ---- sessões e comparação ------------------------------------------------

        private static string RowText(GameSession s)
        {
            // Summary line for a row: start time, minutes played, optional resolution and quality,
            // and an estimated-FPS flag.
            var f = s.Fps;
            // The separator appears only when both parts exist: "1920x1080 · Alta", "Alta" alone,
            // or an empty string.
            string extra = (f.Resolution.Length > 0 ? f.Resolution : "")
                         + (f.Quality.Length > 0 ? (f.Resolution.Length > 0 ? " · " : "") + f.Quality : "");
            var t = TimeSpan.FromSeconds(f.Seconds);
            // The date uses day/month/year order with a 24-hour clock.
            return s.StartedLocal.ToString("dd/MM/yyyy HH:mm", Br)
                 + "  ·  " + ((int)t.TotalMinutes) + ":" + t.Seconds.ToString("00") + " de jogo"
                 + (extra.Length > 0 ? "  ·  " + extra : "")
                 + (f.Estimated ? "  ·  FPS estimado" : "");
        }

        /// <summary>
        /// The 0.1% low shows only with at least 1000 frames and a positive value, and a dash
        /// otherwise.
        /// </summary>
        private static string MetricsText(GameSession s)
        {
            var f = s.Fps;
            return "Média " + F(f.AvgFps) + "  ·  1% low " + F(f.Low1Fps) + "  ·  0,1% low "
                 + (f.Frames >= 1000 && f.Low01Fps > 0 ? F(f.Low01Fps) : "–")
                 + "  ·  Travadas " + f.Stutters
                 + "  ·  Pior quadro " + f.MaxFrameMs.ToString("0.0", Br) + " ms";
        }

        /// <summary>
        /// The width is never below 860 before the margins: a 700 px client gives 860 - 64 = 796.
        /// </summary>
        private int ContentWidth() => Math.Max(_scroll.ClientSize.Width, 860) - 2 * Margin;

        private void ScheduleRebuild()
        {
            // Skips the timer when the width already matches the built rows.
            if (ContentWidth() == _builtWidth) return;
            _relayout.Stop();
            _relayout.Start();
        }

        /// <summary>
        /// Actual width of the comparison host, which DoLayout sets to the content width.
        /// </summary>
        public int CompareWidth => _compare.Width;

        /// <summary>Onde termina o conteúdo mais largo da comparação, medido sobre os controles de
        /// fato.</summary>
        public int CompareRight => _compare.Controls.OfType<Panel>()
            .SelectMany(p => p.Controls.Cast<Control>()).Select(c => c.Right).DefaultIfEmpty(0).Max();

        /// <summary>
        /// Full rebuild of the session list and the comparison. Every change to picks, reference,
        /// names or stored sessions ends here, so the rows and table always agree.
        /// </summary>
        public void RebuildSessions()
        {
            // Records the width now, so resizes back to this width skip the next timer rebuild.
            _builtWidth = ContentWidth();
            // Copies the child list before removing, since removing while enumerating the live
            // collection would fail. Each removed row is disposed.
            foreach (Control c in _sessions.Controls.Cast<Control>().ToList())
            {
                _sessions.Controls.Remove(c);
                c.Dispose();
            }

            // The store is reloaded on every rebuild, so sessions deleted or saved elsewhere show
            // up.
            var all = _service.Store.Load();
            // Drops picks whose session no longer exists. This also means every remaining pick is
            // in all, so First() below has at least two candidates.
            _picked.RemoveAll(id => all.All(s => s.Id != id));
            // A reference that is no longer picked is forgotten.
            if (_ref is not null && !_picked.Contains(_ref)) _ref = null;

            // A referência continua quem foi marcada; sem ela, compara-se contra a mais antiga.
            string? referenceId = _picked.Count >= 2
                ? (_ref ?? all.Where(s => _picked.Contains(s.Id)).OrderBy(s => s.StartedLocal).First().Id)
                : null;

            int width = ContentWidth();
            int y = 0;

            // Empty store: a single hint label and a 36 px band instead of rows.
            if (all.Count == 0)
            {
                _sessions.Controls.Add(new Label
                {
                    Text = "Nenhuma sessão ainda. Inicie a gravação, jogue e pare: ela fica guardada aqui.",
                    Location = new Point(0, 4),
                    Size = new Size(width, 24),
                    ForeColor = Theme.TextMuted,
                    Font = new Font(Theme.Family, 9.5f),
                });
                y = 36;
            }

            foreach (var s in all)
            {
                // Each row is 104 px tall, and y advances by 112, leaving an 8 px gap.
                var row = new SessionRowPanel { Location = new Point(0, y), Size = new Size(width, 104) };

                // Picked rows get a prefix and accent colour. The reference row gets "Referência",
                // and other picks get "Na comparação".
                string prefix = !_picked.Contains(s.Id) ? ""
                    : s.Id == referenceId ? "Referência  ·  " : "Na comparação  ·  ";
                row.Controls.Add(new Label
                {
                    Text = prefix + s.Title,
                    Location = new Point(16, 8),
                    Size = new Size(width - Margin, 22),
                    Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
                    ForeColor = prefix.Length > 0 ? Theme.Accent : Theme.Text,
                    BackColor = Theme.Surface,
                    AutoEllipsis = true,
                });
                // The game name is added in front only when the session has a label.
                row.Controls.Add(new Label
                {
                    Text = (s.Label.Length > 0 ? s.GameName + "  ·  " : "") + RowText(s),
                    Location = new Point(16, 31),
                    Size = new Size(width - Margin, 18),
                    Font = new Font(Theme.Family, 8.5f),
                    ForeColor = Theme.TextMuted,
                    BackColor = Theme.Surface,
                    AutoEllipsis = true,
                });
                row.Controls.Add(new Label
                {
                    Text = MetricsText(s),
                    Location = new Point(16, 50),
                    Size = new Size(width - Margin, 18),
                    Font = new Font(Theme.Family, 8.5f),
                    ForeColor = Theme.TextMuted,
                    BackColor = Theme.Surface,
                    AutoEllipsis = true,
                });

                // Copies the id into a local so each button's lambda captures this row's id.
                string id = s.Id;
                // Buttons are placed right to left from 14 px inside the row edge. With width 796,
                // x goes 782, then Apagar at 700, Relatório at 594, Renomear at 496 and Comparar
                // at 362.
                int x = width - 14;
                foreach (var (label, name, w, action) in new (string, string, int, Action)[]
                {
                    ("Apagar", "delete-" + id, 76, () => Delete(id)),
                    ("Relatório", "report-" + id, 100, () => OpenReport(id)),
                    ("Renomear", "rename-" + id, 92, () => Rename(id)),
                    (_picked.Contains(id) ? "✓ Comparando" : "Comparar", "compare-" + id, 128, () => TogglePick(id)),
                })
                {
                    x -= w + 6;
                    var btn = Btn(label, w, false, name);
                    btn.Height = 28;
                    btn.Location = new Point(x, 70);
                    // Each click runs the captured action, and each action ends in
                    // RebuildSessions, which disposes this button.
                    btn.Click += (_, _) => action();
                    row.Controls.Add(btn);
                }

                _sessions.Controls.Add(row);
                y += 112;
            }
            // The panel height covers all rows, so DoLayout can place the comparison below it.
            _sessions.Height = y;

            // The comparison is rebuilt before layout because its height decides where the canvas
            // ends.
            BuildCompare();
            DoLayout();
        }

        // A referência é que o default da comparação, que por sua vez é o que a apresentação mostra:
        // um evento só atualiza as três coisas, para elas não mostrarem respostas diferentes.
        private void RefreshView() => RebuildSessions();

        /// <summary>
        /// Toggles the id in _picked. Unpicking the reference also clears _ref, so the fallback
        /// reference takes over.
        /// </summary>
        private void TogglePick(string id)
        {
            if (_picked.Remove(id)) { if (_ref == id) _ref = null; }
            else _picked.Add(id);
            RebuildSessions();
        }

        /// <summary>
        /// An unknown id opens nothing.
        /// </summary>
        public void OpenReport(string id)
        {
            if (_service.Store.Get(id) is { } s) SessionReportWindow.ShowFor(s, FindForm());
        }

        /// <summary>
        /// Asks for a new label with the current one prefilled. A null answer leaves the session
        /// untouched.
        /// </summary>
        private void Rename(string id)
        {
            var s = _service.Store.Get(id);
            if (s is null) return;
            string? name = PromptDialog.Ask(
                FindForm(),
                "Identificação da sessão",
                "Dê um nome para reconhecer essa sessão depois (ex.: Valorant, antes de otimizar).",
                s.Label);
            if (name is null) return;
            _service.Store.Rename(id, name);
            RebuildSessions();
        }

        private void Delete(string id)
        {
            // The default button is the second one (No), so pressing Enter does not delete.
            if (AppDialog.Show(FindForm(), "Apagar essa sessão guardada? Não dá para desfazer.",
                    "Apagar a sessão", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // After deleting, the id is removed from the picks and the reference as well, so the
            // comparison does not keep a dead column.
            _service.Store.Delete(id);
            _picked.Remove(id);
            if (_ref == id) _ref = null;
            RebuildSessions();
        }

        /// <summary>
        /// Rebuilds the comparison from scratch. Comparison is null unless at least two picked
        /// sessions still exist in the store.
        /// </summary>
        private void BuildCompare()
        {
            // Same copy-then-remove pattern as the rows, disposing the old table.
            foreach (Control c in _compare.Controls.Cast<Control>().ToList())
            {
                _compare.Controls.Remove(c);
                c.Dispose();
            }
            // Cleared first, so Copy and Present see nothing if fewer than two sessions remain.
            Comparison = null;

            // Ids the store no longer knows are skipped, and the column order follows _picked.
            var chosen = _picked.Select(id => _service.Store.Get(id))
                                .Where(x => x is not null)!.Cast<GameSession>().ToList();

            int width = ContentWidth();

            // With fewer than two sessions the hint replaces the table, the buttons hide and the
            // host collapses to zero height.
            if (chosen.Count < 2)
            {
                _compareTitle.Text = "Comparar sessões";
                _compareHint.Text = chosen.Count == 0
                    ? "Marque \"Comparar\" em duas ou mais sessões (quantas quiser) para ver o que mudou. A mais antiga vira a referência e você pode trocar."
                    : "Marque mais uma sessão para comparar.";
                _compareHint.Visible = true;
                _copy.Visible = false;
                _present.Visible = false;
                _compare.Height = 0;
                _compare.AutoScroll = false;
                return;
            }
            _compareHint.Visible = false;
            _copy.Visible = true;
            _present.Visible = true;

            // Passes the starred reference. A null _ref leaves the choice to
            // GameSessionTable.Build, and ReferenceIndex below reports the outcome.
            var table = GameSessionTable.Build(chosen, _ref);
            Comparison = table;

            // O título é de uma só linha: uns jogos diante de outros, como no relatório de teste.
            _compareTitle.AutoEllipsis = true;
            _compareTitle.Text = "Comparação: " + string.Join("  →  ", table.Sessions.Select(s => s.Title));

            int n = table.Sessions.Count;
            // As contagens que cabem sem sair do card ficam do jeito de sempre; mais do que isso a
            // largura mínima dita o tamanho, e o scroll do quadro de comparação cuida do resto.
            int minCol = n <= 4 ? (n <= 2 ? 260 : n == 3 ? 220 : 185) : 190;
            // Up to four columns shrink to fit, with a 130 px floor. With n = 3 and width 796,
            // (796 - 32 - 280) / 3 = 161, below the 220 cap, so colW = 161.
            int colW = n <= 4 ? Math.Min(minCol, Math.Max(130, (width - Margin - 280) / n)) : minCol;
            // Beyond four columns the table may be wider than the page. With n = 6, colW = 190 and
            // quadroW = max(796, 332 + 1140 + 16) = 1488, which turns on horizontal scrolling.
            int quadroW = n <= 4 ? width : Math.Max(width, 332 + n * colW + 16);
            bool overflow = quadroW > width;
            // x is the left edge of the first value column, with the columns packed against the
            // right edge minus 16. With n = 3 above, x = 796 - 16 - 483 = 297 and labelW = 265.
            int x = quadroW - 16 - n * colW;
            int labelW = Math.Max(160, x - Margin);

            // A single rounded panel holds the whole table, and its size is set only after all
            // rows are stacked.
            var quadro = new SessionRowPanel { Location = new Point(0, 0) };
            int ty = 14;

            for (int i = 0; i < n; i++)
            {
                var s = table.Sessions[i];
                bool isRef = i == table.ReferenceIndex;
                quadro.Controls.Add(new Label
                {
                    Text = s.Title,
                    Location = new Point(x + i * colW + 6, ty),
                    Size = new Size(colW - 12, 26),
                    TextAlign = ContentAlignment.MiddleRight,
                    ForeColor = isRef ? Theme.Accent : Theme.Text,
                    Font = new Font(Theme.Family, 11.5f, FontStyle.Bold),
                    BackColor = Theme.Surface,
                    AutoEllipsis = true,
                });

                // The star label under each title switches the reference. Clicking a non-reference
                // column sets _ref and rebuilds everything, so the rows and table update together.
                var pick = new Label
                {
                    Text = isRef ? "★ Referência" : "☆ Tornar referência",
                    Name = "ref-" + s.Id,
                    Location = new Point(x + i * colW + 6, ty + 28),
                    Size = new Size(colW - 12, 20),
                    TextAlign = ContentAlignment.MiddleRight,
                    ForeColor = isRef ? Theme.Accent : Theme.TextMuted,
                    Font = new Font(Theme.Family, 9f),
                    BackColor = Theme.Surface,
                    Cursor = isRef ? Cursors.Default : Cursors.Hand,
                };
                if (!isRef)
                {
                    string sid = s.Id;
                    pick.Click += (_, _) => { _ref = sid; RebuildSessions(); };
                }
                quadro.Controls.Add(pick);
            }
            // The header band (title plus star line) is 60 px tall.
            ty += 60;

            // The row labels decide the styling. Only these three exact labels get the large hero
            // type.
            static bool IsHero(string label) =>
                label is "FPS médio" or "1% low" or "0,1% low";

            foreach (var row in table.Rows)
            {
                bool hero = IsHero(row.Label);
                // Row heights: hero 38 + 22 + 10 = 70 px, sensor 24 + 16 + 8 = 48 px, and other
                // rows 28 + 18 + 8 = 54 px.
                int valueH = hero ? 38 : (row.IsSensor ? 24 : 28);
                int infoH = hero ? 22 : (row.IsSensor ? 16 : 18);
                int rowH = valueH + infoH + (hero ? 10 : 8);
                float heroFont = hero ? 22f : (row.IsSensor ? 13f : 15f);
                float infoFont = hero ? 11.5f : (row.IsSensor ? 9f : 10f);
                float labelFont = hero ? 16f : (row.IsSensor ? 12f : 12.5f);
                FontStyle style = hero ? FontStyle.Bold : FontStyle.Regular;
                FontFamily family = Theme.Family;
                // Builds a format string from the decimals count: 0 gives "0", and 2 gives "0.00".
                string decimals = row.Decimals == 0 ? "0" : "0." + new string('0', row.Decimals);
                string unit = row.Unit.Length > 0 ? " " + row.Unit : "";
                quadro.Controls.Add(new Label
                {
                    Text = row.Label,
                    Location = new Point(16, ty),
                    Size = new Size(labelW, rowH),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = row.IsSensor ? Theme.TextMuted : Theme.Text,
                    Font = new Font(family, labelFont, style),
                    BackColor = Theme.Surface,
                });

                for (int i = 0; i < n; i++)
                {
                    int cx = x + 6 + i * colW;
                    double? v = row.Values[i];
                    // The best value in the row is drawn in the OK colour, including when it is
                    // the reference's.
                    Color fg = i == row.BestIndex ? Theme.StatusOk : (row.IsSensor ? Theme.TextMuted : Theme.Text);
                    quadro.Controls.Add(new Label
                    {
                        Text = v is { } vv ? vv.ToString(decimals, Br) + unit : "–",
                        Location = new Point(cx, ty + 2),
                        Size = new Size(colW - 12, valueH),
                        TextAlign = ContentAlignment.MiddleRight,
                        ForeColor = fg,
                        Font = new Font(family, heroFont, style),
                        BackColor = Theme.Surface,
                    });

                    // The reference column and missing values get no delta line underneath.
                    if (i == table.ReferenceIndex || v is null) continue;
                    var verdict = row.Verdicts[i];
                    Color c = verdict switch
                    {
                        BenchVerdict.Better => Theme.StatusOk,
                        BenchVerdict.Worse => Color.FromArgb(255, 120, 110),
                        _ => Theme.TextMuted
                    };
                    // Neutral rows show only the percentage, with no verdict word, and in the
                    // muted colour set just after.
                    string word = row.Neutral ? "" : verdict switch
                    {
                        BenchVerdict.Better => "melhorou",
                        BenchVerdict.Worse => "piorou",
                        _ => "igual"
                    };
                    if (row.Neutral) c = Theme.TextMuted;
                    // An infinite percent, from a reference value of zero, shows as "de 0".
                    // Otherwise the value gets a sign and one optional decimal: 12.345 shows
                    // "+12,3%", and -4 shows "-4%".
                    string delta = double.IsInfinity(row.Percents[i]) ? "de 0"
                        : (row.Percents[i] >= 0 ? "+" : "") + row.Percents[i].ToString("0.#", Br) + "%";
                    quadro.Controls.Add(new Label
                    {
                        Text = word.Length == 0 ? delta : delta + "  " + word,
                        Location = new Point(cx, ty + 2 + valueH),
                        Size = new Size(colW - 12, infoH),
                        TextAlign = ContentAlignment.MiddleRight,
                        ForeColor = c,
                        Font = new Font(Theme.Family, infoFont, FontStyle.Bold),
                        BackColor = Theme.Surface,
                    });
                }
                ty += rowH;
            }

            // Each warning takes a 44 px band after a 6 px gap, below the last metric row.
            foreach (string w in table.Warnings)
            {
                ty += 6;
                quadro.Controls.Add(new Label
                {
                    Text = "▲  " + w,
                    Location = new Point(16, ty),
                    Size = new Size(width - Margin, 44),
                    ForeColor = Theme.StatusWarning,
                    Font = new Font(Theme.Family, 10.5f),
                    BackColor = Theme.Surface,
                });
                ty += 44;
            }

            quadro.Size = new Size(quadroW, ty + 14);
            // The host scrolls only when the table is wider than the content. Its height then
            // grows by the scrollbar height, so the bar does not cover the last row.
            _compare.AutoScroll = overflow;
            _compare.Controls.Add(quadro);
            // The host height is what DoLayout adds to the canvas height.
            _compare.Height = quadro.Height + (overflow ? SystemInformation.HorizontalScrollBarHeight + 2 : 0);
        }

        // ---- apresentação -------------------------------------------------------

        public SessionPresentationForm? LastPresentation { get; private set; }

        /// <summary>
        /// Returns null when there is nothing to compare. The window is owned by this form only if
        /// that form is visible.
        /// </summary>
        public SessionPresentationForm? OpenPresentation()
        {
            if (Comparison is null) return null;
            var form = new SessionPresentationForm(Comparison);
            if (FindForm() is { } owner && owner.Visible) form.Show(owner);
            else form.Show();
            // Kept so callers can reach the last window that was opened.
            LastPresentation = form;
            return form;
        }

        /// <summary>
        /// Does nothing without a comparison. Clipboard errors are caught and reported in the
        /// status line.
        /// </summary>
        private void CopyCompare()
        {
            if (Comparison is null) return;
            try
            {
                Clipboard.SetText(Comparison.ToText());
                Say("Resumo copiado. É só colar no WhatsApp.");
            }
            catch { Say("Não consegui copiar para a área de transferência."); }
        }

        // ---- layout -------------------------------------------------------------

        private void DoLayout()
        {
            // Stacks every section top to bottom at fixed heights, starting 18 px down. The final
            // y becomes the canvas height.
            int width = Math.Max(_scroll.ClientSize.Width, 860);
            int content = width - 2 * Margin;
            int y = 18;

            // As instruções já são óbvias na tela: dá para ganhar altura.
            _intro.Visible = false;

            int caption = 150;
            int qualityW = 190;
            int refreshW = 150;
            int startW = 200, labelGap = 12;
            // The game picker takes what the refresh button leaves, with a 240 px floor.
            int gamesW = Math.Max(240, content - refreshW - labelGap);
            _gameSelect.SetBounds(Margin, y, gamesW, 34);
            _refresh.Location = new Point(Margin + gamesW + labelGap, y - 3);
            y += 46;

            _labelCaption.SetBounds(Margin, y, caption, 30);
            // The label box takes the remaining width. With content 796: 796 - 150 - 8 - 200 - 12
            // - 190 - 12 = 224.
            int labelW = Math.Max(200, content - caption - 8 - startW - labelGap - qualityW - 12);
            _labelBox.SetBounds(Margin + caption + 4, y + 1, labelW, 30);
            _qualitySelect.SetBounds(Margin + caption + 4 + labelW + 12, y - 2, qualityW, 34);
            _start.Location = new Point(Margin + content - startW, y - 5);
            y += 46;

            _keyLabel.SetBounds(Margin, y, 330, 34);
            _keyBox.SetBounds(Margin + 330 + 4, y, 210, 34);
            // The chips start right after the key box: 330 + 4 + 210 + 14 = 558.
            _overlayChip.Location = new Point(Margin + 558, y + 3);
            _latencyChip.Location = new Point(_overlayChip.Right + 10, y + 3);
            _latencyAdvChip.Location = new Point(_latencyChip.Right + 10, y + 3);
            y += 44;

            int sx = Margin;
            foreach (var chip in new[] { _autoChip, _windowChip, _reportChip, _sensorsChip })
            {
                chip.Location = new Point(sx, y + 3);
                sx += chip.Width + 10;
            }
            // The live-window button is right-aligned unless the chips already reach past that
            // point.
            _openWindow.Location = new Point(Math.Max(sx + 4, Margin + content - 190), y - 3);
            y += 44;

            _status.SetBounds(Margin, y, content, 22);
            y += 30;

            int gap = 12;
            // Six cards share the row with five 12 px gaps. With content 796, each card is (796 -
            // 60) / 6 = 122 px.
            int cardW = (content - 5 * gap) / 6;
            for (int i = 0; i < _cards.Length; i++)
                _cards[i].SetBounds(Margin + i * (cardW + gap), y, cardW, 84);
            y += 96;

            _sensors.SetBounds(Margin, y, content, 22);
            y += 30;

            _graph.SetBounds(Margin, y, content, 150);
            y += 166;

            _sessionsTitle.SetBounds(Margin, y, content, 28);
            y += 36;
            _sessions.Location = new Point(Margin, y);
            _sessions.Width = content;
            // Everything below the session list moves with its height, which is why
            // RebuildSessions ends with DoLayout.
            y += _sessions.Height + 24;

            // The title leaves 380 px on the right for the two buttons (190 + 8 + 160 = 358, plus
            // slack).
            _compareTitle.SetBounds(Margin, y, content - 380, 28);
            _copy.Location = new Point(Margin + content - 160, y - 4);
            _present.Location = new Point(Margin + content - 160 - 8 - 190, y - 4);
            y += 36;

            // The hint takes vertical space only while it is visible, which is when fewer than two
            // sessions are picked.
            if (_compareHint.Visible)
            {
                _compareHint.SetBounds(Margin, y, content, 24);
                y += Margin;
            }

            _compare.Location = new Point(Margin, y);
            _compare.Width = content;
            y += _compare.Height + Margin;

            // The canvas gets the full width and the stacked height. ScrollExtent.Set is given the
            // same total.
            _canvas.SetBounds(_canvas.Left, _canvas.Top, width, y);
            ScrollExtent.Set(_scroll, y);
        }

        // ---- desenho ------------------------------------------------------------

        private sealed class StatCard : Control
        {
            /// <summary>
            /// Value card: a small title on top and a large bold value below, painted by hand.
            /// </summary>
            public string Title { get; }
            public string Value
            {
                get => _value;
                // Repaints only when the text actually changes, since ShowLive sets every card on
                // each snapshot.
                set { if (_value == value) return; _value = value; Invalidate(); }
            }
            private string _value = "–";
            /// <summary>
            /// When false, the value is drawn in the warning colour.
            /// </summary>
            public bool Accent { get; set; } = true;

            public StatCard(string title)
            {
                Title = title;
                // Double-buffered custom painting that also repaints on resize.
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Clears to the parent's colour so the area outside the rounded corners matches
                // the page.
                g.Clear(Parent?.BackColor ?? Theme.Background);
                using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
                using (var fill = new SolidBrush(Theme.Surface))
                using (var pen = new Pen(Theme.Border))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                TextRenderer.DrawText(g, Title, new Font(Theme.Family, 8.5f),
                    new Rectangle(14, 10, Width - 28, 18), Theme.TextMuted,
                    TextFormatFlags.Left | TextFormatFlags.NoPadding);

                // Values longer than six characters use a smaller font: "pausado" has seven, so it
                // is drawn at 14 pt.
                float size = _value.Length > 6 ? 14f : 20f;
                using var font = new Font(Theme.Family, size, FontStyle.Bold);
                TextRenderer.DrawText(g, _value, font,
                    new Rectangle(14, 34, Width - 28, Height - 40),
                    Accent ? Theme.Text : Theme.StatusWarning,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private sealed class FpsGraph : Control
        {
            /// <summary>
            /// A private copy of the points, so later edits to the view's list do not change the
            /// drawing until SetPoints is called again.
            /// </summary>
            private float[] _points = Array.Empty<float>();
            private double? _avg;

            public FpsGraph()
            {
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            }

            public void SetPoints(List<float> points, double? avg = null)
            {
                // Copies the list and repaints. avg draws the dashed average line, and a null avg
                // hides it.
                _points = points.ToArray();
                _avg = avg;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Parent?.BackColor ?? Theme.Background);
                using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
                using (var fill = new SolidBrush(Theme.Surface))
                using (var pen = new Pen(Theme.Border))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }

                var area = new Rectangle(14, 36, Width - 28, Height - 50);
                TextRenderer.DrawText(g, "FPS ao longo da gravação", new Font(Theme.Family, 8.5f),
                    new Rectangle(14, 6, 300, 18), Theme.TextMuted,
                    TextFormatFlags.Left | TextFormatFlags.NoPadding);

                // A line needs at least two points, so fewer shows a hint instead.
                if (_points.Length < 2)
                {
                    TextRenderer.DrawText(g, "O gráfico aparece quando a gravação começar.",
                        new Font(Theme.Family, 9.5f), area, Theme.TextMuted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }

                // The scale starts at 0 and tops out at the highest point plus 10%, but never
                // below 30. A peak of 144 gives 158.4.
                float max = Math.Max(30f, _points.Max() * 1.1f);
                float min = 0f;

                using (var grid = new Pen(Color.FromArgb(40, 255, 255, 255)))
                    for (int i = 1; i <= 3; i++)
                    {
                        // Three grid lines at 25%, 50% and 75% of the plot height.
                        float gy = area.Bottom - area.Height * i / 4f;
                        g.DrawLine(grid, area.Left, gy, area.Right, gy);
                    }

                TextRenderer.DrawText(g, max.ToString("0"), new Font(Theme.Family, 8f),
                    new Rectangle(area.Left, area.Top - 4, 60, 14), Theme.TextMuted,
                    TextFormatFlags.Left | TextFormatFlags.NoPadding);

                // Maps a point index to x across the full width and a value to y from the bottom.
                // With 5 points, index 4 lands on area.Right, and a value equal to max lands on
                // area.Top.
                PointF P(int i, float v) => new(
                    area.Left + area.Width * i / (float)(_points.Length - 1),
                    area.Bottom - area.Height * (v - min) / (max - min));

                var pts = _points.Select((v, i) => P(i, v)).ToArray();
                using (var pen = new Pen(Theme.Accent, 2f) { LineJoin = LineJoin.Round })
                    g.DrawLines(pen, pts);

                // The average line is drawn only for a positive average, with its label just above
                // it on the right.
                if (_avg is { } m && m > 0)
                {
                    float gy = area.Bottom - area.Height * ((float)m - min) / (max - min);
                    using (var pen = new Pen(Theme.StatusRunning, 1.2f) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawLine(pen, area.Left, gy, area.Right, gy);
                        TextRenderer.DrawText(g, "média " + m.ToString("0"), new Font(Theme.Family, 8f),
                            new Rectangle(area.Right - 90, (int)gy - 15, 90, 14),
                            Theme.StatusRunning, TextFormatFlags.Right | TextFormatFlags.NoPadding);
                    }
                }
            }
        }

        /// <summary>
        /// Panel painted as a rounded surface card, used for both the session rows and the
        /// comparison table.
        /// </summary>
        private sealed class SessionRowPanel : Panel
        {
            public SessionRowPanel()
            {
                BackColor = Theme.Surface;
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                       | ControlStyles.UserPaint, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Clears to the parent's colour before filling, so the rounded corners do not show
                // the panel's own surface colour.
                e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);
                using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
                using (var fill = new SolidBrush(Theme.Surface))
                using (var pen = new Pen(Theme.Border))
                {
                    e.Graphics.FillPath(fill, path);
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }
    }
}
