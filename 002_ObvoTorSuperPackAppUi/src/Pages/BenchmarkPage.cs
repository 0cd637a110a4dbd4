/*
 * A WinForms page for a before-and-after PC benchmark. It fills two slots of a session, ANTES and
 * DEPOIS, with system and FPS measurements, saves the session to a store, copies each result into
 * a history store and shows the comparison table, image, report and text summary once both slots
 * are set. A shared LiveMonitor feeds a live FPS overlay, and its events are posted back to the UI
 * thread through the captured synchronization context. The target game is picked by checking the
 * foreground window, then open windows, then the list selection. Global hotkeys start a
 * measurement or toggle the overlay. The fields _busy, _liveOn, _measureCts and the overlay text
 * fields are shared state, and the overlay, the hotkeys and the measurement code all check them
 * before acting.
 */
using System.Diagnostics;
using System.Globalization;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed partial class BenchmarkPage : UserControl
{
    /// <summary>
    /// The owning shell is used only by CreateCloud, which reads the current license key from it
    /// when the history cloud asks for credentials.
    /// </summary>
    private readonly AppShell _shell;
    /// <summary>
    /// The probe runs system measurements through _runner, reads sensors for the live monitor and
    /// reads hardware names for the overlay corner.
    /// </summary>
    private readonly IBenchProbe _probe;
    /// <summary>
    /// Null when no capture was injected and the frame-capture tool cannot be found by ToolLocator.
    /// </summary>
    private readonly IFrameCapture? _capture;
    /// <summary>
    /// Holds the current ANTES/DEPOIS session. Every change to the slots or the label is followed
    /// by _store.Save, so the screen comes back as it was.
    /// </summary>
    private readonly BenchStore _store;
    /// <summary>
    /// Every snapshot placed in a slot is also upserted here with the slot name "antes" or
    /// "depois", and history failures are swallowed.
    /// </summary>
    private readonly BenchHistoryStore _history;
    /// <summary>
    /// The game library. Its executable file names, lowercased, count as known games when the code
    /// detects and names processes.
    /// </summary>
    private readonly GameLibraryStore _library;
    /// <summary>
    /// Built from the same probe as the page, so system measurements and live sensors read the same
    /// source.
    /// </summary>
    private readonly BenchmarkRunner _runner;

    /// <summary>Segundos para trocar de janela e colocar o jogo em primeiro plano antes da medição.</summary>
    public static int CountdownSeconds = 10;

    /// <summary>Intervalo de atualização do monitor ao vivo, em milissegundos.</summary>
    public static int LiveTickMs = 1000;

    /// <summary>Exige o jogo em primeiro plano (desligado nos testes de unidade, sem Win32).</summary>
    public static bool RequireForeground = true;

    /// <summary>Para teste: substitui a detecção do jogo em primeiro plano.</summary>
    public static Func<GameProcess?>? ForegroundOverride;

    /// <summary>Para teste: substitui a nuvem do histórico.</summary>
    public static Func<AppShell, IBenchCloud>? CloudOverride;

    // ===================== overlay de FPS (janela sobre o jogo) =====================

    private const int OverlayResultMs = 6000;
    /// <summary>
    /// The floating overlay window. It is null or disposed when hidden, and every use checks
    /// IsDisposed because the form can be closed from outside.
    /// </summary>
    private FpsOverlay? _overlay;
    /// <summary>
    /// Used as a one-shot timer: its Tick handler stops it and then calls BackFromResult, so a
    /// warning or result stays up for one interval only.
    /// </summary>
    private readonly System.Windows.Forms.Timer _overlayTimer = new();
    /// <summary>
    /// Polls every 2 seconds while the live overlay is on, so the overlay can be moved with the
    /// game or switched off when the game exits.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watchTimer = new() { Interval = 2000 };
    /// <summary>
    /// Header, main text, colour flag and live flag of the overlay. SetOverlay stores them and
    /// ComposeOverlay reads them whenever it repaints.
    /// </summary>
    private string _ovHeader = "SUPERPACK · FPS";
    private string _ovMain = "";
    private bool _ovGood = true;
    /// <summary>
    /// When true, ComposeOverlay replaces _ovMain with the live FPS line or the paused message as
    /// soon as stats arrive.
    /// </summary>
    private bool _ovLive;

    /// <summary>Mostra o overlay por cima do jogo durante a medição e o resultado. Desligue nos PCs onde atrapalhar.</summary>
    public static bool ShowOverlay = true;

    // ===================== atalhos de teclado (medir e ligar/desligar o overlay) =====================

    private const int StartKeyId = 1;
    /// <summary>
    /// Ids passed to HotKeyWindow.Register and Unregister, and matched again in HandleHotKey.
    /// </summary>
    private const int LiveKeyId = 2;

    /// <summary>
    /// Read only in the constructor. When it is false, _hotKeys stays null and ApplyHotKeys only
    /// shows the default note.
    /// </summary>
    public static bool HotKeysEnabled = true;

    /// <summary>Contagem curta antes de medir por atalho, para dar tempo de trocar para o jogo (alt-tab).</summary>
    public static int HotKeyCountdownSeconds = 3;

    /// <summary>
    /// A candidate measurement target. Exe is the process name plus ".exe", and targets are
    /// compared by Exe without regard to case, never by reference.
    /// </summary>
    public sealed class GameProcess
    {
        /// <summary>
        /// Sentinel Exe that marks the built-in test scene instead of a real process, so the scene
        /// can sit in the same selector as real programs.
        /// </summary>
        public const string SceneExe = "__cena__";

        /// <summary>
        /// Process name with ".exe" added, used to find the process again and to match library
        /// entries.
        /// </summary>
        public string Exe { get; init; } = "";
        public string Name { get; init; } = "";

        /// <summary>Janela do jogo no topo da ordem Z: o overlay aparece sobre ELA, não sobre outra janela.</summary>
        public IntPtr Window { get; init; }
        /// <summary>
        /// True only for the sentinel Exe. SceneSelected and the display text both depend on it.
        /// </summary>
        public bool IsScene => Exe == SceneExe;
        /// <summary>
        /// Real processes show their exe next to the name, so two programs with the same window
        /// title can still be told apart. The scene shows only its description.
        /// </summary>
        public override string ToString() => IsScene ? Name : Name + "  (" + Exe + ")";

        /// <summary>
        /// Returns a new instance on each access, so it is found again by its Exe and not by
        /// reference.
        /// </summary>
        public static GameProcess Scene => new()
        {
            Exe = SceneExe,
            Name = "Cena de teste do SuperPack (jogo simulado)"
        };
    }

    /// <summary>Runner da cena de teste (injetável).</summary>
    public static Func<Control?, int, SceneOptions, CancellationToken,
        Task<SceneResult>> SceneRunner = (owner, seconds, options, ct) =>
        SceneTestWindow.RunAsync(owner, seconds, ct, options: options);

    /// <summary>
    /// Settings loaded once in the constructor. Every change goes through SettingsChanged or
    /// ApplyOverlayLook, which save it through _settingsStore.
    /// </summary>
    private readonly BenchSettings _settings;
    /// <summary>
    /// True while the user has the live overlay on. Measurement code uses it to decide whether the
    /// shared monitor and overlay must stay open after it finishes.
    /// </summary>
    private bool _liveOn;
    /// <summary>
    /// The game the live overlay follows. WatchLiveGame checks its process and Warn places the
    /// overlay over its window.
    /// </summary>
    private GameProcess? _liveGame;
    /// <summary>
    /// Cached text for the hardware corner. It stays empty until EnsureHardwareInfo has loaded it
    /// once, and _hwLoading blocks a second load in parallel.
    /// </summary>
    private string _hwInfo = "";
    private bool _hwLoading;
    /// <summary>
    /// Non-null means an FPS measurement is running. HandleHotKey cancels it, and StopLive and
    /// OnLiveFailed leave the monitor and overlay to the measurement.
    /// </summary>
    private CancellationTokenSource? _measureCts;

    /// <summary>
    /// Applies the DarkMode_Explorer theme to the scroll panel's native window once its handle
    /// exists.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>
    /// Used with GetWindowThreadProcessId by ForegroundGame to find the process that owns the
    /// window in focus.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    public BenchSession Session => _session;

    /// <summary>Histórico persistido.</summary>
    public BenchHistoryStore History => _history;

    public TextBox LabelBox => _labelBox;

    public ModernButton HistoryButton => _historyButton;

    public ModernButton ResetButton => _resetButton;

    // ===================== seletor de escala da cena =====================

    public bool SceneSelected => (_gameSelect.SelectedItem as GameProcess)?.IsScene == true;

    /// <summary>Seletor de resolução da cena.</summary>
    public DarkSelect SceneResolutionSelect => _sceneResSelect;

    /// <summary>Seletor do peso da cena: 0 = leve, 1 = média, 2 = pesada.</summary>
    public DarkSelect SceneWeightSelect => _sceneWeightSelect;

    public DarkSelect DurationSelect => _durationSelect;

    public DarkSelect GameSelect => _gameSelect;

    /// <summary>Segundos da medição escolhidos no seletor.</summary>
    private int SelectedSeconds => _durationSelect.SelectedIndex switch
    {
        0 => 15,
        1 => 30,
        3 => 90,
        _ => 60
    };

    /// <summary>Opções da cena com base nos seletores de escala e de peso.</summary>
    public SceneOptions CurrentSceneOptions
    {
        // Turns the two scene selectors into the options passed to the scene runner and written
        // into the FpsResult by FromScene.
        get
        {
            // The index is clamped, so with no selection (-1) the first resolution is used instead
            // of the indexer throwing.
            var (_, w, h) = SceneOptions.Resolutions[
                Math.Clamp(_sceneResSelect.SelectedIndex, 0, SceneOptions.Resolutions.Length - 1)];
            // Index 0 is Light and 2 is Heavy. Any other index, including 1 and -1, gives Medium.
            var weight = _sceneWeightSelect.SelectedIndex switch
            {
                0 => SceneWeight.Light,
                2 => SceneWeight.Heavy,
                _ => SceneWeight.Medium
            };
            return new SceneOptions(w, h, weight);
        }
    }

    /// <summary>Texto do aviso sobre a fonte da medição (jogo real x cena de teste do SuperPack).</summary>
    public string SourceHint => _fpsLabel.Text;

    /// <summary>
    /// True while the system measurement runs. Actions that change the session return early while
    /// it is set.
    /// </summary>
    public bool Busy => _busy;

    /// <summary>Texto da 2ª linha do overlay (para teste).</summary>
    public string? OverlayText2 =>
        _overlay == null || _overlay.IsDisposed ? null : _overlay.Line2;

    /// <summary>Texto da 3ª linha do overlay (para teste).</summary>
    public string? OverlayText3 =>
        _overlay == null || _overlay.IsDisposed ? null : _overlay.Line3;

    /// <summary>Linhas do canto do overlay (para teste).</summary>
    public string? OverlayInfo =>
        _overlay == null || _overlay.IsDisposed ? null : _overlay.Info;


    /// <summary>
    /// Exposes whether the live overlay is switched on.
    /// </summary>
    public bool LiveOn => _liveOn;

    /// <summary>Para teste: resolve o jogo-alvo como o atalho/botão faria.</summary>
    public GameProcess? ResolveTargetForTest(bool fromHotKey) => ResolveTarget(fromHotKey);


    public BenchSettings Settings => _settings;

    /// <summary>
    /// Boxes that record a key combination. While one is recording, OnRecordingChanged takes both
    /// global hotkeys off.
    /// </summary>
    public ObvoTor.SuperPack.App.Ui.Controls.HotKeyBox StartKeyBox => _startKeyBox;
    public ObvoTor.SuperPack.App.Ui.Controls.HotKeyBox LiveKeyBox => _liveKeyBox;

    /// <summary>Janela que recebe os atalhos (processa o WM_HOTKEY ao trocar de aba).</summary>
    public IntPtr HotKeyHandle => _hotKeys?.Handle ?? IntPtr.Zero;

    /// <summary>
    /// Labels of the hotkey section. _hkNote holds either the usage note or the conflict warning,
    /// and LayoutAll sizes it by its wrapped text.
    /// </summary>
    private readonly Label _hkTitle = new();
    private readonly Label _hkStartLabel = new();
    private readonly Label _hkTargetLabel = new();
    private readonly Label _hkLiveLabel = new();
    private readonly Label _hkNote = new();
    private readonly
        ObvoTor.SuperPack.App.Ui.Controls.HotKeyBox
        _startKeyBox
        = new();

    private readonly ObvoTor.SuperPack.App.Ui.Controls.HotKeyBox
        _liveKeyBox
        = new();

    /// <summary>
    /// ANTES or DEPOIS: the slot the start hotkey writes to, saved as HotKeyMeasuresAfter.
    /// </summary>
    private readonly DarkSelect _targetSelect = new();
    private readonly BenchSettingsStore _settingsStore;
    /// <summary>
    /// Hidden window that receives the global hotkey messages. It is null when hotkeys are disabled
    /// or could not be created.
    /// </summary>
    private HotKeyWindow? _hotKeys;
    /// <summary>
    /// Created in the constructor, which is why it is declared with null!.
    /// </summary>
    private ModernButton _liveButton = null!;

    // ===================== live monitor (FPS ao vivo + temperatura) =====================

    private readonly LiveMonitor _live;
    /// <summary>
    /// Captured in the constructor. When there is no current context, the base
    /// SynchronizationContext posts to the thread pool instead of the UI thread.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// The latest live sample, or null when the monitor has stopped or just restarted. Null hides
    /// the usage lines and the hardware corner.
    /// </summary>
    private LiveStats? _liveStats;

    /// <summary>
    /// Cancelled in Dispose. It is passed to the system measurement so a closing page stops it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly Font _small = new(Theme.Family, 8.5f);
    /// <summary>
    /// Scrolling container. LayoutAll places every child in it by hand from top to bottom.
    /// </summary>
    private readonly Panel _content = new();

    private readonly Label _title = new();
    private readonly Label _intro = new();
    private readonly Label _status = new();
    private readonly Label _fpsLabel = new();
    private readonly Label _labelCaption = new();
    private readonly TextBox _labelBox = new();

    private readonly DarkSelect _gameSelect = new();
    private readonly DarkSelect _durationSelect = new();
    private readonly DarkSelect _qualitySelect = new();
    private readonly DarkSelect _sceneResSelect = new();
    private readonly DarkSelect _sceneWeightSelect = new();
    /// <summary>
    /// The two slot cards, each holding its own "Medir o PC" and "Medir o FPS" buttons that call
    /// back into this page.
    /// </summary>
    private readonly SlotCard _beforeCard;
    private readonly SlotCard _afterCard;
    private readonly BenchTable _table = new();

    private ModernButton _refreshButton = null!;
    private ModernButton _imageButton = null!;
    private ModernButton _reportButton = null!;
    private ModernButton _copyButton = null!;
    private ModernButton _resetButton = null!;
    private ModernButton _historyButton = null!;

    /// <summary>
    /// Replaced entirely by ResetSession. All other code changes it in place and then saves it.
    /// </summary>
    private BenchSession _session;
    private bool _busy;
    /// <summary>
    /// Set first in Dispose. Posted callbacks and timer events that arrive later check it and do
    /// nothing.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set while code writes _labelBox.Text itself, so the TextChanged handler does not run
    /// CommitLabel again for that change.
    /// </summary>
    private bool _settingLabel;

    public BenchmarkPage(
        AppShell shell,
        IBenchProbe? probe = null,
        IFrameCapture? capture = null,
        BenchStore? store = null,
        GameLibraryStore? library = null,
        IFrameStream? liveStream = null,
        Func<IUsageSampler?>? sampler = null,
        BenchSettingsStore? settings = null,
        BenchHistoryStore? history = null)
    {
        _shell = shell;
        _probe = probe ?? new WindowsBenchProbe();
        // An injected capture is used as given. Otherwise the default one depends on finding the
        // frame-capture tool.
        _capture = capture ?? DefaultCapture();
        _store = store ?? new BenchStore();
        _history = history ?? new BenchHistoryStore();
        _library = library ?? new GameLibraryStore();
        _runner = new BenchmarkRunner(_probe);
        _session = _store.Load();
        _settingsStore = settings ?? new BenchSettingsStore();
        _settings = _settingsStore.Load();
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // When no stream is injected, a default stream is built only if no capture was injected
        // either. So a caller that passes in a capture gets no default stream.
        _live = new LiveMonitor(
            liveStream ?? (capture == null ? DefaultStream() : null),
            sampler,
            () => _probe.Sensors());
        // The tick interval is read from the static value when the page is built, so changing
        // LiveTickMs later does not affect a page that already exists.
        _live.TickMs = LiveTickMs;
        // o monitor só conta o jogo enquanto ele está em primeiro plano
        _live.IsForeground = () => _live.Process is not { } p || IsGameForeground(p);
        // The monitor raises these events off the UI thread. Posting to _ui keeps every control
        // update on the thread that built the page.
        _live.Updated += stats => _ui.Post(_ => OnLiveUpdated(stats), null);
        _live.Failed += msg => _ui.Post(_ => OnLiveFailed(msg), null);

        // Stopping first makes the timer fire once per Start. BackFromResult then either brings
        // back the live view or closes the overlay.
        _overlayTimer.Tick += (_, _) => { _overlayTimer.Stop(); BackFromResult(); };
        _watchTimer.Tick += (_, _) => WatchLiveGame();

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        _content.Dock = DockStyle.Fill;
        _content.AutoScroll = true;
        _content.BackColor = Theme.Background;
        _content.HandleCreated += (_, _) =>
        {
            // Theme failures are ignored, so the page still works with the default look.
            try { SetWindowTheme(_content.Handle, "DarkMode_Explorer", null); }
            catch { }
        };
        Controls.Add(_content);

        _title.Text = "BENCHMARK";
        _title.ForeColor = Theme.Text;
        _title.Font = Theme.FontTitle;

        _intro.Text = "Meça o PC antes de otimizar, otimize, e meça de novo. Você vê o que mudou de verdade e gera uma imagem para mostrar ao cliente.";
        _intro.ForeColor = Theme.TextMuted;
        _intro.Font = Theme.FontBody;

        _beforeCard = new SlotCard("ANTES", this, true);
        _afterCard = new SlotCard("DEPOIS", this, false);

        _fpsLabel.Text = "Jogo para medir o FPS (abra o jogo antes; ele precisa estar em primeiro plano quando a medição começar):";
        _fpsLabel.ForeColor = Theme.TextMuted;
        _fpsLabel.Font = _small;

        // programas abertos com janela visível são preenchidos por RefreshGames()
        _gameSelect.Font = new Font(Theme.Family, 9.5f);

        // The default index 2 matches the 60 seconds that SelectedSeconds also returns for any
        // unknown index.
        _durationSelect.SetItems(new object[] { "15 segundos", "30 segundos", "60 segundos", "90 segundos" }, 2);

        // escala da cena: mostrada só quando a cena está selecionada
        _sceneResSelect.Font = new Font(Theme.Family, 9.5f);
        // The resolution list is built from the Item1 texts of SceneOptions.Resolutions, and the
        // second entry is chosen by default.
        _sceneResSelect.SetItems(SceneOptions.Resolutions.Select(r => (object)r.Item1), 1);
        _sceneWeightSelect.Font = new Font(Theme.Family, 9.5f);
        _sceneWeightSelect.SetItems(new object[] { "Cena leve", "Cena média", "Cena pesada" }, 1);
        _sceneResSelect.Visible = false;
        _sceneWeightSelect.Visible = false;
        // Changing the source swaps the hint text and the visible selectors, so the layout has to
        // run again.
        _gameSelect.SelectedIndexChanged += (_, _) =>
        {
            UpdateSourceUi();
            LayoutAll();
        };

        _qualitySelect.Font = new Font(Theme.Family, 9.5f);
        _qualitySelect.SetItems(new object[]
        {
            "Qualidade: não informar",
            "Qualidade: Baixa",
            "Qualidade: Média",
            "Qualidade: Alta",
            "Qualidade: Ultra",
            "Qualidade: Personalizada"
        }, 0);

        // Rebuilds the game list from the running processes without losing the current choice.
        _refreshButton = Btn("Atualizar lista", false, 130, RefreshGames);

        _status.ForeColor = Theme.TextMuted;
        _status.Font = _small;
        _status.TextAlign = ContentAlignment.MiddleLeft;

        _imageButton = Btn("Gerar imagem…", false, 160, () => OpenImagePreview(ReportFormat.Vertical));
        _reportButton = Btn("Relatório completo…", true, 200, () => OpenImagePreview(ReportFormat.Full));
        _copyButton = Btn("Copiar resumo", false, 150, CopySummary);
        _resetButton = Btn("Resetar", false, 120, ResetSession);

        // identificação curta, aparece no título da imagem
        _labelCaption.Text = "Identificação (opcional):";
        _labelCaption.ForeColor = Theme.TextMuted;
        _labelCaption.Font = _small;
        _labelCaption.TextAlign = ContentAlignment.MiddleLeft;

        _labelBox.BorderStyle = BorderStyle.FixedSingle;
        _labelBox.BackColor = Theme.Surface;
        _labelBox.ForeColor = Theme.Text;
        _labelBox.Font = new Font(Theme.Family, 10f);
        _labelBox.MaxLength = 80;
        _labelBox.Text = _session.Label;
        // Only edits made by the user commit. Edits made by the code are ignored because
        // _settingLabel is set around them.
        _labelBox.TextChanged += (_, _) => { if (!_settingLabel) CommitLabel(); };

        _historyButton = Btn("Histórico…", false, 150, OpenHistory);

        // atalhos de teclado: para usar dentro do jogo sem alt-tab
        _hkTitle.Text = "Atalhos para usar dentro do jogo, sem sair da tela cheia:";
        _hkTitle.ForeColor = Theme.TextMuted;
        _hkTitle.Font = _small;
        _hkStartLabel.Text = "Medir o FPS";
        _hkTargetLabel.Text = "e gravar no";
        _hkLiveLabel.Text = "Overlay ao vivo";
        foreach (var lbl in new[] { _hkStartLabel, _hkTargetLabel, _hkLiveLabel })
        {
            lbl.ForeColor = Theme.Text;
            lbl.Font = Theme.FontBody;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
        }
        _hkNote.ForeColor = Theme.TextMuted;
        _hkNote.Font = _small;

        _startKeyBox.Value = _settings.StartHotKey;
        _liveKeyBox.Value = _settings.LiveHotKey;
        // Each hotkey change is saved and registered again at once, and a conflict shows up in
        // _hkNote.
        _startKeyBox.ValueChanged += (_, _) =>
        {
            _settings.StartHotKey = _startKeyBox.Value;
            SettingsChanged();
        };
        _liveKeyBox.ValueChanged += (_, _) =>
        {
            _settings.LiveHotKey = _liveKeyBox.Value;
            SettingsChanged();
        };
        _startKeyBox.RecordingChanged += (_, _) => OnRecordingChanged(_startKeyBox);
        _liveKeyBox.RecordingChanged += (_, _) => OnRecordingChanged(_liveKeyBox);

        _targetSelect.Font = new Font(Theme.Family, 9.5f);
        // HotKeyMeasuresAfter set to true selects DEPOIS. Any other value selects ANTES.
        _targetSelect.SetItems(new object[] { "ANTES", "DEPOIS" }, _settings.HotKeyMeasuresAfter == true ? 1 : 0);
        _targetSelect.SelectedIndexChanged += (_, _) =>
        {
            _settings.HotKeyMeasuresAfter = _targetSelect.SelectedIndex == 1;
            SettingsChanged();
        };

        _liveButton = Btn("Ligar overlay ao vivo", false, 230, () => ToggleLive(null));

        // The order here is only the order in which the controls are added. Their positions come
        // from LayoutAll.
        foreach (System.Windows.Forms.Control view in new System.Windows.Forms.Control[]
                 {
                     _title, _intro, _labelCaption, _labelBox,
                     _beforeCard, _afterCard, _fpsLabel, _gameSelect,
                     _qualitySelect,
                     _sceneResSelect, _sceneWeightSelect,
                     _durationSelect, _refreshButton,
                     _hkTitle, _hkStartLabel, _startKeyBox, _hkTargetLabel, _targetSelect, _hkLiveLabel, _liveKeyBox, _liveButton, _hkNote,
                     _status, _table,
                     _imageButton, _reportButton, _copyButton, _historyButton, _resetButton
                 })
            _content.Controls.Add(view);

        // The layout runs again when the panel is resized and when the table reports a new
        // preferred height.
        _content.Resize += (_, _) => LayoutAll();
        _table.PreferredHeightChanged += (_, _) => LayoutAll();

        // atalhos globais do Windows
        if (HotKeysEnabled)
        {
            // If the hotkey window cannot be created, _hotKeys is null. Every later use is written
            // with ?. or a null check.
            try
            {
                _hotKeys = new HotKeyWindow();
                _hotKeys.Pressed += id => HandleHotKey(id);
            }
            catch
            {
                _hotKeys = null; // atalhos indisponíveis não derrubam o benchmark
            }
        }
        // Runs even without hotkeys, so the note label always has text and the layout has its
        // height.
        ApplyHotKeys();

        // The games are listed before RefreshUi and LayoutAll run, so the first layout already
        // knows whether the scene is selected.
        RefreshGames();
        RefreshUi();
        LayoutAll();
    }

    /// <summary>
    /// Both factories look for the same tool and return null when it is missing. In that case the
    /// live monitor gets no stream.
    /// </summary>
    private static IFrameCapture? DefaultCapture()
    {
        var presentMon = ToolLocator.FindPresentMon();
        return presentMon != null ? new PresentMonCapture(presentMon) : null;
    }

    private static IFrameStream? DefaultStream()
    {
        var presentMon = ToolLocator.FindPresentMon();
        return presentMon != null ? new PresentMonStream(presentMon) : null;
    }

    /// <summary>
    /// Shared button factory, also used by SlotCard. The primary style uses the accent fill and the
    /// secondary style is transparent with a border.
    /// </summary>
    private ModernButton Btn(string text, bool primary, int width, Action onClick)
    {
        var b = new ModernButton
        {
            Text = text,
            Size = new Size(width, 40),
            Radius = 10,
            FillColor = primary ? Theme.Accent : Color.Transparent,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold)
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    // ===================== layout =====================

    private void LayoutAll()
    {
        // Stacks the controls from the top. Each block adds its height plus a gap to y. The width
        // never goes below 560, so a narrow window scrolls instead of overlapping.
        if (_disposed)
            return;
        var w = Math.Max(560, _content.ClientSize.Width - 4);
        var y = 0;

        _title.SetBounds(0, y, w, 40);
        y += 40;
        _intro.SetBounds(0, y, w, 40);
        y += 44;

        _labelCaption.SetBounds(0, y, 170, 30);
        _labelBox.SetBounds(174, y + 1, Math.Min(420, w - 174), 30);
        y += 42;

        // Two equal cards with a 14 px gap. For w=1000, half is 493, so ANTES covers 0–493 and
        // DEPOIS starts at 507 with width 493.
        var half = (w - 14) / 2;
        _beforeCard.SetBounds(0, y, half, 150);
        _afterCard.SetBounds(half + 14, y, w - half - 14, 150);
        y += 164;

        _fpsLabel.SetBounds(0, y, w, 20);
        y += 22;
        var sceneUi = SceneSelected;
        // 238 fits both scene selectors, 100 + 8 + 130. 190 fits the quality selector. The
        // duration selector and refresh button are placed after whichever one is shown.
        var resWidth = sceneUi ? 238 : 190;
        // The source selector gets what is left. For w=1000 without the scene, that is
        // 1000−130−130−190−32 = 518, and it never drops below 200.
        var srcWidth = Math.Max(200, w - 130 - 130 - resWidth - 32);
        _gameSelect.SetBounds(0, y, srcWidth, 34);
        _qualitySelect.Visible = !sceneUi;
        _sceneResSelect.Visible = sceneUi;
        _sceneWeightSelect.Visible = sceneUi;
        if (sceneUi)
        {
            _sceneResSelect.SetBounds(srcWidth + 8, y, 100, 34);
            _sceneWeightSelect.SetBounds(srcWidth + 8 + 100 + 8, y, 130, 34);
        }
        else
            _qualitySelect.SetBounds(srcWidth + 8, y, 190, 34);
        _durationSelect.SetBounds(srcWidth + 8 + resWidth + 8, y, 130, 34);
        _refreshButton.SetBounds(srcWidth + 8 + resWidth + 8 + 130 + 8, y - 3, 130, 40);
        y += 50;

        _hkTitle.SetBounds(0, y, w, 20);
        y += 24;
        _hkStartLabel.SetBounds(0, y, 130, 34);
        _startKeyBox.SetBounds(134, y, 210, 34);
        _hkTargetLabel.SetBounds(358, y, 90, 34);
        _targetSelect.SetBounds(450, y, 130, 34);
        y += 42;
        _hkLiveLabel.SetBounds(0, y, 130, 34);
        _liveKeyBox.SetBounds(134, y, 210, 34);
        _liveButton.SetBounds(358, y - 3, 230, 40);
        y += 44;
        // The note height follows its wrapped text plus 4 px. An empty note takes no space and
        // leaves no gap.
        var noteH = _hkNote.Text.Length == 0 ? 0
            : System.Windows.Forms.TextRenderer.MeasureText(_hkNote.Text, _hkNote.Font,
                new Size(w, 0), TextFormatFlags.WordBreak).Height + 4;
        _hkNote.SetBounds(0, y, w, noteH);
        y += noteH + (noteH > 0 ? 12 : 0);

        // The status label is 40 px or nothing, which is why Say only runs the layout again when
        // the text changes between empty and non-empty.
        var statusH = _status.Text.Length == 0 ? 0 : 40;
        _status.SetBounds(0, y, w, statusH);
        y += statusH + (statusH > 0 ? 6 : 0);

        _table.SetBounds(0, y, w, _table.PreferredHeight);
        y += _table.Height + 14;

        // The action buttons keep their own widths from Btn and are placed left to right, 10 px
        // apart.
        _imageButton.Location = new Point(0, y);
        _reportButton.Location = new Point(_imageButton.Right + 10, y);
        _copyButton.Location = new Point(_reportButton.Right + 10, y);
        _historyButton.Location = new Point(_copyButton.Right + 10, y);
        _resetButton.Location = new Point(_historyButton.Right + 10, y);
    }

    // ===================== programas abertos que provavelmente são jogo =====================

    /// <summary>Programas que nunca são jogo e cujo título de janela confunde o nome.</summary>
    private static readonly HashSet<string> IgnoredProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "applicationframehost", "textinputhost", "searchhost",
        "startmenuexperiencehost", "systemsettings", "shellexperiencehost",
        "taskmgr", "dwm", "ctfmon", "lockapp", "widgets"
    };

    /// <summary>Pastas de lançadores de jogo: o que roda de dentro de uma delas é jogo, mesmo fora da biblioteca do SuperPack.</summary>
    private static readonly string[] GameFolders =
    {
        "\\steamapps\\", "\\Epic Games\\", "\\Riot Games\\", "\\GOG Games\\", "\\GOG Galaxy\\Games\\",
        "\\Ubisoft Game Launcher\\games\\", "\\EA Games\\", "\\Origin Games\\", "\\Battle.net\\",
        "\\XboxGames\\", "\\Rockstar Games\\"
    };

    /// <summary>Mostra os programas abertos (com janela visível) que provavelmente são jogo.
    /// O jogo não precisa estar na biblioteca do SuperPack: aparece pelo nome do processo.</summary>
    public static List<GameProcess> ListOpenGames(IEnumerable<GameEntry> library)
    {
        // Maps each library exe file name, lowercased, to a display name. GroupBy keeps the first
        // entry when two library games share an exe.
        var known = library
            .Where(g => !string.IsNullOrEmpty(g.ExePath))
            .GroupBy(g => System.IO.Path.GetFileName(g.ExePath!).ToLowerInvariant())
            .ToDictionary(x => x.Key, x => x.First().Name);

        var selfPid = Environment.ProcessId;
        var found = new List<GameProcess>();
        // Every process is checked. One that refuses a query is skipped, and each Process object
        // is disposed in finally either way.
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Skips this app, processes without a main window and windows with a blank title,
                // which leaves programs the user can see.
                if (p.Id == selfPid || p.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle))
                    continue;
                if (IgnoredProcesses.Contains(p.ProcessName))
                    continue;

                var exe = p.ProcessName + ".exe";
                // A known library game is shown by its library name, and any other process by its
                // window title. The Window handle is left at its default.
                var name = known.TryGetValue(exe.ToLowerInvariant(), out var n)
                    ? n
                    : p.MainWindowTitle.Trim();
                // Long names are cut to 46 characters plus an ellipsis, 47 in all, so the selector
                // stays readable.
                if (name.Length > 46)
                    name = name[..46] + "…";
                found.Add(new GameProcess { Exe = exe, Name = name });
            }
            catch
            {
                // processo sem permissão de consulta: segue
            }
            finally
            {
                p.Dispose();
            }
        }

        // Several processes with the same exe become one entry. Library games come first, then the
        // rest in name order by the current culture, ignoring case.
        return found
            .GroupBy(g => g.Exe, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(g => known.ContainsKey(g.Exe.ToLowerInvariant()))
            .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads the library again on every refresh, so games added elsewhere show up.
    /// </summary>
    private void RefreshGames() => SetOpenGames(ListOpenGames(_library.Load()));

    /// <summary>Atualiza o seletor sem tirar o jogo que já estava escolhido.</summary>
    public void SetOpenGames(List<GameProcess> open)
    {
        // The scene is always added last, so the list is never empty. When no program is open, a
        // text placeholder comes first.
        var items = new List<object>();
        if (open.Count == 0)
            items.Add("(nenhum programa aberto — abra o jogo e clique em Atualizar lista)");
        else
            items.AddRange(open);
        items.Add(GameProcess.Scene);
        // The previous choice is found again by Exe. If it is gone, FindIndex returns −1, Math.Max
        // turns that into 0, and the first item is selected.
        var selected = _gameSelect.SelectedItem is GameProcess g
            ? Math.Max(0, items.FindIndex(x => x is GameProcess p && p.Exe == g.Exe))
            : 0;
        _gameSelect.SetItems(items, selected);
        UpdateSourceUi();
    }

    private void UpdateSourceUi() =>
        _fpsLabel.Text = SceneSelected
            ? "Cena de teste do SuperPack: um jogo simulado que roda igual em qualquer PC (escolha a resolução e o peso). Uma janela abre no centro da tela; Esc cancela."
            : "Jogo para medir o FPS (abra o jogo antes; ele precisa estar em primeiro plano quando a medição começar):";

    // ===================== lado ANTES / DEPOIS =====================

    private BenchSnapshot? Slot(bool before) => before ? _session.Before : _session.After;

    /// <summary>
    /// Stamps the snapshot with the session label, puts it in the slot and upserts it into history.
    /// It does not save the session, so callers must call _store.Save afterwards.
    /// </summary>
    private void SetSlot(bool before, BenchSnapshot snap)
    {
        snap.Label = _session.Label;
        if (before)
            _session.Before = snap;
        else
            _session.After = snap;

        try { _history.Upsert(snap, before ? "antes" : "depois"); }
        catch { }
    }

    private void CommitLabel()
    {
        // The label is trimmed, so adding spaces alone changes nothing and nothing is saved.
        var text = _labelBox.Text.Trim();
        if (text == _session.Label)
            return;
        _session.Label = text;
        // Both existing snapshots take the new label and are upserted again, so the history shows
        // the new name too.
        foreach (var (snap, slot) in new[] { (_session.Before, "antes"), (_session.After, "depois") })
            if (snap != null)
            {
                snap.Label = text;
                try { _history.Upsert(snap, slot); }
                catch { }
            }
        _store.Save(_session);
    }

    // ===================== ações =====================

    private void SetBusy(bool busy)
    {
        // Turns the cards, refresh, reset and history buttons off while busy. The image and report
        // buttons also need a comparison.
        _busy = busy;
        _beforeCard.SetEnabled(!busy);
        _afterCard.SetEnabled(!busy);
        _refreshButton.Enabled = !busy;
        _resetButton.Enabled = !busy;
        _historyButton.Enabled = !busy;
        _imageButton.Enabled = !busy && _table.Comparison != null;
        _reportButton.Enabled = _imageButton.Enabled;
    }

    /// <summary>
    /// The status sink, also used as the Progress callback of the system measurement.
    /// </summary>
    private void Say(string text)
    {
        if (_disposed)
            return;
        // Only a change between empty and non-empty text changes the label's height, so only then
        // is a new layout needed.
        var changed = (_status.Text.Length == 0) != (text.Length == 0);
        _status.Text = text;
        if (changed)
            LayoutAll();
    }

    public async Task MeasureSystemAsync(bool before)
    {
        // A second call while one is running, or after dispose, returns without doing anything.
        if (_busy || _disposed)
            return;
        SetBusy(true);
        try
        {
            // Progress<string> created on the UI thread sends each progress message back to Say on
            // that thread.
            var progress = new Progress<string>(Say);
            var snap = await _runner.MeasureSystemAsync(progress, _cts.Token);
            // The new system snapshot keeps the slot's earlier FPS result and its Id. So measuring
            // the PC again leaves the FPS in place and upserts history under the same Id.
            snap.Fps = Slot(before)?.Fps;
            snap.Id = Slot(before)?.Id ?? snap.Id;
            SetSlot(before, snap);
            _store.Save(_session);
            // The first note of the measurement, if there is one, takes the place of the usual
            // "measure the other side" message.
            Say(snap.Notes.Count > 0 ? snap.Notes[0] : before
                ? "ANTES medido. Otimize o PC e meça o DEPOIS."
                : "DEPOIS medido.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Say("Não consegui medir: " + ex.Message);
        }
        finally
        {
            // After dispose the controls must not be touched, so the busy state and the UI are
            // only restored while the page is alive.
            if (!_disposed)
            {
                SetBusy(false);
                RefreshUi();
            }
        }
    }

    /// <summary>Resultado da cena de teste do SuperPack no formato de uma medição de FPS.</summary>
    internal static FpsResult FromScene(SceneResult r, SceneOptions o)
    {
        var result = new FpsResult
        {
            Process = "cena-superpack (" + o.Describe() + ")",
            GameName = "Cena de teste do SuperPack (" + o.Describe() + ")",
            Frames = r.Frames,
            Seconds = r.DurationSeconds,
            AvgFps = r.AvgFps,
            Low1Fps = r.Low1Fps,
            MaxFrameMs = r.WorstMs,
            P99FrameMs = r.Low1Fps > 0 ? 1000.0 / r.Low1Fps : 0,
            Stutters = r.Stutters,
            SeriesStep = 1.0,
            FpsPerSecond = r.FpsPerSecond.Select(f => (float)f).ToList(),
            Resolution = o.ResolutionText,
            Quality = o.WeightLabel
        };
        // A driver reset and failed artifact checks are added as warnings on the result, and the
        // measurement still counts.
        if (r.DeviceLost)
            result.Warnings.Add("O driver da placa de vídeo reiniciou durante a cena de teste.");
        if (r.Artifacts > 0)
            result.Warnings.Add("A placa errou " + r.Artifacts + " de " + r.ArtifactChecks + " conferências durante a cena (possível instabilidade).");
        return result;
    }

    /// <summary>
    /// There are three levels: always true when RequireForeground is off, then the test override
    /// compared by exe ignoring case, then the real window check.
    /// </summary>
    private static bool IsGameForeground(string exe)
    {
        if (!RequireForeground)
            return true; // para teste de unidade: sem Win32

        if (ForegroundOverride != null)
        {
            var g = ForegroundOverride();
            return g != null && string.Equals(g.Exe, exe, StringComparison.OrdinalIgnoreCase);
        }

        return GameWindows.IsForeground(exe);
    }

    /// <summary>Para teste: troca o atalho do overlay e reaplica.</summary>
    public void SetLiveHotKey(HotKey key)
    {
        _settings.LiveHotKey = key;
        _liveKeyBox.Value = key;
        SettingsChanged();
    }

    /// <summary>Pausa a escuta de atalhos (registro global do Windows) para testes automáticos rodarem limpos.</summary>
    public void SetHotKeysPaused(bool paused)
    {
        // Only unregisters. ApplyHotKeys registers both ids again from the saved settings when the
        // pause ends.
        if (paused)
        {
            _hotKeys?.Unregister(StartKeyId);
            _hotKeys?.Unregister(LiveKeyId);
        }
        else
            ApplyHotKeys();
    }

    /// <summary>Grava as escolhas do overlay e repinta o overlay aberto.</summary>
    public void ApplyOverlayLook()
    {
        _settingsStore.Save(_settings);
        ComposeOverlay();
    }

    /// <summary>
    /// The start key stops a running FPS measurement. It is refused with a warning during the
    /// system measurement. Otherwise it measures the slot chosen in settings, ANTES unless
    /// HotKeyMeasuresAfter is set, after a short countdown.
    /// </summary>
    public void HandleHotKey(int id)
    {
        if (_disposed)
            return;
        if (id == StartKeyId)
        {
            // atalho durante a medição: cancela a medição em andamento
            if (_measureCts != null)
            {
                // It only cancels. It does not start a new measurement, so the same key works as
                // start and as stop.
                try { _measureCts.Cancel(); } catch { }
                return;
            }
            if (_busy)
            {
                Warn("Aguarde terminar a medição do PC.", "Aguarde a medição do PC");
                return;
            }
            _ = MeasureFpsAsync(!_settings.HotKeyMeasuresAfter, ResolveTarget(fromHotKey: true),
                HotKeyCountdownSeconds);
        }
        else if (id == LiveKeyId)
            ToggleLive(null, fromHotKey: true);
    }

    private void SettingsChanged()
    {
        _settingsStore.Save(_settings);
        ApplyHotKeys();
    }

    /// <summary>
    /// Registers both hotkeys again from the settings. The ones that fail are named in the note, in
    /// warning colour, and then the layout runs again because the note's height may change.
    /// </summary>
    private void ApplyHotKeys()
    {
        var note = "Funcionam em qualquer tela do jogo, até em tela cheia. O overlay aparece em jogo em janela ou em tela cheia sem bordas; em tela cheia exclusiva o Windows pode escondê-lo, mas as medições funcionam do mesmo jeito.";
        var conflict = false;
        if (_hotKeys != null)
        {
            var failed = new List<string>();
            if (!_hotKeys.Register(StartKeyId, _settings.StartHotKey)) failed.Add("medir o FPS");
            if (!_hotKeys.Register(LiveKeyId, _settings.LiveHotKey)) failed.Add("overlay ao vivo");
            if (failed.Count > 0)
            {
                conflict = true;
                // With both failing, the text joins them as "medir o FPS e o de overlay ao vivo".
                note = "Atenção: o atalho de " + string.Join(" e o de ", failed)
                     + " já está em uso por outro programa. Grave outra combinação.";
            }
        }
        _hkNote.Text = note;
        _hkNote.ForeColor = conflict ? Theme.StatusWarning : Theme.TextMuted;
        LayoutAll();
    }

    /// <summary>
    /// While a box records, both global hotkeys are off, so the keys typed into the box are not
    /// taken by the shortcuts already registered. When recording ends, they are registered again.
    /// </summary>
    private void OnRecordingChanged(ObvoTor.SuperPack.App.Ui.Controls.HotKeyBox box)
    {
        if (box.Recording)
        {
            _hotKeys?.Unregister(StartKeyId);
            _hotKeys?.Unregister(LiveKeyId);
        }
        else
            ApplyHotKeys();
    }

    /// <summary>Jogo em foco, senão o primeiro jogo aberto, senão o escolhido na lista
    /// (pelo atalho, só se ele tiver cara de jogo).</summary>
    private GameProcess? ResolveTarget(bool fromHotKey = false)
    {
        if (ForegroundOverride != null)
            return ForegroundOverride() ?? _gameSelect.SelectedItem as GameProcess;

        GameProcess? game = null;

        // jogo em primeiro plano
        var foreground = ForegroundGame();
        if (foreground != null)
            game = foreground;
        else
        {
            // jogo aberto, mesmo fora de primeiro plano
            var running = FindRunningGame();
            if (running != null)
                game = running;
            else
            {
                // por último, o que estiver selecionado na lista; pelo atalho, só se parecer jogo
                if (_gameSelect.SelectedItem is GameProcess g &&
                    (!fromHotKey || SelectedLooksLikeGame(g)))
                    game = g;
            }
        }
        return game;
    }

    /// <summary>O programa escolhido na lista tem cara de jogo?</summary>
    private bool SelectedLooksLikeGame(GameProcess game)
    {
        // Looks at each running process with the selected exe name and its top-level window. The
        // first one that looks like a game is enough. Any failure answers false.
        try
        {
            var known = KnownGameExes();
            var windows = GameWindows.TopLevelWindows();
            foreach (var p in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(game.Exe)))
                using (p)
                {
                    // When the process has no top-level window, the default tuple gives
                    // IntPtr.Zero, so only the library and folder tests can still pass.
                    var hwnd = windows.FirstOrDefault(w => (int)w.Item2 == p.Id).Item1;
                    if (LooksLikeGame(p, hwnd, known))
                        return true;
                }
        }
        catch { }
        return false;
    }

    /// <summary>Jogo da biblioteca, pasta de lançador ou janela em tela cheia: o bastante para medir um processo sem saber o nome dele de antemão.</summary>
    private static bool LooksLikeGame(Process p, IntPtr hwnd, HashSet<string> knownExes)
    {
        if (knownExes.Contains((p.ProcessName + ".exe").ToLowerInvariant()))
            return true; // biblioteca do SuperPack: jogo conhecido
        try
        {
            var path = p.MainModule?.FileName ?? "";
            if (GameFolders.Any(f => path.Contains(f, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        catch { } // sem permissão (processo de outro usuário/sistema): não bloqueia a medição
        return hwnd != IntPtr.Zero && GameWindows.IsFullscreen(hwnd);
    }

    /// <summary>Exes (minúsculos) dos jogos já cadastrados na biblioteca do SuperPack.</summary>
    private HashSet<string> KnownGameExes()
    {
        try
        {
            return _library.Load().Where(g => !string.IsNullOrEmpty(g.ExePath))
                .Select(g => System.IO.Path.GetFileName(g.ExePath!).ToLowerInvariant()).ToHashSet();
        }
        catch
        {
            return new HashSet<string>();
        }
    }

    /// <summary>
    /// The name comes from the library, else the window title, else the process name, and is cut at
    /// 46 characters like in ListOpenGames. The window handle is kept so the overlay can sit on it.
    /// </summary>
    private GameProcess DescribeGame(Process p, IntPtr hwnd)
    {
        var exe = p.ProcessName + ".exe";
        var fromLibrary = _library.Load()
            .FirstOrDefault(g => !string.IsNullOrEmpty(g.ExePath)
                && string.Equals(System.IO.Path.GetFileName(g.ExePath), exe, StringComparison.OrdinalIgnoreCase))?.Name;
        var name = fromLibrary;
        if (string.IsNullOrWhiteSpace(name))
        {
            try { name = p.MainWindowTitle.Trim(); } catch { name = null; }
        }
        if (string.IsNullOrWhiteSpace(name))
            name = p.ProcessName;
        if (name.Length > 46)
            name = name[..46] + "…";
        return new GameProcess { Exe = exe, Name = name, Window = hwnd };
    }

    /// <summary>
    /// The window in focus counts as a game only if it belongs to another process, not to this app
    /// or an ignored shell process, and passes LooksLikeGame. Any failure gives null.
    /// </summary>
    private GameProcess? ForegroundGame()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
                return null;
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0 || pid == Environment.ProcessId)
                return null;
            using var p = Process.GetProcessById((int)pid);
            return IgnoredProcesses.Contains(p.ProcessName) ? null : LooksLikeGame(p, hwnd, KnownGameExes()) ? DescribeGame(p, hwnd) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>O jogo não precisa estar em primeiro plano: acha o primeiro jogo aberto por processo + janela.</summary>
    private GameProcess? FindRunningGame()
    {
        try
        {
            var known = KnownGameExes();
            var windows = GameWindows.TopLevelWindows();
            foreach (var (hwnd, pid) in windows)
            {
                if (pid == 0 || pid == (uint)Environment.ProcessId)
                    continue;
                try
                {
                    using var p = Process.GetProcessById((int)pid);
                    if (IgnoredProcesses.Contains(p.ProcessName))
                        continue;
                    if (GameWindows.FindBounds(p.ProcessName + ".exe", hwnd) == null)
                        continue;
                    if (LooksLikeGame(p, hwnd, known))
                        return DescribeGame(p, hwnd);
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    // ===================== overlay ao vivo =====================

    /// <summary>Liga ou desliga o overlay ao vivo sobre o jogo. Sem jogo encontrado, avisa em vez de supor.</summary>
    public void ToggleLive(GameProcess? target, bool fromHotKey = false)
    {
        if (_disposed)
            return;
        if (_liveOn)
        {
            StopLive(null);
            return;
        }
        var game = target ?? ResolveTarget(fromHotKey);
        if (game == null)
        {
            Warn("Abra o jogo e ligue o overlay com ele em primeiro plano (ou escolha o jogo na lista e clique em \"Atualizar lista\").",
                "Abra um jogo primeiro");
            return;
        }

        // estado ligado antes de abrir o overlay
        _liveOn = true;
        _liveGame = game;
        _overlayTimer.Stop();
        OpenOverlay(game.Exe, game.Window); // em cima do jogo, nunca roubando o foco
        SetOverlay("SUPERPACK · AO VIVO", "Aguardando quadros…", true, true);
        _liveStats = null;
        // The monitor starts after the overlay shows "waiting for frames", and the first Updated
        // event replaces that text with the FPS line.
        _live.Start(game.Exe);
        EnsureHardwareInfo();
        _watchTimer.Start(); // se o jogo fechar, o overlay desliga sozinho
        UpdateLiveButton();
        Say("Overlay ao vivo ligado em " + game.Name + ". Para desligar, use o botão ou o atalho.");
    }

    /// <summary>
    /// While a measurement runs, the monitor and overlay stay up for it. Only the live flag, the
    /// watcher and the button change.
    /// </summary>
    private void StopLive(string? why)
    {
        _liveOn = false;
        _watchTimer.Stop();
        if (_measureCts == null)
        {
            _live.Stop();
            _liveStats = null;
            CloseOverlay();
        }
        UpdateLiveButton();
        Say(why ?? "Overlay ao vivo desligado.");
    }

    private void UpdateLiveButton()
    {
        if (_disposed)
            return;
        _liveButton.Text = _liveOn ? "Desligar overlay ao vivo" : "Ligar overlay ao vivo";
        _liveButton.Invalidate();
    }

    /// <summary>Desliga o overlay ao vivo se o jogo fechar.</summary>
    private void WatchLiveGame()
    {
        // Runs on each watch tick. A failed process query skips this tick instead of switching the
        // overlay off.
        if (!_liveOn || _liveGame == null || _disposed)
            return;
        var name = Path.GetFileNameWithoutExtension(_liveGame.Exe);
        bool running;
        try
        {
            var procs = Process.GetProcessesByName(name);
            running = procs.Length > 0;
            foreach (var p in procs)
                p.Dispose();
        }
        catch
        {
            return;
        }
        if (running)
        {
            // reposiciona o overlay se o jogo mudou de tela/resolução
            try
            {
                // Calling ShowOn again on each tick keeps the overlay placed over the game window
                // after the game changes screen or resolution.
                if (_overlay is { IsDisposed: false })
                    _overlay.ShowOn(_liveGame.Exe, _liveGame.Window);
            }
            catch { }
            return;
        }
        StopLive("O jogo foi fechado: overlay ao vivo desligado.");
        Warn("O jogo foi fechado: overlay ao vivo desligado.", "Jogo fechado");
    }

    // O evento chega já na thread de interface; ignora o que chega depois do desligamento.
    private void OnLiveUpdated(LiveStats stats)
    {
        // Samples posted before a Stop can still arrive. A monitor that is no longer running means
        // they are late, and they are dropped.
        if (_disposed || !_live.Running)
            return;

        _liveStats = stats;
        ComposeOverlay();
    }

    /// <summary>
    /// The live state is cleared but the overlay stays open, so Warn can reuse it for the error. A
    /// running measurement reports the error itself.
    /// </summary>
    private void OnLiveFailed(string message)
    {
        if (_disposed)
            return;
        _liveStats = null;
        _liveOn = false;
        _watchTimer.Stop();
        UpdateLiveButton();
        if (_measureCts != null)
            return; // numa medição, a própria medição acusa o erro

        // Messages that mention "administrador" get a short overlay text saying the app must be
        // run as administrator.
        Warn(message, message.Contains("administrador") ? "Precisa abrir como administrador" : "O overlay ao vivo parou");
    }

    /// <summary>Liga o monitor no processo da medição sem desligar um overlay ao vivo que já esteja aberto.</summary>
    private void EnsureMonitor(GameProcess game)
    {
        // The monitor is started again only when it is off or watching another exe, so a live
        // overlay already on the same game keeps its samples. With the overlay disabled, nothing
        // is started.
        if (!ShowOverlay)
            return;
        if (_liveOn)
            _liveGame = game;
        if (_live.Running && string.Equals(_live.Process, game.Exe, StringComparison.OrdinalIgnoreCase))
            return;
        _liveStats = null;
        _live.Start(game.Exe);
        EnsureHardwareInfo();
    }

    /// <summary>Desliga o monitor da medição, exceto se o overlay ao vivo continuar ligado.</summary>
    private void ReleaseMonitor()
    {
        // The live overlay owns the monitor while it is on, so the measurement leaves it running.
        if (_liveOn)
            return; // o overlay ao vivo continua mostrando o jogo
        _live.Stop();
        _liveStats = null;
    }

    /// <summary>
    /// Rounds to whole numbers in pt-BR format. Null shows "--".
    /// </summary>
    private static string Pct(double? v) =>
        v is { } p ? p.ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + "%" : "--";

    /// <summary>Linha principal do overlay ao vivo: FPS e 1% low.</summary>
    private static string FpsLine(LiveStats s)
    {
        var br = CultureInfo.GetCultureInfo("pt-BR");
        return (s.Fps is { } fps ? fps.ToString("0", br) : "--")
            + " FPS · 1% low "
            + (s.Low1 is { } low ? low.ToString("0", br) : "--");
    }

    /// <summary>" · valor" se o valor existir, vazio caso contrário.</summary>
    private static string Opt(double? v, Func<double, string> format) => v == null ? "" : " · " + format(v.Value);

    /// <summary>
    /// 3600 MHz becomes "3,6 GHz" with the pt-BR decimal comma. Under 1000 it stays in MHz with no
    /// decimals.
    /// </summary>
    private static string Ghz(double mhz) => mhz >= 1000
        ? (mhz / 1000.0).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " GHz"
        : mhz.ToString("0") + " MHz";

    private static string Celsius(double c) => c.ToString("0") + " °C";

    /// <summary>Linhas de CPU, GPU e RAM do overlay, conforme as opções do usuário.</summary>
    private static string UsageLines(LiveStats s, BenchSettings opt)
    {
        // A CPU or GPU line shows only when that option is on and at least one of its values
        // exists. Missing parts are left out by Opt.
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var lines = new List<string>();
        if (opt.ShowCpu && (s.Cpu != null || s.CpuClockMhz != null || s.CpuTemp != null))
            lines.Add("CPU " + Pct(s.Cpu) + Opt(s.CpuClockMhz, Ghz) + Opt(s.CpuTemp, Celsius));
        if (opt.ShowGpu && (s.Gpu != null || s.GpuClockMhz != null || s.GpuTemp != null))
            lines.Add("GPU " + Pct(s.Gpu) + Opt(s.GpuClockMhz, Ghz) + Opt(s.GpuTemp, Celsius));
        // RAM is shown in GB, with used memory to one decimal and total rounded. For 6144 of 16384
        // MB that is "6,0 de 16 GB", followed by the share of total in percent.
        if (opt.ShowRam && s.RamTotalMb > 0)
            lines.Add("RAM " + (s.RamUsedMb / 1024.0).ToString("0.0", br)
                + " de " + (s.RamTotalMb / 1024.0).ToString("0", br)
                + " GB (" + (s.RamUsedMb / s.RamTotalMb * 100.0).ToString("0", br) + "%)");
        return string.Join("\n", lines);
    }

    /// <summary>Nomes do processador e da placa de vídeo (com a RAM) para o canto do overlay.</summary>
    private static string BuildHardwareInfo(BenchHardware hw)
    {
        // First line: the cleaned CPU name with its base clock when known. Second line: the GPU
        // name without the vendor prefix and trademark marks, plus the leading GB number of the
        // RAM text when it starts with one, for example "16 GB…" gives "16 GB de RAM".
        var cpu = BenchReport.CleanCpu(hw.Cpu);
        if (hw.CpuBaseGhz > 0)
            cpu += " · " + hw.CpuBaseGhz.ToString("0.0#", CultureInfo.GetCultureInfo("pt-BR")) + " GHz";
        var gpu = hw.Gpu.Replace("NVIDIA GeForce ", "").Replace("(TM)", "").Replace("(R)", "").Trim();
        var ram = System.Text.RegularExpressions.Regex.Match(hw.Ram ?? "", "^\\s*(\\d+)\\s*GB");
        if (ram.Success)
            gpu += " · " + ram.Groups[1].Value + " GB de RAM";
        return cpu + "\n" + gpu;
    }

    /// <summary>
    /// Loads the hardware names once, on a background task, and posts the result to the UI thread.
    /// A failed load leaves _hwInfo empty, so a later call tries again.
    /// </summary>
    private void EnsureHardwareInfo()
    {
        if (_hwInfo.Length > 0 || _hwLoading || _disposed)
            return;
        _hwLoading = true;
        Task.Run(() => _probe.Hardware()).ContinueWith(t => _ui.Post(_ =>
        {
            _hwLoading = false;
            if (_disposed || !t.IsCompletedSuccessfully)
                return;
            _hwInfo = BuildHardwareInfo(t.Result);
            ComposeOverlay();
        }, null));
    }

    /// <summary>
    /// An open overlay is moved and reused instead of opening a second one. If creating it fails,
    /// _overlay is null and all overlay code skips quietly.
    /// </summary>
    private void OpenOverlay(string? exe, IntPtr window = default)
    {
        if (!ShowOverlay)
            return;
        try
        {
            if (_overlay is { IsDisposed: false })
            {
                _overlay.ShowOn(exe, window);
                return;
            }
            _overlay = new FpsOverlay();
            _overlay.ShowOn(exe, window);
        }
        catch
        {
            _overlay = null;
        }
    }

    private void SetOverlay(string header, string main, bool good = true, bool live = false)
    {
        _ovHeader = header;
        _ovMain = main;
        _ovGood = good;
        _ovLive = live;
        ComposeOverlay();
    }

    /// <summary>
    /// Chooses the main text: the paused message, then the live FPS line once a sample has FPS,
    /// then the stored text. Usage lines and the hardware corner only show while samples exist.
    /// </summary>
    private void ComposeOverlay()
    {
        var overlay = _overlay;
        if (overlay == null || overlay.IsDisposed)
            return;
        try
        {
            var stats = _liveStats;
            string main;
            if (_ovLive && stats?.Paused == true)
                main = "Jogo em segundo plano";
            else if (_ovLive && stats is { Fps: not null })
                main = FpsLine(stats);
            else
                main = _ovMain;
            overlay.SetText(main, _ovGood, _ovHeader);
            overlay.Corner = _settings.Corner;
            overlay.SetSub(stats == null ? "" : UsageLines(stats, _settings));
            overlay.SetInfo(stats == null || !_settings.ShowHardwareNames ? "" : _hwInfo);
        }
        catch { }
    }

    /// <summary>
    /// Shows the message in the status line and a short text in red on the overlay for 4 seconds.
    /// The overlay is placed over the live game when there is one.
    /// </summary>
    private void Warn(string status, string overlayMain)
    {
        Say(status);
        if (_disposed || !ShowOverlay)
            return;
        OpenOverlay(_liveGame?.Exe, _liveGame?.Window ?? IntPtr.Zero);
        SetOverlay("SUPERPACK · AVISO", overlayMain, false, false);
        _overlayTimer.Interval = 4000;
        _overlayTimer.Start();
    }

    /// <summary>
    /// After a warning or result, live mode goes back to "waiting for frames" until the next
    /// sample. Otherwise the overlay closes.
    /// </summary>
    private void BackFromResult()
    {
        if (_disposed)
            return;
        if (_liveOn)
        {
            SetOverlay("SUPERPACK · AO VIVO", "Aguardando quadros…", true, true);
            return;
        }
        CloseOverlay();
    }

    /// <summary>
    /// The field is cleared before closing, so code running during Close sees no overlay.
    /// </summary>
    private void CloseOverlay()
    {
        _overlayTimer.Stop();
        var overlay = _overlay;
        _overlay = null;
        if (overlay == null)
            return;
        try
        {
            if (!overlay.IsDisposed)
            {
                overlay.Close();
                overlay.Dispose();
            }
        }
        catch { }
    }

    /// <summary>
    /// Redraws the cards, syncs the label box under the guard and rebuilds the comparison. The
    /// buttons are enabled only when the comparison has rows, and the image buttons also need the
    /// page to be idle.
    /// </summary>
    private void RefreshUi()
    {
        if (_disposed)
            return;
        _beforeCard.Display(_session.Before);
        _afterCard.Display(_session.After);
        if (_labelBox.Text != _session.Label)
        {
            _settingLabel = true;
            _labelBox.Text = _session.Label;
            _settingLabel = false;
        }
        BenchComparison? comparison = null;
        if (_session.Before != null && _session.After != null)
            comparison = BenchComparison.Build(_session.Before, _session.After);
        _table.SetComparison(comparison, comparison == null ? "Meça o ANTES e o DEPOIS para ver a comparação aqui." : null);
        var hasRows = comparison != null && comparison.Rows.Count > 0;
        _imageButton.Enabled = hasRows && !_busy;
        _reportButton.Enabled = _imageButton.Enabled;
        _copyButton.Enabled = hasRows;
        LayoutAll();
    }

    /// <summary>
    /// Built again on each read from the two slots. It is null until both are measured.
    /// </summary>
    public BenchComparison? CurrentComparison =>
        _session.Before == null || _session.After == null
            ? null
            : BenchComparison.Build(_session.Before, _session.After);

    private void CopySummary()
    {
        var comparison = CurrentComparison;
        if (comparison == null)
            return;
        try
        {
            Clipboard.SetText(comparison.ToText());
            Say("Resumo copiado. É só colar no WhatsApp ou na legenda do post.");
        }
        catch
        {
            Say("Não consegui copiar para a área de transferência.");
        }
    }

    /// <summary>
    /// Asks first. The new empty session is saved at once, and the history keeps the older
    /// measurements.
    /// </summary>
    private void ResetSession()
    {
        if (_busy)
            return;
        if (AppDialog.Show(FindForm(),
                "Zerar o ANTES e o DEPOIS que estão na tela e começar uma comparação nova? As medições já feitas continuam no Histórico.",
                "Resetar", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;
        _session = new BenchSession();
        _store.Save(_session);
        Say("Comparação zerada. Meça o ANTES. As medições anteriores estão no Histórico.");
        RefreshUi();
    }

    /// <summary>
    /// The test override comes first. The fake license server gives no cloud. Otherwise an HTTP
    /// client asks for the license key and machine id on each call, and gets null when no key is
    /// set.
    /// </summary>
    private IBenchCloud? CreateCloud()
    {
        if (CloudOverride != null)
            return CloudOverride(_shell);
        if (LicenseConfig.UseFakeServer)
            return null;
        return new HttpBenchCloud(LicenseConfig.ApiBaseUrl, () =>
        {
            var key = _shell.License.CurrentKey;
            if (!string.IsNullOrWhiteSpace(key))
                return (key, MachineId.Current);
            return null;
        }, null);
    }

    public BenchHistoryForm CreateHistoryForm() =>
        new(_history, CreateCloud, UseFromHistory, OnHistoryRenamed, () => { });

    private void OpenHistory()
    {
        if (_busy)
            return;
        using var form = CreateHistoryForm();
        form.ShowDialog(FindForm());
    }

    /// <summary>
    /// Works on a clone, so changes to the slot do not reach the history entry. If the other slot
    /// already holds the same Id, the clone gets a new Id so the two slots stay apart.
    /// </summary>
    public void UseFromHistory(BenchHistoryEntry entry, bool before)
    {
        if (_busy || _disposed)
            return;
        var snap = BenchHistoryStore.Clone(entry.Snapshot);
        if (Slot(!before)?.Id == snap.Id)
            snap.Id = Guid.NewGuid().ToString("N");
        // A label from history becomes the session label. An empty one leaves the session label,
        // which SetSlot then writes onto the snapshot.
        if (snap.Label.Length > 0)
        {
            _session.Label = snap.Label;
            _settingLabel = true;
            _labelBox.Text = snap.Label;
            _settingLabel = false;
        }
        SetSlot(before, snap);
        _store.Save(_session);
        Say((before ? "ANTES" : "DEPOIS") + " trazido do histórico" + (snap.Label.Length > 0 ? " (" + snap.Label + ")" : "") + ".");
        RefreshUi();
    }

    /// <summary>
    /// Any slot showing the renamed snapshot takes the new label, and so does the session. The box
    /// and the store are updated even when nothing matched.
    /// </summary>
    private void OnHistoryRenamed(string id, string label)
    {
        foreach (var snap in new[] { _session.Before, _session.After })
            if (snap != null && snap.Id == id)
            {
                snap.Label = label;
                _session.Label = label;
            }
        _settingLabel = true;
        _labelBox.Text = _session.Label;
        _settingLabel = false;
        _store.Save(_session);
        RefreshUi();
    }

    private void OpenImagePreview(ReportFormat start)
    {
        var comparison = CurrentComparison;
        if (comparison == null)
            return;
        using var form = new BenchImageForm(comparison, start);
        form.ShowDialog(FindForm());
    }

    /// <summary>
    /// _disposed is set before anything is released, so timer ticks and posted callbacks that come
    /// later return early. Each release is wrapped, so one failure does not skip the others.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _disposed = true;
            try { _cts.Cancel(); } catch { }
            _liveOn = false;
            try
            {
                _overlayTimer.Dispose();
                _watchTimer.Dispose();
            }
            catch { }
            try { _live.Dispose(); } catch { }
            try { _hotKeys?.Dispose(); } catch { }
            _hotKeys = null;
            try { _overlay?.Dispose(); } catch { }
            _overlay = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// An exception that carries a full message and a short text next to it.
    /// </summary>
    private sealed class FocusException : Exception
    {
        public string Short { get; }

        public FocusException(string message, string shortText) : base(message)
        {
            Short = shortText;
        }
    }

    /// <summary>
    /// Card for one slot. Its buttons call the page's measure methods with the slot flag fixed when
    /// the card is built.
    /// </summary>
    private sealed class SlotCard : Panel
    {
        private readonly ModernButton _systemButton;
        private readonly ModernButton _fpsButton;
        private readonly RoundedPanel _card = new();
        private readonly Label _head = new();
        private readonly Label _info = new();

        public SlotCard(string title, BenchmarkPage page, bool before)
        {
            BackColor = Theme.Background;
            _card.Dock = DockStyle.Fill;
            _card.BackColor = Theme.Surface;
            _card.BorderColor = Theme.Border;
            _card.Radius = 14;

            _head.Text = title;
            _head.ForeColor = Theme.Accent;
            _head.Font = new Font(Theme.Family, 13f, FontStyle.Bold);
            _head.SetBounds(16, 12, 300, 28);

            _info.ForeColor = Theme.TextMuted;
            _info.Font = new Font(Theme.Family, 9f);
            _info.SetBounds(16, 42, 400, 40);

            _systemButton = page.Btn("Medir o PC", true, 130, () => _ = page.MeasureSystemAsync(before));
            _fpsButton = page.Btn("Medir o FPS", false, 130, () => _ = page.MeasureFpsAsync(before));
            _systemButton.Location = new Point(16, 96);
            _fpsButton.Location = new Point(156, 96);

            _card.Controls.AddRange(new System.Windows.Forms.Control[] { _head, _info, _systemButton, _fpsButton });
            Controls.Add(_card);
            // The info label follows the card width minus margins and never gets narrower than 120
            // px.
            Resize += (_, _) => _info.Width = Math.Max(120, Width - 32);
            Display(null);
        }

        public void SetEnabled(bool enabled)
        {
            _systemButton.Enabled = enabled;
            _fpsButton.Enabled = enabled;
        }

        /// <summary>
        /// Shows when the snapshot was taken, whether PC metrics exist (any metric counts) and the
        /// average and 1% low FPS, in pt-BR format. A missing snapshot shows "Ainda não medido.".
        /// </summary>
        public void Display(BenchSnapshot? s)
        {
            if (s == null)
            {
                _info.Text = "Ainda não medido.";
                return;
            }
            var br = CultureInfo.GetCultureInfo("pt-BR");
            var pc = s.Metrics.Count > 0 ? "PC medido" : "PC não medido";
            var fps = s.Fps == null
                ? "FPS não medido"
                : "FPS " + s.Fps.AvgFps.ToString("0", br) + " · 1% low " + s.Fps.Low1Fps.ToString("0", br);
            _info.Text = s.When.ToString("dd/MM HH:mm", br) + "  ·  " + pc + "  ·  " + fps;
        }
    }
}
