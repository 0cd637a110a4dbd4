/*
 * Builds a scrolling WinForms page that drives a clip capture service: a status card with buttons
 * and hotkey boxes, a live preview card, a settings card and a gallery of saved videos. Every
 * setting change copies the current settings with Edit, changes one field, hands the copy to the
 * service with Save and then calls RefreshView. RefreshView pushes the settings back into the
 * controls while _binding is set, so those control events do not save again. While the page is
 * visible, a one-second timer refreshes the status text and the preview source, and the gallery
 * loads its files on a background task. DoLayout places every control by absolute coordinates and
 * runs after each refresh and resize.
 */
using ObvoTor.SuperPack.Core.Clips;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Clipes e Gravações. Liga a captura e guarda os últimos segundos do jogo quando o
/// atalho é apertado; o vídeo sai pronto na hora, sem reencodar. Sem o FFmpeg, a
/// página oferece baixá-lo.
/// </summary>
public sealed class ClipsPage : UserControl
{
    /// <summary>
    /// When false, or before the window handle exists, LoadGallery reads the folder and fills the
    /// rows on the calling thread instead of on a background task.
    /// </summary>
    public static bool Async = true;

    /// <summary>
    /// SyncPreview calls this once for each new preview target, so a replacement factory decides
    /// which IPreviewSource every later preview uses.
    /// </summary>
    public static Func<IPreviewSource> PreviewFactory = () => new WgcPreviewSource();

    /// <summary>
    /// Receives the resolved output folder as the starting point; a null result means no choice,
    /// and the folder setting is left unchanged.
    /// </summary>
    public Func<string, string?> PickFolder { get; set; } = DefaultFolderPicker;

    /// <summary>
    /// Used by the folder button and by each gallery row's open and folder actions; the default
    /// passes the path to the shell.
    /// </summary>
    public Action<string> OpenPath { get; set; } = DefaultOpen;

    /// <summary>
    /// Seconds and SecondsText are parallel: chip i of "Quanto guardar" stores Seconds[i], and
    /// RefreshView maps back with IndexOf, so a saved value missing from this array leaves no chip
    /// lit.
    /// </summary>
    private static readonly int[] Seconds = { 15, 30, 60, 120, 180, 300 };
    /// <summary>
    /// Labels for the chips that store the matching entry of Seconds; RefreshView lights chip i
    /// again when the saved value equals Seconds[i].
    /// </summary>
    private static readonly string[] SecondsText = { "15 s", "30 s", "1 min", "2 min", "3 min", "5 min" };
    /// <summary>
    /// Index order must match the "Qualidade" chip labels (Leve, Equilibrada, Alta); RefreshView
    /// relies on the same order to light the chip back.
    /// </summary>
    private static readonly string[] QualityKeys = { "leve", "equilibrado", "alta" };

    // 0 = Original: sem limite de altura.
    private static readonly int[] Heights = { 720, 1080, 1440, 0 };

    /// <summary>
    /// Margin is the left and right inset of each card inside the canvas, Gap the vertical space
    /// between cards, and Pad the padding inside a card.
    /// </summary>
    private const int Margin = 32, Gap = 16, Pad = 24;

    private readonly ClipService _svc;
    /// <summary>
    /// The scroll panel hosts _canvas; DoLayout sizes the canvas to the full content height, so the
    /// scroll range comes from the canvas size.
    /// </summary>
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _canvas = new();

    private readonly Label _title, _sub;
    private readonly RoundedPanel _cardStatus, _cardPreview, _cardSettings, _cardGallery;

    private readonly Label _pvTitle, _pvMonitorLabel, _pvCaption;
    private readonly SettingToggle _pvToggle;
    private readonly ClipPreviewBox _pvBox = new() { Name = "preview-box" };
    /// <summary>
    /// Chip 0 is "Automático" (MonitorIndex -1) and chip i+1 stands for screen i of
    /// Screen.AllScreens.
    /// </summary>
    private readonly List<Chip> _monitorChips = [];
    /// <summary>
    /// The running preview source, or null when none runs; callbacks compare themselves with it to
    /// tell whether they are still current.
    /// </summary>
    private IPreviewSource? _pv;
    /// <summary>
    /// Identifies the target the current preview shows; SyncPreview rebuilds the source only when a
    /// newly computed key differs, and StopPreview empties it.
    /// </summary>
    private string _pvKey = "";
    /// <summary>
    /// Starts at -1 so the first BuildMonitorChips always builds the chips; after that they are
    /// rebuilt only when the screen count changes.
    /// </summary>
    private int _pvScreens = -1;

    private readonly Label _statusLabel, _detailLabel, _noteLabel, _installLabel;
    private readonly ModernButton _toggle, _save, _record, _install;
    private readonly Label _bufferHint;
    /// <summary>
    /// Each chip group in creation order; ChipsOf finds a group by name and DoLayout lays the
    /// groups out in this order.
    /// </summary>
    private readonly List<(string Name, Chip[] Chips)> _groups = [];
    private readonly ComboBox _micBox = new();
    /// <summary>
    /// Device names and labels of the microphones; combo index i shows _mics[i - 1], because index
    /// 0 is the Windows default entry.
    /// </summary>
    private List<(string Name, string Label)> _mics = [];
    private readonly Label _folderLabel, _keyProblem;
    private readonly Label _keyLabelClip, _keyLabelRecord;
    private readonly HotKeyBox _clipKey = new(), _recordKey = new();
    private readonly SettingToggle _gameAudio, _mic, _auto, _toast, _sound;
    private readonly ModernButton _folderPick, _folderOpen;
    /// <summary>
    /// Heading label for each row, keyed by the first chip of a group or by the row's control; the
    /// microphone heading is added lazily by DoLayout.
    /// </summary>
    private readonly Dictionary<Control, Label> _rowLabels = [];

    private readonly Label _galleryTitle, _galleryEmpty;
    private readonly List<ClipRow> _rows = [];

    /// <summary>
    /// Started and stopped in VisibleChanged, so status and preview are refreshed once a second
    /// only while the page is shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    /// <summary>
    /// _loading keeps a second gallery load from starting while one runs; _binding stops Save and
    /// toggle handlers from writing back while RefreshView pushes settings into the controls;
    /// _loadingMics does the same for the mic combo.
    /// </summary>
    private bool _loading, _binding, _loadingMics;

    /// <summary>
    /// Both arguments are optional; the page works with a shell, with a given service or with
    /// neither.
    /// </summary>
    public ClipsPage(AppShell? shell = null, ClipService? service = null)
    {
        // An explicit service wins, then the shell's Clips, and only without both is a new service
        // made through the factory with this page.
        _svc = service ?? shell?.Clips ?? ClipService.Factory(this);

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        _scroll.BackColor = Theme.Background;
        _canvas.BackColor = Theme.Background;
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);
        // The dark scrollbar theme is applied when the scroll panel's handle is created, not here.
        DarkScroll(_scroll);

        _title = new Label
        {
            Text = "Clipes",
            AutoSize = false,
            Size = new Size(400, 44),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 20F, FontStyle.Bold),
            BackColor = Theme.Background,
        };
        _sub = new Label
        {
            Text = "Salve os últimos segundos do jogo com um atalho, ou grave sem limite. O vídeo sai pronto na hora, sem reencodar.",
            AutoSize = false,
            Size = new Size(700, 40),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5F),
            BackColor = Theme.Background,
        };
        _canvas.Controls.Add(_title);
        _canvas.Controls.Add(_sub);

        // The status card holds the state line, its details, the message note, the install
        // progress and the four action buttons; UpdateStatus decides which of them show.
        _cardStatus = Card();
        _statusLabel = L(_cardStatus, "", new Font(Theme.Family, 15F, FontStyle.Bold), Theme.Text);
        _detailLabel = L(_cardStatus, "", new Font(Theme.Family, 9.5F), Theme.TextMuted);
        _noteLabel = L(_cardStatus, "", new Font(Theme.Family, 9.5F), Theme.StatusWarning);
        _installLabel = L(_cardStatus, "", new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.TextMuted);
        _toggle = Btn(_cardStatus, "Ligar captura", 190, primary: true, name: "toggle");
        _save = Btn(_cardStatus, "Salvar clipe", 250, primary: false, name: "save");
        _record = Btn(_cardStatus, "Gravar", 250, primary: false, name: "record");
        _install = Btn(_cardStatus, "Baixar o gravador", 300, primary: true, name: "install");
        // The toggle stops capture when the engine runs and starts it otherwise, then refreshes
        // the whole view.
        _toggle.Click += async (_, _) => await OnToggleAsync();
        _save.Click += async (_, _) =>
        {
            await _svc.SaveClipAsync();
            // Ui runs the reload on the UI thread, or at once when already there, and does nothing
            // once the page is disposed; the reload shows the clip just saved.
            Ui(LoadGallery);
        };
        _record.Click += async (_, _) =>
        {
            await _svc.ToggleRecordingAsync();
            Ui(LoadGallery);
        };
        _install.Click += async (_, _) =>
        {
            await _svc.InstallFfmpegAsync(null);
            // RefreshView rather than only the gallery, because a finished install changes which
            // buttons are visible.
            Ui(RefreshView);
        };

        _cardSettings = Card();
        L(_cardSettings, "Configurações", new Font(Theme.Family, 12.5F, FontStyle.Bold), Theme.Text, "settingsTitle");

        // The chip index picks from Seconds, so the second chip stores 30.
        Group("Quanto guardar", SecondsText, i =>
        {
            var s = Edit();
            s.ClipSeconds = Seconds[i];
            Save(s);
        });
        _bufferHint = L(_cardSettings, "", new Font(Theme.Family, 8.5F), Theme.TextMuted);

        // Each chip lambda changes only its own field on a fresh copy from Edit before saving, so
        // the other settings are kept.
        Group("Qualidade", ["Leve", "Equilibrada", "Alta"], i => { var s = Edit(); s.Quality = QualityKeys[i]; Save(s); });
        // Chip 0 stores 30 and chip 1 stores 60; RefreshView lights chip 0 only for exactly 30, so
        // any other stored rate lights the 60 chip.
        Group("Quadros por segundo", ["30", "60"], i => { var s = Edit(); s.Fps = i == 0 ? 30 : 60; Save(s); });
        // The "Original" chip stores 0, which the buffer hint and status text read as no height
        // cap.
        Group("Tamanho do vídeo", ["720p", "1080p", "1440p", "Original"], i => { var s = Edit(); s.MaxHeight = Heights[i]; Save(s); });
        // Stores "janela" or "tela"; RefreshView lights "Tela inteira" only for "tela", so any
        // other value shows as the game window.
        Group("O que capturar", ["Janela do jogo", "Tela inteira"], i => { var s = Edit(); s.Source = i == 0 ? "janela" : "tela"; Save(s); });

        _gameAudio = Toggle("Som do jogo", "Só o som do jogo, sem o Discord e sem a música. Nos Windows que não separam, usa o som do sistema todo.", v => { var s = Edit(); s.GameAudio = v; Save(s); });
        // RefreshMicBox runs right after saving because _mics is filled only while Mic is on;
        // turning it off leaves just the default entry.
        _mic = Toggle("Microfone", "Grava a sua voz junto com o jogo.", v => { var s = Edit(); s.Mic = v; Save(s); RefreshMicBox(); });

        _micBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _micBox.FlatStyle = FlatStyle.Flat;
        _micBox.BackColor = Theme.Background;
        _micBox.ForeColor = Theme.Text;
        _micBox.Font = new Font(Theme.Family, 9.5F);
        // Skipped while RefreshMicBox fills the combo, so rebuilding the list never saves a
        // selection.
        _micBox.SelectedIndexChanged += (_, _) =>
        {
            if (_loadingMics) return;
            var s = Edit();
            // Index 0 stores an empty device name, the Windows default; index 2 stores the name of
            // _mics[1].
            s.MicDevice = _micBox.SelectedIndex <= 0 ? "" : _mics[_micBox.SelectedIndex - 1].Name;
            Save(s);
        };
        _cardSettings.Controls.Add(_micBox);

        // Both hotkey labels and boxes sit on the status card, and UpdateStatus shows them only
        // when the recorder is ready.
        _keyLabelClip = L(_cardStatus, "Salvar clipe", new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.Text);
        _keyLabelRecord = L(_cardStatus, "Gravar e parar", new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.Text);
        _cardStatus.Controls.Add(_clipKey);
        _cardStatus.Controls.Add(_recordKey);
        _clipKey.ValueChanged += (_, _) => { var s = Edit(); s.ClipKey = _clipKey.Value; Save(s); };
        _recordKey.ValueChanged += (_, _) => { var s = Edit(); s.RecordKey = _recordKey.Value; Save(s); };
        // The service gets true while either box is recording a key combination and false once
        // neither is.
        _clipKey.RecordingChanged += (_, _) => _svc.PauseKeys(_clipKey.Recording || _recordKey.Recording);
        _recordKey.RecordingChanged += (_, _) => _svc.PauseKeys(_clipKey.Recording || _recordKey.Recording);

        _keyProblem = L(_cardStatus, "", new Font(Theme.Family, 8.5F), Theme.StatusWarning);

        _auto = Toggle("Ligar sozinho com o Modo de Jogo", "A captura começa quando um jogo abre pelo Modo de Jogo e para quando ele fecha.", v => { var s = Edit(); s.AutoWithGame = v; Save(s); });
        _toast = Toggle("Avisar na tela", "Mostra \"Clipe salvo\" no canto da tela, por cima do jogo.", v => { var s = Edit(); s.Toast = v; Save(s); });
        // The sample sound plays only when the option is turned on, not when it is turned off.
        _sound = Toggle("Tocar um som ao salvar", "Dois toques curtos quando o clipe é salvo (e um som grave se der erro). O aviso na tela não aparece por cima de jogo em tela cheia exclusiva; o som, sim.", v => { var s = Edit(); s.Sound = v; Save(s); if (v) _svc.PreviewSound(); });

        _folderLabel = L(_cardSettings, "", new Font(Theme.Family, 9F), Theme.TextMuted);
        Row("Pasta dos vídeos", _folderLabel);
        _folderPick = Btn(_cardSettings, "Escolher…", 120, primary: false, name: "folder-pick");
        _folderOpen = Btn(_cardSettings, "Abrir pasta", 120, primary: false, name: "folder-open");
        _folderPick.Click += (_, _) =>
        {
            // The picker starts at the resolved folder rather than the stored OutputDir value.
            var folder = PickFolder(_svc.Settings.ResolvedOutputDir);
            if (folder is null) return;
            var s = Edit();
            s.OutputDir = folder;
            Save(s);
            // The gallery is reloaded so it lists the newly chosen folder.
            LoadGallery();
        };
        _folderOpen.Click += (_, _) =>
        {
            var dir = _svc.Settings.ResolvedOutputDir;
            // Creating the folder first lets the shell open it even before any clip exists; a
            // failure is ignored and the open is tried anyway.
            try { System.IO.Directory.CreateDirectory(dir); } catch { /* se nao der, o Explorer mostra o erro dele */ }
            OpenPath(dir);
        };

        // The chip order must match EncoderKeys, which both this lambda and RefreshView index.
        Group("Encoder de vídeo", ["Automático", "NVIDIA", "AMD", "Intel", "Processador"],
            i => { var s = Edit(); s.Encoder = EncoderKeys[i]; Save(s); });

        _cardGallery = Card();
        _galleryTitle = L(_cardGallery, "Seus vídeos", new Font(Theme.Family, 12.5F, FontStyle.Bold), Theme.Text);
        _galleryEmpty = L(_cardGallery, "Ainda não tem nenhum vídeo. Ligue a captura e aperte o atalho para salvar o primeiro clipe.", new Font(Theme.Family, 9.5F), Theme.TextMuted);

        _cardPreview = Card();
        _pvTitle = L(_cardPreview, "Preview", new Font(Theme.Family, 12.5F, FontStyle.Bold), Theme.Text, "previewTitle");
        // Made by hand rather than with Toggle because it belongs to the preview card; its handler
        // below checks _binding itself.
        _pvToggle = new SettingToggle
        {
            Title = "Mostrar o preview",
            Description = "Uma miniatura do que está sendo capturado, atualizada umas 3 vezes por segundo, só enquanto esta tela está aberta. Quase não gasta nada.",
            WrapDescription = true,
            BackColor = Theme.Surface,
            Name = "toggle-preview",
        };
        _pvToggle.CheckedChanged += (_, _) =>
        {
            if (_binding) return;
            var s = Edit();
            s.Preview = _pvToggle.Checked;
            Save(s);
        };
        _cardPreview.Controls.Add(_pvToggle);
        _pvMonitorLabel = L(_cardPreview, "Monitor", new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.Text);
        _pvBox.BackColor = Theme.Surface;
        _cardPreview.Controls.Add(_pvBox);
        _pvCaption = L(_cardPreview, "", new Font(Theme.Family, 9F), Theme.TextMuted, "previewCaption");

        _canvas.Controls.Add(_cardStatus);
        _canvas.Controls.Add(_cardPreview);
        _canvas.Controls.Add(_cardSettings);
        _canvas.Controls.Add(_cardGallery);
        // Each card is brought to the front in turn, so all four sit above the hidden title and
        // subtitle in z-order.
        foreach (var c in new[] { _cardStatus, _cardPreview, _cardSettings, _cardGallery }) c.BringToFront();

        // Service changes refresh the whole view; the handler is removed in Disposed.
        _svc.Changed += OnServiceChanged;
        _tick.Tick += (_, _) =>
        {
            if (Visible)
            {
                UpdateStatus();
                SyncPreview();
            }
        };
        // Showing the page starts the timer and reloads view and gallery; hiding it stops the
        // timer and releases the preview source.
        VisibleChanged += (_, _) =>
        {
            if (Visible)
            {
                _tick.Start();
                RefreshView();
                LoadGallery();
            }
            else
            {
                _tick.Stop();
                StopPreview();
            }
        };
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Unsubscribes from the service so a disposed page no longer receives Changed events.
        Disposed += (_, _) =>
        {
            _svc.Changed -= OnServiceChanged;
            _tick.Dispose();
            StopPreview();
        };

        // The first fill happens in the constructor, before the page is shown.
        RefreshView();
        LoadGallery();
    }

    // --- superfície pra testar ---

    public ClipService Service => _svc;
    /// <summary>
    /// Read-only access to internal controls and texts, so tests can click buttons and check what
    /// the page shows.
    /// </summary>
    public IReadOnlyList<ClipRow> Rows => _rows;
    public ModernButton ToggleButton => _toggle;
    public ModernButton SaveButton => _save;
    public ModernButton RecordButton => _record;
    public ModernButton InstallButton => _install;
    public string StatusText => _statusLabel.Text;
    public string DetailText => _detailLabel.Text;
    public string NoteText => _noteLabel.Text;
    public string InstallText => _installLabel.Text;
    public string BufferHint => _bufferHint.Text;
    public SettingToggle GameAudioToggle => _gameAudio;
    public SettingToggle MicToggle => _mic;
    public SettingToggle AutoToggle => _auto;
    public SettingToggle ToastToggle => _toast;
    public SettingToggle SoundToggle => _sound;
    public ComboBox MicBox => _micBox;
    public HotKeyBox ClipKeyBox => _clipKey;
    public HotKeyBox RecordKeyBox => _recordKey;
    public ModernButton FolderPickButton => _folderPick;
    public ModernButton FolderOpenButton => _folderOpen;
    public string FolderText => _folderLabel.Text;
    public string KeyProblemText => _keyProblem.Text;
    public string GalleryEmptyText => _galleryEmpty.Text;
    public bool GalleryEmptyVisible => _galleryEmpty.Visible;
    public SettingToggle PreviewToggle => _pvToggle;
    public ClipPreviewBox PreviewBox => _pvBox;
    public string PreviewCaption => _pvCaption.Text;
    public IReadOnlyList<Chip> MonitorChips => _monitorChips;
    public bool PreviewCardVisible => _cardPreview.Visible;

    /// <summary>
    /// First throws InvalidOperationException when no group has that name, so callers must use a
    /// name passed to Group.
    /// </summary>
    public IReadOnlyList<Chip> ChipsOf(string group) => _groups.First(g => g.Name == group).Chips;

    /// <summary>
    /// Copies every saved setting into its control, then refreshes microphones, monitor chips,
    /// status, preview and layout; Save calls it after each change.
    /// </summary>
    public void RefreshView()
    {
        // Setting Checked and Value below raises change events; with _binding set, Save and the
        // toggle handlers return at once.
        _binding = true;
        try
        {
            var s = _svc.Settings;
            // IndexOf gives -1 for a value missing from the array, and Pick then leaves the whole
            // group unlit.
            Pick("Quanto guardar", Array.IndexOf(Seconds, s.ClipSeconds));
            Pick("Qualidade", Array.IndexOf(QualityKeys, s.Quality));
            Pick("Quadros por segundo", s.Fps == 30 ? 0 : 1);
            Pick("Tamanho do vídeo", Array.IndexOf(Heights, s.MaxHeight));
            Pick("O que capturar", s.Source == "tela" ? 1 : 0);
            Pick("Encoder de vídeo", Array.IndexOf(EncoderKeys, s.Encoder));
            _pvToggle.Checked = s.Preview;
            _gameAudio.Checked = s.GameAudio;
            _mic.Checked = s.Mic;
            _auto.Checked = s.AutoWithGame;
            _toast.Checked = s.Toast;
            _sound.Checked = s.Sound;
            _clipKey.Value = s.ClipKey;
            _recordKey.Value = s.RecordKey;
            _folderLabel.Text = s.ResolvedOutputDir;
            // With "Original" (0) the size estimate is made for 1080 lines, so BufferMegabytes
            // always gets a positive height.
            _bufferHint.Text = "O clipe salva os últimos " + ClipService.FormatSeconds(s.ClipSeconds) + ". O buffer ocupa uns " + s.BufferMegabytes(s.MaxHeight > 0 ? s.MaxHeight : 1080) + " MB no disco, só enquanto a captura está ligada.";
            // A null problem becomes empty text, and DoLayout then gives the warning line zero
            // height.
            _keyProblem.Text = _svc.HotKeyProblem ?? "";
        }
        finally { _binding = false; }

        // Preenche a lista de microfones na primeira vez e sempre que a captura de voz entrar
        // (a lista pode crescer se um fone for ligado depois do SuperPack aberto).
        if (_micBox.Items.Count == 0 || (_svc.Settings.Mic && _mics.Count == 0)) RefreshMicBox();
        // The combo is usable only while the microphone is on; the chosen device stays stored
        // either way.
        _micBox.Enabled = _svc.Settings.Mic;

        BuildMonitorChips();
        UpdateStatus();
        SyncPreview();
        DoLayout();

        // Clears all chips of the group first, so at most one chip of a group stays lit.
        void Pick(string group, int idx)
        {
            foreach (var c in ChipsOf(group)) c.On = false;
            if (idx >= 0) ChipsOf(group)[idx].On = true;
        }
    }

    /// <summary>
    /// The label numbers monitors from 1; the index is clamped into range before reading the
    /// bounds, so an out-of-range index uses the first or last screen.
    /// </summary>
    private static string ScreenText(int i)
    {
        var all = Screen.AllScreens;
        var sc = all[System.Math.Clamp(i, 0, all.Length - 1)];
        return "Monitor " + (i + 1) + " · " + sc.Bounds.Width + "×" + sc.Bounds.Height + (sc.Primary ? " · principal" : "");
    }

    /// <summary>
    /// Um chip por monitor do Windows, do jeito que o SuperPack já numera (a ordem de
    /// Screen.AllScreens), mais o primeiro, que é "na dúvida eu decido sozinho pelo jogo".
    /// Só monta de novo quando aparece ou some um monitor; o padrão escolhido é marcado
    /// a cada atualização, de graça.
    /// </summary>
    private void BuildMonitorChips()
    {
        // Comparing only the screen count keeps the chips when a monitor changes size without the
        // count changing.
        var screens = Screen.AllScreens.Length;
        if (screens != _pvScreens)
        {
            _pvScreens = screens;
            // Old chips are removed from the card and disposed before the list is cleared.
            foreach (var c in _monitorChips) { _cardPreview.Controls.Remove(c); c.Dispose(); }
            _monitorChips.Clear();
            for (var i = -1; i < screens; i++)
            {
                // idx holds this iteration's value for the click lambda; the loop starts at -1 so
                // the first chip stores -1, the automatic choice.
                var idx = i;
                var chip = new Chip(i < 0 ? "Automático" : ScreenText(i))
                {
                    Name = "chip-Monitor-" + (i < 0 ? "Automático" : (i + 1).ToString()),
                    BackColor = Theme.Surface,
                };
                chip.Click += (_, _) =>
                {
                    var s = Edit();
                    s.MonitorIndex = idx;
                    Save(s);
                };
                _monitorChips.Add(chip);
                _cardPreview.Controls.Add(chip);
            }
        }

        // A stored index past the last screen lights "Automático"; with two screens and
        // MonitorIndex 2, open is -1 and chip 0 lights.
        var open = _svc.Settings.MonitorIndex >= screens ? -1 : _svc.Settings.MonitorIndex;
        // Chip i stands for monitor i - 1, so MonitorIndex 0 lights chip 1.
        for (var i = 0; i < _monitorChips.Count; i++) _monitorChips[i].On = i - 1 == open;

        // Monitor chips only matter when capturing the whole screen, so they are hidden in window
        // mode.
        var onTela = _svc.Settings.Source == "tela";
        _pvMonitorLabel.Visible = onTela;
        foreach (var c in _monitorChips) c.Visible = onTela;
    }

    /// <summary>
    /// Any exception from stopping or disposing the source is swallowed, so the page always ends
    /// with no preview source.
    /// </summary>
    private void StopPreview()
    {
        try
        {
            _pv?.Stop();
            _pv?.Dispose();
        }
        catch { }
        _pv = null;
        _pvKey = ""; // que a volta remonte, em vez de parecer o que ja esta aqui
    }

    /// <summary>
    /// Returns the preview target, a caption for the line under the box, and the message to show
    /// when the target is null.
    /// </summary>
    private (PreviewTarget? Target, string Caption, string Empty) ResolvePreview()
    {
        var s = _svc.Settings;
        var screens = Screen.AllScreens;

        ClipTarget? target = null;
        // The game window is looked up only when both name and executable are known; a failing
        // lookup counts as no game window.
        if (_svc.GameName is not null && _svc.GameExe is not null)
        {
            try { target = ClipTargets.ForExe(_svc.GameExe, _svc.GameName); }
            catch { target = null; }
        }

        if (s.Source == "janela")
        {
            // Window mode previews the game window only when the lookup found a non-zero window
            // handle.
            if (target is { Hwnd: not 0 })
                return (PreviewTarget.Window(target.Hwnd), "Janela do jogo: " + target.Name + " · " + target.SourceWidth + "×" + target.SourceHeight, "");
            // A known game without a window gives a null target plus a waiting message; with no
            // game at all, window mode falls through to the screen below.
            if (_svc.GameName is not null)
                return (null, "Janela do jogo: " + _svc.GameName, "O jogo ainda não abriu a janela. Assim que abrir, ela aparece aqui.");
            // Sem jogo, cai na tela, que e o mesmo que o gravador faz.
        }

        // In "tela" mode with an index in range, the stored monitor is used; otherwise the game's
        // monitor, or else the primary screen, with Max guarding an IndexOf of -1.
        var i = s.Source == "tela" && s.MonitorIndex >= 0 && s.MonitorIndex < screens.Length
            ? s.MonitorIndex
            : target?.MonitorIndex ?? System.Math.Max(0, Array.IndexOf(screens, Screen.PrimaryScreen ?? screens[0]));

        var area = screens[System.Math.Clamp(i, 0, screens.Length - 1)].Bounds;
        var prefixo = s.Source == "tela" ? "Tela inteira" : "Sem jogo aberto: a captura gravaria a tela inteira";
        // A monitor is named by the center of its bounds; a 1920×1080 screen at 0,0 gives 960,540.
        return (PreviewTarget.Monitor(area.X + area.Width / 2, area.Y + area.Height / 2), prefixo + " · " + ScreenText(i), "");
    }

    /// <summary>
    /// Runs on each timer tick and after each RefreshView, so it must return quickly when nothing
    /// changed.
    /// </summary>
    private void SyncPreview()
    {
        if (IsDisposed) return;

        // When hidden or with preview off, the source is released and the box gets a hint only
        // when preview is off.
        if (!Visible || !_svc.Settings.Preview)
        {
            if (_pv is not null) StopPreview();
            _pvBox.ClearFrame();
            _pvBox.Message = _svc.Settings.Preview ? "" : "Preview desligado. Ligue em \"Mostrar o preview\" para ver a imagem aqui.";
            _pvCaption.Text = "";
            return;
        }

        var (target, caption, empty) = ResolvePreview();
        _pvCaption.Text = caption;

        // Builds a key from the window handle or from the monitor center; an unchanged key with a
        // live source keeps the running preview.
        var key = target is null ? "nenhum" : target.IsWindow ? "w:" + target.Hwnd : "m:" + target.MonitorX + "," + target.MonitorY;
        if (key == _pvKey && _pv is not null) return; // mesma coisa, nada a refazer

        // Any earlier source is released before the new key is stored, because StopPreview empties
        // _pvKey.
        StopPreview();
        _pvKey = key;
        _pvBox.ClearFrame();

        if (target is null)
        {
            _pvBox.Message = empty;
            return;
        }

        _pvBox.Message = "Aguardando a imagem…";

        // A new source for every new target; the frame and error callbacks may arrive on another
        // thread, so both go through Ui.
        var src = PreviewFactory();
        _pv = src;
        src.Start(
            target,
            f =>
            {
                Ui(() =>
                {
                    // Se o alvo mudou depois do evento, deixa quieto: o proximo Tick monta o de certo.
                    if (!ReferenceEquals(_pv, src)) return;
                    _pvBox.Message = "";
                    _pvBox.SetFrame(f);
                });
            },
            msg => Ui(() => { if (ReferenceEquals(_pv, src)) { _pvBox.ClearFrame(); _pvBox.Message = msg; } }),
            350);
    }

    /// <summary>
    /// Order matches the "Encoder de vídeo" chip labels; RefreshView looks the stored key up here
    /// to light a chip.
    /// </summary>
    private static readonly string[] EncoderKeys = { "auto", "nvenc", "amf", "qsv", "cpu" };

    /// <summary>
    /// Turns the engine's encoder string into a display label; an unknown string gives "", and
    /// UpdateStatus then leaves out the codec part.
    /// </summary>
    public static string EncoderName(string e) => e switch
    {
        "h264_nvenc" => "NVIDIA (NVENC)",
        "h264_amf" => "AMD (AMF)",
        "h264_qsv" => "Intel (Quick Sync)",
        "libx264" => "Processador (x264)",
        _ => "",
    };

    // --- atualização do painel ---

    private void UpdateStatus()
    {
        // Picks one state line in this order: installing, recorder missing, running, stopped with
        // an error, and otherwise off.
        var engine = _svc.Engine;
        var s = _svc.Settings;
        var ff = _svc.FfmpegInstalled;
        var dot = "●  ";

        if (_svc.Installing)
        {
            _statusLabel.Text = dot + "Baixando o gravador";
            _statusLabel.ForeColor = Theme.StatusRunning;
            _detailLabel.Text = "Isso acontece só na primeira vez. O arquivo é conferido antes de ser instalado.";
        }
        else if (!ff)
        {
            _statusLabel.Text = dot + "Gravador não instalado";
            _statusLabel.ForeColor = Theme.StatusWarning;
            // The byte count is divided by a million and rounded, so the text shows 115 MB.
            _detailLabel.Text = "Para gravar, o SuperPack usa o FFmpeg. Baixe uma vez (" + (int)System.Math.Round(114_768_076 / 1_000_000.0) + " MB): fica guardado e a partir daí funciona sem internet.";
        }
        else if (engine.State == ClipState.Running)
        {
            _statusLabel.Text = dot + (engine.Recording ? "Gravando" : "Captura ligada");
            _statusLabel.ForeColor = engine.Recording ? Color.FromArgb(255, 110, 100) : Theme.StatusOk;
            // A non-zero window handle on the target names the game; anything else is reported as
            // the whole screen.
            var fonte = (engine.Target?.Hwnd ?? 0) != 0 ? engine.Target!.Name : "Tela inteira";
            // The source height is capped by MaxHeight: a 1440 source with MaxHeight 1080 shows
            // 1080; without a source height it shows MaxHeight, or 1080 for "Original".
            var altura = engine.Target?.SourceHeight > 0
                ? System.Math.Min(engine.Target.SourceHeight, s.MaxHeight > 0 ? s.MaxHeight : int.MaxValue)
                : (s.MaxHeight > 0 ? s.MaxHeight : 1080);
            var codec = EncoderName(engine.Encoder);
            // Height and fps are joined as in "1080p60", and the codec part is left out when
            // EncoderName gave no label.
            _detailLabel.Text = fonte + "  ·  " + (codec.Length > 0 ? codec + "  ·  " : "") + altura + "p" + s.Fps + "  ·  guardando os últimos " + ClipService.FormatSeconds(s.ClipSeconds);
        }
        else if (engine.State == ClipState.Stopped)
        {
            _statusLabel.Text = dot + "A captura parou";
            _statusLabel.ForeColor = Color.FromArgb(255, 110, 100);
            _detailLabel.Text = engine.LastError ?? "";
        }
        else
        {
            _statusLabel.Text = dot + "Captura desligada";
            _statusLabel.ForeColor = Theme.TextMuted;
            _detailLabel.Text = s.AutoWithGame
                ? "Liga sozinha quando um jogo abrir pelo Modo de Jogo. Ou ligue agora para capturar " + (s.Source == "tela" ? "a tela inteira." : "o jogo que estiver aberto, ou a tela inteira se não houver.")
                : "Ligue para capturar " + (s.Source == "tela" ? "a tela inteira." : "o jogo aberto, ou a tela inteira se não houver jogo.");
        }

        // A service message wins; otherwise the engine note is shown only while capture runs.
        var msg = _svc.Message ?? (engine.State == ClipState.Running ? engine.Note : null) ?? "";
        _noteLabel.Text = msg;
        // Error messages show red, other service messages the OK color, and engine notes the
        // warning color.
        _noteLabel.ForeColor = _svc.MessageIsError ? Color.FromArgb(255, 110, 100) : _svc.Message is not null ? Theme.StatusOk : Theme.StatusWarning;
        // The fraction is scaled and truncated, so 0.456 shows 45%.
        _installLabel.Text = _svc.Installing ? _svc.InstallStage + "  " + (int)(_svc.InstallFraction * 100) + "%" : "";

        _install.Visible = !ff && !_svc.Installing;
        _installLabel.Visible = _svc.Installing;

        // Capture buttons and hotkey boxes show only when the recorder is installed and no install
        // is running; the install button shows only when it is missing and not installing.
        var ready = ff && !_svc.Installing;
        _toggle.Visible = _save.Visible = _record.Visible = ready;
        _clipKey.Visible = _recordKey.Visible = _keyLabelClip.Visible = _keyLabelRecord.Visible = ready;

        _toggle.Text = engine.Running ? "Desligar captura" : "Ligar captura";
        _save.Text = "Salvar clipe  ·  " + HotKeyText.Format(s.ClipKey);
        _record.Text = engine.Recording ? "Parar gravação  ·  " + Elapsed(engine.RecordingSince) : "Gravar  ·  " + HotKeyText.Format(s.RecordKey);
        // Saving a clip needs a running buffer, so the button is disabled while capture is off.
        _save.Enabled = engine.Running;
        _record.Enabled = true; // gravar não depende de ter buffer: pode gravar do zero
        _toggle.FillColor = engine.Running ? Theme.Surface : Theme.Accent;
        _toggle.HoverColor = engine.Running ? Theme.SurfaceHover : Theme.AccentHover;
        _toggle.BorderColor = engine.Running ? Theme.Border : Theme.Accent;
        _toggle.ForeColor = engine.Running ? Theme.Text : Theme.OnAccent;
        // Invalidate repaints the toggle with its new colors.
        _toggle.Invalidate();
    }

    private static string Elapsed(DateTime? since)
    {
        // Without a start time the counter shows 00:00.
        if (since is null) return "00:00";
        var e = DateTime.UtcNow - since.Value;
        // Total minutes are not wrapped at 60, so 75 minutes and 5 seconds show as 75:05; the
        // start is compared with DateTime.UtcNow.
        return ((int)e.TotalMinutes).ToString("00") + ":" + e.Seconds.ToString("00");
    }

    // --- galeria ---

    public void LoadGallery()
    {
        // A call made while a load is running is dropped, not queued, so the earlier load's result
        // is what fills the rows.
        if (_loading) return;
        _loading = true;
        // The synchronous path runs when Async is off or before a handle exists, because
        // BeginInvoke needs a handle.
        if (!Async || !IsHandleCreated) { Fill(Collect()); _loading = false; return; }
        Task.Run(Collect).ContinueWith(t =>
        {
            try
            {
                // Fill runs on the UI thread through BeginInvoke; if the page is gone, or anything
                // here throws, only the busy flag is cleared.
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => { Fill(t.Result); _loading = false; }));
                else _loading = false;
            }
            catch { _loading = false; }
        });
    }

    private List<(ClipEntry Entry, Image? Thumb)> Collect()
    {
        var list = new List<(ClipEntry, Image?)>();
        try
        {
            // Only the first 30 entries, in the order the library lists them, are read.
            foreach (var entry in _svc.Library.List().Take(30))
            {
                // Duration and thumbnail path are computed only when the entry lacks them, which
                // is why this work runs off the UI thread.
                entry.Seconds ??= _svc.Library.Duration(entry.Path);
                entry.Thumb ??= _svc.Library.EnsureThumb(entry.Path);

                Image? img = null;
                if (entry.Thumb is not null)
                {
                    try
                    {
                        // The file is decoded and copied into a new Bitmap, so the stream can
                        // close; GDI+ otherwise needs the stream open for the image's lifetime.
                        using var fs = File.OpenRead(entry.Thumb);
                        using var raw = Image.FromStream(fs);
                        img = new Bitmap(raw);
                    }
                    catch { }
                }

                list.Add((entry, img));
            }
        }
        catch { /* pasta some ou aparece apagada no meio da leitura */ }
        return list;
    }

    private void Fill(List<(ClipEntry Entry, Image? Thumb)> items)
    {
        // Old rows are taken off the card and disposed before the new list replaces them.
        foreach (var r in _rows) { _cardGallery.Controls.Remove(r); r.Dispose(); }
        _rows.Clear();

        foreach (var (entry, thumb) in items)
        {
            var row = new ClipRow(entry) { Thumb = thumb, BackColor = Theme.Surface };
            row.OpenRequested += (_, _) => OpenPath(row.Entry.Path);
            // A path without a directory part opens an empty path.
            row.FolderRequested += (_, _) => OpenPath(Path.GetDirectoryName(row.Entry.Path) ?? "");
            row.DeleteRequested += (_, _) =>
            {
                // The list is reloaded only when the library reports the file deleted.
                if (_svc.Library.Delete(row.Entry.Path)) LoadGallery();
            };
            _rows.Add(row);
            _cardGallery.Controls.Add(row);
        }

        // The empty-state text shows only when no row was added.
        _galleryEmpty.Visible = _rows.Count == 0;
        DoLayout();
    }

    // --- janela pra escolher pasta ---

    private static string? DefaultFolderPicker(string current)
    {
        // Returns the chosen path on OK and null on any other result.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Pasta dos clipes e das gravações",
            SelectedPath = current,
            UseDescriptionForTitle = true,
        };
        return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
    }

    private static void DefaultOpen(string path)
    {
        // Shell execution opens a file or folder with its default handler; any failure is
        // swallowed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    // --- microfone ---

    // A posição dele dentro de _mics é o índice da combo menos um: índice 0 é sempre o padrão do
    // Windows, então um microfone que sumiu/voltou a aparecer depois do SuperPack abrir não bagunça nada.
    private void RefreshMicBox()
    {
        // The flag stops the SelectedIndexChanged handler from saving while the combo is rebuilt.
        _loadingMics = true;
        try
        {
            _micBox.Items.Clear();
            _micBox.Items.Add("Padrão do Windows");
            // The device list is queried only while the microphone is on; otherwise only the
            // Windows default entry remains.
            _mics = _svc.Settings.Mic ? ClipAudioDevices.Mics() : [];
            foreach (var (_, label) in _mics) _micBox.Items.Add(label);
            // A stored device that matches _mics[1] gives index 2; no match gives -1 + 1, which is
            // 0.
            var i = string.IsNullOrEmpty(_svc.Settings.MicDevice) ? 0 : _mics.FindIndex(m => m.Name == _svc.Settings.MicDevice) + 1;
            _micBox.SelectedIndex = System.Math.Max(0, i); // se o escolhido sumiu, cai no padrão mostrado pela combo
        }
        finally { _loadingMics = false; }
        _micBox.Enabled = _svc.Settings.Mic;
    }

    // --- helpers visuais ---

    private void Ui(Action a)
    {
        // Actions for a disposed page are skipped; BeginInvoke failures are swallowed, so a late
        // callback cannot throw.
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(a); } catch { } }
        else a();
    }

    private void OnServiceChanged()
    {
        // Ignores service changes arriving after disposal, when the controls are gone.
        if (IsDisposed) return;
        RefreshView();
    }

    private async Task OnToggleAsync()
    {
        // The engine's running state decides whether this click stops or starts capture.
        if (_svc.Engine.Running) await _svc.StopCaptureAsync();
        else await _svc.StartCaptureAsync();
        Ui(RefreshView);
    }

    /// <summary>
    /// Every card shares the same radius, surface color and border.
    /// </summary>
    private static RoundedPanel Card() => new() { Radius = 18, BackColor = Theme.Surface, BorderColor = Theme.Border };

    private Label L(Control parent, string text, Font font, Color color, string? name = null)
    {
        // AutoSize is off, so DoLayout gives each label its size; the optional name is used for
        // lookups such as "settingsTitle".
        var l = new Label
        {
            Text = text,
            AutoSize = false,
            ForeColor = color,
            Font = font,
            BackColor = Theme.Surface,
            Name = name ?? "",
            AutoEllipsis = false,
        };
        parent.Controls.Add(l);
        return l;
    }

    private ModernButton Btn(Control parent, string text, int w, bool primary, string name)
    {
        // Primary buttons use accent colors and the rest use surface colors; the height is always
        // 42 and the width comes from the caller.
        var b = new ModernButton
        {
            Text = text,
            Name = name,
            Radius = 10,
            Size = new Size(w, 42),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5F, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.Surface,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
            BackColor = Theme.Surface,
        };
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Adds a heading and one chip per label to the settings card, registers the group for ChipsOf
    /// and DoLayout, and files the heading under the first chip.
    /// </summary>
    private void Group(string name, string[] labels, Action<int> on)
    {
        var head = L(_cardSettings, name, new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.Text);
        var chips = new Chip[labels.Length];
        for (var i = 0; i < labels.Length; i++)
        {
            var idx = i;
            // Chip names are "chip-" plus group name and label, so each chip can be found by name.
            var c = new Chip(labels[i]) { Name = "chip-" + name + "-" + labels[i], BackColor = Theme.Surface };
            c.Click += (_, _) =>
            {
                // The clicked chip is lit at once, before the save and the RefreshView that follows
                // it.
                foreach (var o in chips) o.On = ReferenceEquals(o, c);
                on(idx);
            };
            chips[i] = c;
            _cardSettings.Controls.Add(c);
        }
        _groups.Add((name, chips));
        _rowLabels[chips[0]] = head;
    }

    /// <summary>
    /// Builds a settings-card toggle named "toggle-" plus its title and passes every user change to
    /// the callback.
    /// </summary>
    private SettingToggle Toggle(string title, string desc, Action<bool> on)
    {
        var t = new SettingToggle
        {
            Title = title,
            Description = desc,
            WrapDescription = true,
            BackColor = Theme.Surface,
            Name = "toggle-" + title,
        };
        // Changes made by RefreshView while binding are ignored, so loading settings never saves them
        // again.
        t.CheckedChanged += (_, _) => { if (!_binding) on(t.Checked); };
        _cardSettings.Controls.Add(t);
        return t;
    }

    /// <summary>
    /// Files a heading for a settings row under its control; the control is added only when it has
    /// no parent yet, since L already added the folder label.
    /// </summary>
    private void Row(string label, Control control)
    {
        var l = L(_cardSettings, label, new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.Text);
        _rowLabels[control] = l;
        if (control.Parent is null) _cardSettings.Controls.Add(control);
    }

    /// <summary>
    /// The Windows theming call used by DarkScroll to give the scroll panel dark scrollbars.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    private static void DarkScroll(Control c)
    {
        // The theme needs a window handle, so it is applied once the handle is created; any
        // failure is swallowed.
        c.HandleCreated += (_, _) =>
        {
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
        };
    }

    // A tela escreve o ClipSettings inteiro, e tudo o que ela nao mostra (pasta, buffer,
    // preview ligado) voltaria pro padrao a cada escolha. Esta volta copia o atual e
    // troca so o pedaco que mudou.
    private ClipSettings Edit()
    {
        // Each of the 17 fields is copied by hand; a property added to ClipSettings but missing
        // here would fall back to its initial value on every change.
        var a = _svc.Settings;
        return new ClipSettings
        {
            OutputDir = a.OutputDir,
            ClipSeconds = a.ClipSeconds,
            Fps = a.Fps,
            Quality = a.Quality,
            MaxHeight = a.MaxHeight,
            Source = a.Source,
            GameAudio = a.GameAudio,
            MonitorIndex = a.MonitorIndex,
            Preview = a.Preview,
            Mic = a.Mic,
            MicDevice = a.MicDevice,
            ClipKey = a.ClipKey,
            RecordKey = a.RecordKey,
            AutoWithGame = a.AutoWithGame,
            Toast = a.Toast,
            Sound = a.Sound,
            Encoder = a.Encoder,
        };
    }

    private void Save(ClipSettings s)
    {
        // Blocks a save loop: RefreshView sets controls, which raise events that would call Save
        // again.
        if (_binding) return;
        // After Apply the view is refreshed, so every control shows the settings that were just
        // applied.
        _svc.Apply(s);
        RefreshView();
    }

    // --- layout ---

    private void DoLayout()
    {
        // Layout never goes below 760 px wide; a 1000 px viewport gives canvasW 936 and a card
        // content width of 888.
        var viewport = _scroll.ClientSize;
        var w = System.Math.Max(viewport.Width, 760);
        var canvasW = w - Margin * 2;

        // O título e a descrição ficam escondidos; o cartão de status ocupa o topo.
        _title.Visible = false;
        _title.Location = new Point(Margin, Gap);
        _sub.SetBounds(Margin, _title.Bottom + 2, System.Math.Min(760, canvasW), 40);
        _sub.Visible = false;

        var cw = canvasW - Pad * 2;
        var cy = Pad;
        _statusLabel.SetBounds(Pad, cy, cw, 32);
        cy += 34;
        _detailLabel.SetBounds(Pad, cy, cw, 38);
        cy += 46;
        var x = Pad;
        // Only one button row is laid out: the install button, the three capture buttons, or the
        // install progress line.
        if (_install.Visible)
        {
            _install.Location = new Point(Pad, cy);
            cy += 52;
        }
        else if (_toggle.Visible)
        {
            // When the three buttons do not fit, save and record share what is left: with cw 700,
            // 190 + 250 + 250 + 24 exceeds 700, so each becomes (700 - 190 - 24) / 2 = 243.
            if (_toggle.Width + _save.Width + _record.Width + Pad > cw)
                _record.Width = _save.Width = (cw - _toggle.Width - Pad) / 2;
            _toggle.Location = new Point(x, cy);
            x += _toggle.Width + 12;
            _save.Location = new Point(x, cy);
            x += _save.Width + 12;
            _record.Location = new Point(x, cy);
            cy += 52;
        }
        else if (_installLabel.Visible)
        {
            _installLabel.SetBounds(Pad, cy, cw, 24);
            cy += 32;
        }

        if (_clipKey.Visible)
        {
            _keyLabelClip.SetBounds(Pad, cy + 7, 96, 24);
            // The hotkey labels and boxes use fixed x positions, not positions computed from the
            // card width.
            _clipKey.SetBounds(124, cy, 190, 36);
            _keyLabelRecord.SetBounds(338, cy + 7, 112, 24);
            _recordKey.SetBounds(454, cy, 190, 36);
            cy += 44;
            // An empty hotkey warning takes no height and adds no spacing.
            var noteH = _keyProblem.Text.Length == 0 ? 0 : 22;
            _keyProblem.SetBounds(Pad, cy, cw, noteH);
            cy += noteH + (noteH > 0 ? 4 : 0);
        }

        // The note is measured with word wrap at the card width, so long messages get a taller
        // line, never lower than 22 px.
        var noteHH = _noteLabel.Text.Length == 0
            ? 0
            : System.Math.Max(22, TextRenderer.MeasureText(_noteLabel.Text, _noteLabel.Font, new Size(cw, 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 4);
        _noteLabel.SetBounds(Pad, cy, cw, noteHH);
        cy += noteHH + (noteHH > 0 ? 6 : 0);

        // The status card's height is the running y plus the bottom padding, less 8.
        _cardStatus.SetBounds(Margin, 24, canvasW, cy + Pad - 8);

        var py = Pad;
        _pvTitle.SetBounds(Pad, py, cw, 30);
        py += 38;
        _pvToggle.SetBounds(12, py, cw + Pad, 64);
        py += 68;
        if (_pvMonitorLabel.Visible)
        {
            _pvMonitorLabel.SetBounds(Pad, py + 3, 120, 24);
            var chipX = Pad + 128;
            foreach (var c in _monitorChips)
            {
                // A chip wraps to a new line only when it would pass the right edge and is not
                // first on its line, so a too-wide chip still gets placed.
                if (chipX + c.Width > canvasW - Pad && chipX > Pad + 128) { chipX = Pad + 128; py += 34; }
                c.Location = new Point(chipX, py);
                chipX += c.Width + 8;
            }
            py += 44;
        }
        var boxW = System.Math.Min(cw, 640);
        // The preview box keeps 16:9 and is at most 640 wide, so it is at most 360 high.
        _pvBox.SetBounds(Pad, py, boxW, boxW * 9 / 16);
        py += _pvBox.Height + 8;
        _pvCaption.SetBounds(Pad, py, cw, 22);
        py += 28;
        // Each card starts Gap below the bottom of the one above, so the heights found here push
        // the later cards down.
        _cardPreview.SetBounds(Margin, _cardStatus.Bottom + Gap, canvasW, py + Pad - 12);

        var sy = Pad;
        // First throws if the settings title label is missing, so the name given in the
        // constructor must stay "settingsTitle".
        var settingsTitle = _cardSettings.Controls.OfType<Label>().First(l => l.Name == "settingsTitle");
        settingsTitle.SetBounds(Pad, sy, cw, 30);
        sy += 42;

        const int labelW = 200;
        foreach (var (name, chips) in _groups)
        {
            var head = _rowLabels[chips[0]];
            head.SetBounds(Pad, sy + 3, labelW, 24);
            var cx2 = Pad + labelW + 8;
            foreach (var c in chips)
            {
                if (cx2 + c.Width > canvasW - Pad && cx2 > Pad + labelW + 8)
                {
                    cx2 = Pad + labelW + 8;
                    sy += 34;
                }
                c.Location = new Point(cx2, sy);
                cx2 += c.Width + 8;
            }
            sy += 36;
            // The buffer hint sits right under the "Quanto guardar" chips, indented to the chip
            // column.
            if (name == "Quanto guardar")
            {
                _bufferHint.SetBounds(Pad + labelW + 8, sy - 2, cw - labelW - 8, 22);
                sy += 26;
            }
            sy += 6;

            // The toggles, microphone combo and folder row are placed after the "O que capturar"
            // group, so they show between it and the encoder group.
            if (name == "O que capturar")
            {
                _gameAudio.SetBounds(Pad, sy, cw, 64);
                sy += 68;
                _mic.SetBounds(Pad, sy, cw, 64);
                sy += 66;
                // The "Microfone usado" heading is made on the first layout and stored in
                // _rowLabels, so later layouts reuse it.
                _rowLabels.TryGetValue(_micBox, out var micHead);
                _micBox.SetBounds(Pad + labelW + 8, sy, System.Math.Min(420, cw - labelW - 8), 30);
                if (micHead is null) { micHead = L(_cardSettings, "Microfone usado", new Font(Theme.Family, 9.5F, FontStyle.Bold), Theme.Text); _rowLabels[_micBox] = micHead; }
                micHead.SetBounds(Pad, sy + 3, labelW, 24);
                sy += 44;
                _auto.SetBounds(Pad, sy, cw, 64);
                sy += 68;
                _toast.SetBounds(Pad, sy, cw, 64);
                sy += 68;
                _sound.SetBounds(Pad, sy, cw, 64);
                sy += 72;
                // The folder heading was stored by Row in the constructor; the folder label gets
                // 260 px less width, at least 100, to leave room for the two buttons.
                _rowLabels[_folderLabel].SetBounds(Pad, sy + 6, labelW, 24);
                _folderLabel.SetBounds(Pad + labelW + 8, sy + 6, System.Math.Max(100, cw - labelW - 8 - 260), 24);
                // Both folder buttons are aligned to the right edge of the card, with 8 px between
                // them.
                _folderPick.Location = new Point(canvasW - Pad - 120 - 8 - 120, sy);
                _folderOpen.Location = new Point(canvasW - Pad - 120, sy);
                sy += 56;
            }
        }
        _cardSettings.SetBounds(Margin, _cardPreview.Bottom + Gap, canvasW, sy + Pad - 12);

        var gy = Pad;
        _galleryTitle.SetBounds(Pad, gy, cw, 30);
        gy += 42;
        if (_rows.Count == 0)
        {
            _galleryEmpty.SetBounds(Pad, gy, cw, 44);
            gy += 52;
        }
        // Each gallery row is 96 px high with 10 px between rows.
        foreach (var r in _rows)
        {
            r.SetBounds(Pad, gy, cw, 96);
            gy += 106;
        }
        _cardGallery.SetBounds(Margin, _cardSettings.Bottom + Gap, canvasW, gy + Pad - 12);

        // The canvas is sized to the gallery card's bottom plus padding, and that height becomes
        // the scroll range.
        var totalH = _cardGallery.Bottom + Pad;
        _canvas.SetBounds(_canvas.Left, _canvas.Top, w, totalH);
        ScrollExtent.Set(_scroll, totalH);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and the gallery rows are disposed along with the page.
            _tick.Dispose();
            foreach (var r in _rows) r.Dispose();
        }
        base.Dispose(disposing);
    }
}
