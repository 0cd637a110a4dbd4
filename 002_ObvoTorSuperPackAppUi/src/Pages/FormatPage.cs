/*
 * Drives a no-USB Windows reinstall as a sequence of cards: pick and inspect an ISO, run a
 * read-only diagnosis, back up drivers, Wi-Fi and key, then hand everything to the kit's Setup
 * service to prepare, reboot, cancel, restore or clean up. The fields `_iso`, `_diagnosis`,
 * `_backup`, `_state` and `_helper` hold every result, and `RefreshState` repaints labels from
 * them rather than from label text. Each action first checks the shared `_busy` flag, sets it,
 * does its work through `Work`/`WorkV` and clears it before repainting, so only one operation runs
 * at a time. `RefreshButtons` derives every button's enabled state from those same fields.
 * `DoLayout` then recomputes every position and card height from the current texts.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.App.Ui.Style;
using ObvoTor.SuperPack.Core.Formatacao;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Reinstale o Windows a partir da propria HD, sem pen drive: a maquina prepara um instalador na partição
/// oculta NAO-APAGAR-SOLRITRA-SETUP, salva o equipamento dela e, enquanto tudo ainda pode ser desfeito, so o que ja
/// esta inteiro e revisado (ISO, diagnostico, backup). Formatar e instalar e decisao do instalador do Windows,
/// na tela dele, nunca daqui.
/// </summary>
public sealed class FormatPage : UserControl
{
    /// <summary>
    /// Left and right margin of each card inside the canvas, also added below the last card to get
    /// the canvas height.
    /// </summary>
    private const int Edge = 32;
    /// <summary>
    /// Left inset of titles, texts and buttons inside a card.
    /// </summary>
    private const int Pad = 28;

    /// <summary>
    /// Supplies the Inspector, Diagnostics, Backup, Setup and Restore services used by every
    /// action; fixed once in the constructor.
    /// </summary>
    private readonly FormatKit _kit;
    /// <summary>
    /// Result of the last ISO inspection; null until one is chosen, and it carries an Error instead
    /// of throwing when the file could not be read.
    /// </summary>
    private IsoInfo? _iso;
    /// <summary>
    /// Diagnosis computed from the current ISO and backup size; set back to null whenever either
    /// input changes, so preparing needs a fresh check.
    /// </summary>
    private FormatDiagnosis? _diagnosis;
    private BackupReport? _backup;
    /// <summary>
    /// Null means no preparation exists on the machine; otherwise its Stage ("ready" or
    /// "preparing") selects which prepare, reboot and cancel actions apply.
    /// </summary>
    private FormatState? _state;
    /// <summary>
    /// Result of the helper-partition search, used by the cleanup card; its Found, IsSystem, Marker
    /// and Removable flags pick the message and enable cleanup.
    /// </summary>
    private HelperVolume? _helper;
    /// <summary>
    /// Together with `_searchFailed` and `_searching`, decides which message the cleanup card shows
    /// when no helper partition was found.
    /// </summary>
    private bool _searched;
    private bool _searchFailed;
    private bool _searching;
    /// <summary>
    /// Set when `ReloadAsync` is called while another operation holds `_busy`; the running reload
    /// repeats itself once at the end.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Single gate shared by all actions: while true every entry point returns early and most
    /// buttons are disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// While true, the reboot button aborts the scheduled restart instead of scheduling a new one.
    /// </summary>
    private bool _rebootScheduled;
    /// <summary>
    /// Exists only while `PrepareAsync` runs; its presence keeps the cancel button enabled during
    /// the busy phase and renames it to stop-and-undo.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly Label _title;
    private readonly Label _intro;
    private readonly RoundedPanel _isoCard;
    private readonly RoundedPanel _diagCard;
    private readonly RoundedPanel _backupCard;
    private readonly RoundedPanel _prepCard;
    private readonly RoundedPanel _afterCard;
    private readonly RoundedPanel _restoreCard;
    private readonly Label _restoreTitle;
    private readonly Label _restoreSub;
    private readonly Label _restoreInfo;
    private readonly ModernButton _restoreDrivers;
    private readonly ModernButton _restoreWifi;
    private readonly ModernButton _restoreFind;
    /// <summary>
    /// Backup folder found for the restore card; null or zero file counts keep the matching restore
    /// button disabled.
    /// </summary>
    private RestoreFound? _restoreFound;
    private readonly Label _isoTitle;
    private readonly Label _isoSub;
    private readonly Label _isoInfo;
    private readonly Label _diagTitle;
    private readonly Label _diagSub;
    private readonly Label _diagSummary;
    private readonly Label _backupTitle;
    private readonly Label _backupSub;
    private readonly Label _backupStatus;
    private readonly Label _prepTitle;
    private readonly Label _prepSub;
    private readonly Label _prepStatus;
    private readonly Label _readyText;
    private readonly Label _afterTitle;
    private readonly Label _afterSub;
    private readonly Label _afterInfo;
    private readonly ModernButton _choose;
    private readonly ModernButton _sha;
    private readonly ModernButton _diagBtn;
    private readonly ModernButton _backupBtn;
    private readonly ModernButton _prepare;
    private readonly ModernButton _cancel;
    private readonly ModernButton _reboot;
    private readonly ModernButton _cleanup;
    private readonly ModernButton _research;
    private readonly SettingToggle _filesDone;
    private readonly ModernProgressBar _progress;

    /// <summary>
    /// `_canvas` holds every card and is resized by `DoLayout` to the full content height, so
    /// `_scroll` provides the scrolling.
    /// </summary>
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _canvas = new();
    /// <summary>
    /// One (icon, title, detail) label triple per diagnosis check, created by `RenderDiagnosis` and
    /// removed and disposed by `ClearRows`.
    /// </summary>
    private readonly List<(Label, Label, Label)> _rows = new();

    /// <summary>Cria a tela de formatacao sem pen drive. Fabrica e captura de arquivo podem ser trocadas em teste.</summary>
    public FormatPage(FormatKit? kit = null)
    {
        // A kit passed in takes priority; otherwise the static factory supplies it, so replacing
        // the factory changes every page created afterwards.
        _kit = kit ?? KitFactory();
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        _scroll.BackColor = Theme.Background;
        // Only registers a HandleCreated hook; the theme is applied when the scroll panel gets its
        // window handle.
        DarkScrollbar(_scroll);
        _canvas.BackColor = Theme.Background;
        _scroll.Controls.Add(_canvas);
        Controls.Add(_scroll);

        // Created and added, but `DoLayout` keeps it hidden; only its position is used to place
        // the intro label.
        _title = new Label { Text = "Formatar sem pen drive", AutoSize = true, ForeColor = Theme.Text, Font = new Font(Theme.Family, 20, FontStyle.Bold), BackColor = Theme.Background };
        _intro = new Label
        {
            Text = "Prepara este PC para formatar e instalar o Windows sem precisar de pen drive: o SuperPack separa um pedaço do disco, coloca nele o instalador de uma ISO que você escolher e faz o PC abrir esse instalador no próximo reinício. Quem formata é o instalador do Windows, na tela dele, e só se você mandar. Até reiniciar, tudo pode ser desfeito.",
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5f), BackColor = Theme.Background,
        };
        _canvas.Controls.AddRange(new Control[] { _title, _intro });
        // Cabecalho e introducao ficam ocultos: os cards comecam encostados no topo.
        _intro.Text = "";
        _intro.Visible = false;

        // Every card follows the same pattern: title at y 20, subtitle at y 48, and labels created
        // with y 0 whose final position is set by `DoLayout`.
        _isoCard = Card();
        _isoTitle = Lbl("1. Escolha a ISO do Windows", Pad, 20, 500, 24, SemiBold(12), Theme.Text);
        _isoSub = Lbl("Uma ISO de instalação do Windows 10 ou 11 que já esteja neste PC (oficial ou a sua). O SuperPack só lê a ISO para conferir o que tem dentro.", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _choose = Button("Escolher ISO…", "choose", 170, true);
        // Handlers await the actions directly; each action checks `_busy` itself, so a click
        // during another operation is ignored.
        _choose.Click += async (_, _) => await ChooseIsoAsync();
        _sha = Button("Calcular SHA-256", "sha", 180, false);
        _sha.Click += async (_, _) => await ShaAsync();
        _isoInfo = Lbl("Nenhuma ISO escolhida.", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _isoCard.Controls.AddRange(new Control[] { _isoTitle, _isoSub, _choose, _sha, _isoInfo });

        _diagCard = Card();
        _diagTitle = Lbl("2. Diagnóstico do PC", Pad, 20, 500, 24, SemiBold(12), Theme.Text);
        _diagSub = Lbl("Só leitura: o SuperPack olha o disco, o modo de boot, o BitLocker, a energia e o espaço. Nada é alterado.", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _diagBtn = Button("Verificar o PC", "diagnose", 170, false);
        _diagBtn.Click += async (_, _) => await DiagnoseAsync();
        _diagSummary = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 10, FontStyle.Bold), Theme.TextMuted);
        _diagCard.Controls.AddRange(new Control[] { _diagTitle, _diagSub, _diagBtn, _diagSummary });

        _backupCard = Card();
        _backupTitle = Lbl("3. Backup de segurança", Pad, 20, 500, 24, SemiBold(12), Theme.Text);
        _backupSub = Lbl("Salva os drivers do PC, as redes Wi-Fi e a chave do Windows. Essa pasta vai junto para a partição auxiliar, porque o C: pode ser apagado. Seus arquivos pessoais NÃO entram: copie Documentos, Fotos e Área de Trabalho para outro disco ou para a nuvem.", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _backupBtn = Button("Salvar drivers, Wi-Fi e chave", "backup", 260, false);
        _backupBtn.Click += async (_, _) => await BackupAsync();
        // Its Checked value is one of the conditions of `CanPrepare`, the user's own confirmation
        // that personal files are already off C:.
        _filesDone = new SettingToggle
        {
            Title = "Já copiei meus arquivos pessoais para fora do C:",
            Description = "Tudo o que está no C: pode ser apagado quando você formatar na tela do instalador.",
            WrapDescription = true, BackColor = Theme.Surface, Size = new Size(600, 74), Name = "files-done",
        };
        // Toggling only changes whether Prepare may be clicked, so a button refresh is enough and
        // no full repaint is done.
        _filesDone.CheckedChanged += (_, _) => RefreshButtons();
        _backupStatus = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _backupCard.Controls.AddRange(new Control[] { _backupTitle, _backupSub, _backupBtn, _filesDone, _backupStatus });

        _prepCard = Card();
        _prepTitle = Lbl("4. Preparar o instalador", Pad, 20, 500, 24, SemiBold(12), Theme.Text);
        _prepSub = Lbl("Reduz o C:, cria a partição SOLRITRA-SETUP, copia o instalador do Windows para ela e programa a abertura dele no próximo reinício. Nesta etapa nada é apagado, e o botão Cancelar desfaz tudo.", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _prepare = Button("Preparar o instalador", "prepare", 230, true);
        _prepare.Click += async (_, _) => await PrepareAsync();
        _cancel = Button("Cancelar a preparação", "cancel", 230, false);
        _cancel.Click += async (_, _) => await CancelAsync();
        // The same button also cancels a scheduled reboot; `RefreshButtons` switches its text
        // according to `_rebootScheduled`.
        _reboot = Button("Reiniciar e abrir o instalador", "reboot", 280, true);
        _reboot.Click += async (_, _) => await RebootAsync();
        // Hidden until `PrepareAsync` shows it; `DoLayout` reserves vertical space for it only
        // while it is visible.
        _progress = new ModernProgressBar { TrackColor = Theme.Background, ProgressColor = Theme.Accent, Height = 10, Visible = false };
        _prepStatus = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        // Shows the installer instructions and disk map; visible only when the state stage is
        // "ready".
        _readyText = Lbl("", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.Text);
        _readyText.Visible = false;
        _prepCard.Controls.AddRange(new Control[] { _prepTitle, _prepSub, _prepare, _cancel, _reboot, _progress, _prepStatus, _readyText });

        _afterCard = Card();
        _afterTitle = Lbl("Depois da instalação", Pad, 20, 500, 24, SemiBold(12), Theme.Text);
        _afterSub = Lbl("Depois de instalar o Windows, a partição SOLRITRA-SETUP continua ocupando espaço. Aqui você apaga ela e devolve o espaço ao C:. Se ainda precisar dos drivers ou das redes Wi-Fi salvos, use o passo 5 ou copie a pasta SOLRITRA-Backup dela antes.", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _cleanup = Button("Remover a partição SOLRITRA-SETUP", "cleanup", 300, false);
        _cleanup.Click += async (_, _) => await CleanupAsync();
        _research = Button("Procurar de novo", "research", 170, false);
        // Reuses the full reload, which searches for the helper partition, reloads the disk map
        // and searches for the restore folder again.
        _research.Click += async (_, _) => await ReloadAsync();
        _afterInfo = Lbl("Procurando a partição SOLRITRA-SETUP…", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _afterCard.Controls.AddRange(new Control[] { _afterTitle, _afterSub, _cleanup, _research, _afterInfo });

        _restoreCard = Card();
        _restoreTitle = Lbl("5. Voltar os drivers e o Wi-Fi", Pad, 20, 500, 24, SemiBold(12), Theme.Text);
        _restoreSub = Lbl("Só para depois de instalar o Windows novo. O SuperPack acha a pasta SOLRITRA-Backup (na partição NAO-APAGAR-SOLRITRA-SETUP) e devolve o que ela guardou: instala os drivers salvos e recoloca as redes Wi-Fi com as senhas. Só adiciona: não apaga nada.", Pad, 48, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _restoreDrivers = Button("Instalar os drivers salvos", "restore-drivers", 250, false);
        _restoreDrivers.Click += async (_, _) => await InstallDriversAsync();
        _restoreWifi = Button("Voltar as redes Wi-Fi", "restore-wifi", 220, false);
        _restoreWifi.Click += async (_, _) => await RestoreWifiAsync();
        _restoreFind = Button("Procurar a pasta de novo", "restore-find", 220, false);
        _restoreFind.Click += async (_, _) => await FindRestoreButtonAsync();
        _restoreInfo = Lbl("Procurando a pasta SOLRITRA-Backup…", Pad, 0, 700, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
        _restoreCard.Controls.AddRange(new Control[] { _restoreTitle, _restoreSub, _restoreDrivers, _restoreWifi, _restoreFind, _restoreInfo });

        // This order only sets z-order; the vertical order on screen, with the restore card above
        // the after-install card, comes from `DoLayout`.
        _canvas.Controls.AddRange(new Control[] { _isoCard, _diagCard, _backupCard, _prepCard, _restoreCard, _afterCard });

        // Both the page and the scroll panel trigger a relayout, because card widths follow the
        // scroll panel's client width.
        Resize += (_, _) => DoLayout();
        _scroll.Resize += (_, _) => DoLayout();
        // Reloads every time the page becomes visible; if an operation is running, `ReloadAsync`
        // just marks a pending reload.
        VisibleChanged += async (_, _) => { if (Visible && AutoLoad) await ReloadAsync(); };
        // Covers a page that is already visible when its handle is created; the `!_searched` and
        // `!_busy` guards avoid repeating a finished search or queuing a second one.
        HandleCreated += async (_, _) => { if (Visible && AutoLoad && !_searched && !_busy) await ReloadAsync(); };
        // Paints the empty initial state (no ISO, no diagnosis) before any search has run.
        RefreshState();
        DoLayout();
    }

    /// <summary>Estado do aparelho na preparacao; trocavel em teste para nunca tocar a raiz, o disco ou a BCD.</summary>
    public static Func<FormatKit> KitFactory = () => FormatKit.Real();

    /// <summary>Captura o arquivo da ISO. Trocavel em teste: a janela do Windows nunca abre em build automatizado.</summary>
    public static Func<string?> PickIsoAction = DefaultPickIso;

    /// <summary>Pode ler o PC ao aparecer e ao reabrir a janela. Desligado em teste.</summary>
    public static bool AutoLoad = true;

    /// <summary>Roda a leitura e a preparacao em segundo plano. Desligado em teste, em que tudo roda na propria
    /// thread da tela; em producao nada disso bloqueia a tela.</summary>
    public static bool Async = true;

    /// <summary>
    /// With Async off, `f` runs right here and any exception escapes before a Task exists; callers
    /// await inside try blocks, so their catch handles it either way.
    /// </summary>
    private static Task<T> Work<T>(Func<T> f) => Async ? Task.Run(f) : Task.FromResult(f());
    /// <summary>
    /// Same switch as `Work` for actions without a result, used by `ReloadAsync` to read both state
    /// and helper in one background step.
    /// </summary>
    private static Task WorkV(Action a) { if (Async) return Task.Run(a); a(); return Task.CompletedTask; }
    /// <summary>
    /// `Progress&lt;T&gt;` captures the synchronization context at creation, so when created on the
    /// UI thread its callbacks that touch labels run there; `InlineProgress` calls the callback
    /// directly on the reporting thread.
    /// </summary>
    private static IProgress<T> Prog<T>(Action<T> a) => Async ? new Progress<T>(a) : new InlineProgress<T>(a);

    /// <summary>
    /// All message boxes go through `AppDialog` with this page as owner.
    /// </summary>
    private DialogResult Show(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def) => AppDialog.Show(this, text, title, buttons, icon, def);

    private static string? DefaultPickIso()
    {
        // `CheckFileExists` makes the dialog reject paths that do not exist; cancelling returns
        // null, which `ChooseIsoAsync` ignores.
        using var dialog = new OpenFileDialog { Title = "Escolha a ISO do Windows", Filter = "Imagem ISO (*.iso)|*.iso", CheckFileExists = true };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Synchronous `IProgress&lt;T&gt;` used when Async is off: each Report runs the callback at
    /// once on the caller's thread.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> a) : IProgress<T>
    {
        public void Report(T value) => a(value);
    }

    // --- Estado exposto --------------------------------------------------------

    public ModernButton ChooseButton => _choose;
    /// <summary>
    /// Read-only views of controls and state so outside code can drive the page and inspect what it
    /// shows.
    /// </summary>
    public ModernButton ShaButton => _sha;
    public ModernButton DiagnoseButton => _diagBtn;
    public ModernButton BackupButton => _backupBtn;
    public ModernButton PrepareButton => _prepare;
    public ModernButton CancelButton => _cancel;
    public ModernButton RebootButton => _reboot;
    public ModernButton CleanupButton => _cleanup;
    public ModernButton RestoreDriversButton => _restoreDrivers;
    public ModernButton RestoreWifiButton => _restoreWifi;
    public ModernButton RestoreFindButton => _restoreFind;
    public RestoreFound? RestoreFoundBackup => _restoreFound;
    public string RestoreText => _restoreInfo.Text;
    public SettingToggle FilesDoneToggle => _filesDone;
    public bool Busy => _busy;
    public IsoInfo? Iso => _iso;
    public FormatDiagnosis? Diagnosis => _diagnosis;
    public BackupReport? Backup => _backup;
    public FormatState? State => _state;
    public HelperVolume? Helper => _helper;
    public string IsoText => _isoInfo.Text;
    public string DiagnosisSummary => _diagSummary.Text;
    /// <summary>
    /// Each row reads as icon, title and detail, for example "✔ Espaço livre — 40 GB" for a passing
    /// check.
    /// </summary>
    public IReadOnlyList<string> CheckRows => _rows.Select(r => r.Item1.Text + " " + r.Item2.Text + " — " + r.Item3.Text).ToList();
    public string BackupText => _backupStatus.Text;
    public string PrepareText => _prepStatus.Text;
    /// <summary>
    /// Returns "" while the instructions are hidden, even if the label still holds old text.
    /// </summary>
    public string ReadyText => _readyText.Visible ? _readyText.Text : "";
    public string AfterText => _afterInfo.Text;
    public int ProgressValue => _progress.Value;
    public bool ProgressVisible => _progress.Visible;

    // --- Acoes ---------------------------------------------------------------

    /// <summary>Le o estado do aparelho. Se outra leitura for pedida durante esta, repete ao terminar.</summary>
    public async Task ReloadAsync()
    {
        // Queues instead of running in parallel: the flag is consumed at the end of the reload
        // that is running now.
        if (_busy) { _reloadPending = true; return; }
        _busy = true;
        _searching = true;
        // Disables the buttons before the first await so no other action can start during the
        // search.
        RefreshButtons();
        // Set directly because this text appears only while searching; `RefreshState` in finally
        // replaces it with the final result.
        _afterInfo.Text = "Procurando a partição SOLRITRA-SETUP… (no primeiro uso depois de instalar o Windows pode levar até um minuto)"; _afterInfo.ForeColor = Theme.TextMuted; DoLayout();
        try
        {
            FormatState? st = null;
            HelperVolume? helper = null;
            // Both values are read on the worker into locals and assigned to fields only after the
            // await, back on the calling context.
            await WorkV(() => { var setup = _kit.Setup; st = setup.CurrentState; helper = setup.DetectHelper(); });
            // Clearing `_searchFailed` here lets a successful retry remove an earlier failure
            // message.
            _state = st; _helper = helper; _searched = true; _searchFailed = false;
            // Must follow the `_state` assignment, because `LoadMapAsync` builds the map only for
            // a state in the "ready" stage.
            await LoadMapAsync();
            // Runs while `_busy` is still true, so the `RefreshButtons` call inside it leaves the
            // restore buttons disabled until finally.
            await FindRestoreAsync();
        }
        catch { _searched = true; _searchFailed = true; }
        finally { _busy = false; _searching = false; RefreshState(); }
        // A reload requested during this one runs once more now; several requests in the meantime
        // collapse into one repeat.
        if (_reloadPending) { _reloadPending = false; await ReloadAsync(); }
    }

    /// <summary>Escolhe a ISO pelo dialogo do Windows. Trocavel em teste, que nunca abre a janela do sistema.</summary>
    public async Task ChooseIsoAsync()
    {
        // Checked before opening the dialog, so no file picker appears while another operation
        // runs.
        if (_busy) return;
        var path = PickIsoAction();
        if (string.IsNullOrEmpty(path)) return;
        // An empty or null path (dialog cancelled) leaves the current ISO untouched.
        await LoadIsoAsync(path);
    }

    /// <summary>Le a ISO escolhida sem mandar nela. Arquivo que nao e do Windows vira aviso na tela.</summary>
    public async Task LoadIsoAsync(string path)
    {
        // Also reachable directly with a path, so it repeats the busy check.
        if (_busy) return;
        _busy = true; RefreshButtons();
        _isoInfo.Text = "Lendo a ISO… (pode levar alguns segundos)"; _isoInfo.ForeColor = Theme.TextMuted; DoLayout();
        // An inspection failure becomes an IsoInfo with Error set; the card then shows the error
        // instead of failing.
        try { _iso = await Work(() => _kit.Inspector.Inspect(path)); }
        catch (Exception error) { _iso = new IsoInfo { Path = path, Error = error.Message }; }
        // The diagnosis was computed with the previous ISO as input, so it is dropped and must be
        // run again before Prepare is enabled.
        _diagnosis = null; ClearRows(); _diagSummary.Text = "";
        _busy = false; RefreshState();
    }

    /// <summary>
    /// Builds the ISO card text from `_iso` alone: name, family, architecture, version, size,
    /// editions and, when computed, the SHA-256.
    /// </summary>
    private string DescribeIso()
    {
        if (_iso is null) return "Nenhuma ISO escolhida.";
        // For an unusable file it shows the name plus the inspection error, or a generic line when
        // Error is empty.
        if (!_iso.IsWindowsSetup) return $"{_iso.FileName}\n{(_iso.Error.Length > 0 ? _iso.Error : "Essa ISO não serve.")}";
        // Lists at most six distinct edition names and adds "…" when there are more; with 8
        // entries holding 7 distinct names the line reads "8 edições: " plus six names and "…",
        // because the count uses all entries.
        var editions = string.Join(", ", _iso.Editions.Select(edition => edition.Name).Distinct().Take(6))
                       + (_iso.Editions.Select(edition => edition.Name).Distinct().Count() > 6 ? "…" : "");
        // Architecture and version segments are left out when empty, and the SHA-256 line appears
        // only after `ShaAsync` has filled it.
        return $"{_iso.FileName}\n{_iso.Family}{(_iso.Arch.Length > 0 ? " " + _iso.Arch : "")}{(_iso.Version.Length > 0 ? "  ·  versão " + _iso.Version : "")}  ·  {Gb(_iso.FileBytes)}\n"
               + $"{_iso.Editions.Count}{(_iso.Editions.Count == 1 ? " edição: " : " edições: ")}{editions}"
               + (_iso.Sha256.Length > 0 ? "\nSHA-256: " + _iso.Sha256 : "");
    }

    /// <summary>Calcula o SHA-256 da ISO, com o andamento na propria tela. Demora minutos em ISO grande.</summary>
    public async Task ShaAsync()
    {
        // Hashing is offered only for an ISO that was recognized as Windows setup.
        if (_busy || _iso is null || !_iso.IsWindowsSetup) return;
        _busy = true; RefreshButtons();
        // Captured before going to the worker so the background step does not read `_iso` again.
        var path = _iso.Path;
        // The fraction becomes a percentage by truncation: 0.999 shows 99%, and 100% appears only
        // at exactly 1.0.
        var progress = Prog<double>(f => { _isoInfo.Text = DescribeIso() + $"\nCalculando o SHA-256… {(int)(f * 100)}%"; DoLayout(); });
        try
        {
            var sha = await Work(() => IsoInspector.ComputeSha256(path, f => progress.Report(f)));
            // Stored on the same IsoInfo object, so `RefreshState` in finally shows the hash
            // through `DescribeIso`.
            _iso.Sha256 = sha;
        }
        catch (Exception error) { _isoInfo.Text = DescribeIso() + $"\nNão consegui calcular o SHA-256: {error.Message}"; }
        finally { _busy = false; RefreshState(); }
    }

    /// <summary>Roda o diagnostico do aparelho e mostra achado a achado. Nada e alterado.</summary>
    public async Task DiagnoseAsync()
    {
        if (_busy) return;
        _busy = true; RefreshButtons();
        _diagSummary.Text = "Verificando o PC… (alguns segundos)"; _diagSummary.ForeColor = Theme.TextMuted; DoLayout();
        FormatDiagnosis diag;
        // The backup size goes into the diagnosis (0 when no backup exists), which is why
        // `BackupAsync` clears the diagnosis afterwards.
        try { diag = await Work(() => _kit.Diagnostics.Run(_iso, _backup?.Bytes ?? 0)); }
        catch (Exception error) { diag = new FormatDiagnosis { Checks = { new FormatCheck("facts", CheckLevel.Block, "Erro ao verificar o PC", error.Message) } }; }
        _diagnosis = diag;
        _busy = false; RefreshState();
    }

    /// <summary>
    /// Removes the row labels from the card and disposes them, because `RenderDiagnosis` creates
    /// new ones on every repaint.
    /// </summary>
    private void ClearRows()
    {
        foreach (var (i, t, d) in _rows)
            foreach (var control in new Label[] { i, t, d }) { _diagCard.Controls.Remove(control); control.Dispose(); }
        _rows.Clear();
    }

    /// <summary>
    /// Rebuilds all check rows from `_diagnosis` on each `RefreshState` call; a null diagnosis
    /// leaves the card with no rows and an empty summary.
    /// </summary>
    private void RenderDiagnosis()
    {
        ClearRows();
        if (_diagnosis is null) { _diagSummary.Text = ""; return; }
        _diagSummary.Text = _diagnosis.Summary;
        // Warning colour when the diagnosis blocks or has any warning; OK colour only when it can
        // continue with zero warnings.
        _diagSummary.ForeColor = !_diagnosis.CanContinue ? Theme.StatusWarning : _diagnosis.Warnings > 0 ? Theme.StatusWarning : Theme.StatusOk;
        foreach (var check in _diagnosis.Checks)
        {
            // Block gets a cross and Warn a warning sign; every other level, Info included, gets a
            // check mark.
            var mark = check.Level switch { CheckLevel.Block => "✖", CheckLevel.Warn => "⚠", _ => "✔" };
            // Info checks keep the check mark but use the muted colour, so they differ from
            // passing checks only by colour.
            var color = check.Level switch { CheckLevel.Block => Color.FromArgb(255, 120, 110), CheckLevel.Warn => Theme.StatusWarning, CheckLevel.Info => Theme.TextMuted, _ => Theme.StatusOk };
            // Sizes here are placeholders; `DoLayout` sets final bounds and measures each detail's
            // height.
            var icon = Lbl(mark, 0, 0, 26, 24, new Font("Segoe UI Symbol", 11, FontStyle.Bold), color);
            icon.TextAlign = ContentAlignment.TopCenter;
            // The title takes the row colour only for blocking checks, making them stand out from
            // the rest.
            var title = Lbl(check.Title, 0, 0, 100, 24, SemiBold(10.5f), check.Level == CheckLevel.Block ? color : Theme.Text);
            var detail = Lbl(check.Detail, 0, 0, 100, 20, new Font(Theme.Family, 9.5f), Theme.TextMuted);
            _rows.Add((icon, title, detail));
            _diagCard.Controls.AddRange(new Control[] { icon, title, detail });
        }
    }

    /// <summary>Copia os drivers do sistema, as redes Wi-Fi e a chave do Windows para a pasta do backup.</summary>
    public async Task BackupAsync()
    {
        // No new backup once a preparation exists, because the prepared partition already received
        // the backup folder chosen at preparation time.
        if (_busy || _state is not null) return;
        _busy = true; RefreshButtons();
        _backupStatus.Text = "Salvando… (os drivers levam alguns minutos)"; _backupStatus.ForeColor = Theme.TextMuted; DoLayout();
        // Status lines reported by the backup service replace the status label text as they
        // arrive.
        var say = Prog<string>(t => { _backupStatus.Text = t; DoLayout(); });
        // The diagnosis took the old backup size as input, so it is cleared and has to be run
        // again.
        try { _backup = await Work(() => _kit.Backup.Run(t => say.Report(t))); _diagnosis = null; }
        catch (Exception error) { _backup = null; _backupStatus.Text = $"Não consegui fazer o backup: {error.Message}"; }
        finally { _busy = false; RefreshState(); }
    }

    /// <summary>Confirma com a palavra PREPARAR e entrega tudo ao servico, que faz a parte mexedora e desfaz em falha.</summary>
    public async Task PrepareAsync()
    {
        // `CanPrepare` requires a Windows setup ISO, a diagnosis that can continue, the
        // personal-files toggle checked and no existing preparation.
        if (_busy || !CanPrepare) return;
        // The same size calculation the diagnosis uses, so the number in the confirmation matches
        // the space that was checked.
        var need = FormatDiagnostics.RequiredBytes(_iso, _backup?.Bytes ?? 0);
        // The summary warns separately when no backup was made, but that case still allows
        // continuing.
        var resumo = $"O SuperPack vai:\n\n• reduzir o C: em {Gb(need)};\n• criar a partição NAO-APAGAR-SOLRITRA-SETUP e copiar para ela o instalador de {_iso!.FileName};\n• programar o PC para abrir esse instalador no próximo reinício.\n\n"
                     + "Nada é apagado agora. O C: só é formatado se você escolher isso na tela do instalador do Windows.\n"
                     + (_backup is null ? "\nATENÇÃO: você não fez o backup de drivers, Wi-Fi e chave (etapa 3).\n" : "")
                     + "\nContinuar?";
        // Defaults to No, so pressing Enter does not start the preparation.
        if (Show(resumo, "Preparar o instalador", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var typed = PromptDialog.Ask(this, "Confirmar", "Para confirmar, digite PREPARAR.", "");
        // Comparison trims and ignores case: " preparar " is accepted, while a closed prompt
        // (null) or any other word only shows a not-confirmed status.
        if (!string.Equals(typed?.Trim(), "PREPARAR", StringComparison.OrdinalIgnoreCase))
        {
            _prepStatus.Text = "Preparação não confirmada."; _prepStatus.ForeColor = Theme.TextMuted; DoLayout();
            return;
        }

        // The token source is created before `RefreshButtons` so the cancel button stays enabled
        // and reads as stop-and-undo during the work.
        _busy = true; _cts = new CancellationTokenSource(); RefreshButtons();
        _progress.Visible = true; _progress.Value = 0;
        _prepStatus.ForeColor = Theme.TextMuted;
        var progress = Prog<SetupProgress>(p =>
        {
            _prepStatus.Text = $"Etapa {p.Step} de {p.Total}: {p.Text}";
            // Overall percent from step and fraction: step 2 of 4 at fraction 0.5 gives ((2 − 1) +
            // 0.5) / 4 × 100 = 37.5, which rounds to 38; the fraction is clamped to 0..1 first.
            _progress.Value = (int)Math.Round(((p.Step - 1) + Math.Clamp(p.Fraction, 0.0, 1.0)) / p.Total * 100);
            DoLayout();
        });
        // Values are copied to locals so the worker never reads page fields that the UI thread
        // could change.
        var iso = _iso!; var dir = _backup?.Dir; var bytes = _backup?.Bytes ?? 0; var ct = _cts.Token;
        SetupResult result;
        // The service performs the changes itself and undoes them on failure or cancellation,
        // reporting back through SetupResult.
        try { result = await Work(() => _kit.Setup.Prepare(iso, dir, bytes, p => progress.Report(p), ct)); }
        catch (Exception error) { result = new SetupResult { Error = error.Message }; }
        // Disposing and nulling the token source ends stop-and-undo mode; later cancel clicks go
        // through the normal cancel path.
        _cts.Dispose(); _cts = null;
        _busy = false; _progress.Visible = false;
        // Re-read after success, failure or cancel, since a failed run may have left a partial
        // state such as "preparing".
        _state = _kit.Setup.CurrentState;

        if (result.Ok)
        {
            // The disk map for the instructions is built only after a successful preparation.
            await LoadMapAsync();
            _prepStatus.Text = "Pronto: o instalador está preparado."; _prepStatus.ForeColor = Theme.StatusOk;
        }
        else
        {
            // Rollback notes from the service are appended to the failure dialog, one per line.
            var desfeito = result.RollbackNotes.Count > 0 ? "\n\n" + string.Join("\n", result.RollbackNotes) : "";
            _prepStatus.Text = result.Cancelled ? "Preparação cancelada. O PC ficou como estava." : $"Não deu certo: {result.Error}";
            _prepStatus.ForeColor = Theme.StatusWarning;
            // A cancellation the user asked for gets only the status line; a real failure also
            // shows a dialog.
            if (!result.Cancelled)
                Show($"A preparação falhou e o SuperPack desfez o que tinha feito.\n\n{result.Error}{desfeito}", "Formatar sem pen drive", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        RefreshState();
    }


    /// <summary>Embute o mapa automatico dos discos, para o instalador saber sem adivinhar o que apagar.</summary>
    private async Task LoadMapAsync()
    {
        // Reset first, so any state that is not "ready" or any failure leaves no map and
        // `ReadyInstructions` skips the map paragraph.
        _mapText = "";
        var st = _state;
        if (st is not { Stage: "ready" }) return;
        try
        {
            var disks = await Work(() => _kit.Setup.DescribeDisks());
            // The map text combines the described disks with the prepared state.
            _mapText = FormatSetupService.DiskMapText(disks, st);
        }
        catch { _mapText = ""; }
    }

    /// <summary>Interrompe uma preparacao em andamento: o servico desfaz o que ja tinha sido feito.</summary>
    public void StopPreparation() => _cts?.Cancel();

    /// <summary>Desfaz a preparacao por inteiro. O C: volta ao tamanho de antes, a BCD volta como estava e a particao some.</summary>
    public async Task CancelAsync()
    {
        // While any action holds `_busy` the click only requests cancellation; outside
        // `PrepareAsync` `_cts` is null and nothing happens.
        if (_busy) { StopPreparation(); return; }
        // With no preparation on the machine there is nothing to undo.
        if (_state is null) return;
        // Defaults to Yes, unlike the prepare and reboot prompts, because this path undoes
        // changes.
        if (Show("Cancelar a preparação: o SuperPack remove a entrada de boot, apaga a partição SOLRITRA-SETUP e devolve o espaço ao C:.\n\nContinuar?",
                "Cancelar a preparação", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        _busy = true; RefreshButtons();
        _prepStatus.Text = "Desfazendo…"; _prepStatus.ForeColor = Theme.TextMuted; DoLayout();
        SetupResult result;
        try { result = await Work(() => _kit.Setup.Cancel()); }
        catch (Exception error) { result = new SetupResult { Error = error.Message }; }
        // State is re-read whether cancel succeeded or not, so the buttons match what remains on
        // disk.
        _busy = false; _state = _kit.Setup.CurrentState;
        // Any reboot scheduled earlier is no longer tracked after a cancel, so the reboot button
        // returns to scheduling mode.
        _rebootScheduled = false;
        if (result.Ok)
        {
            _prepStatus.Text = "Preparação cancelada. O C: voltou ao tamanho original.";
            _prepStatus.ForeColor = Theme.StatusOk;
        }
        else
        {
            _prepStatus.Text = result.Error;
            _prepStatus.ForeColor = Theme.StatusWarning;
            // On failure the dialog shows the error followed by the rollback notes, one per line.
            Show(result.Error + "\n\n" + string.Join("\n", result.RollbackNotes), "Cancelar a preparação", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
        // Forces a new diagnosis before another preparation, since the disk layout has changed.
        _diagnosis = null;
        RefreshState();
    }

    /// <summary>Pede confirmacao e agenda o reinicio em 20 segundos. Clicar de novo cancela o reinicio agendado.</summary>
    public async Task RebootAsync()
    {
        // Rebooting is offered only for a finished preparation in the "ready" stage.
        if (_busy || _state is not { Stage: "ready" }) return;
        // A second click while a reboot is scheduled asks the service to abort it and returns
        // without prompting.
        if (_rebootScheduled) { _kit.Setup.AbortReboot(); _rebootScheduled = false; _prepStatus.Text = "Reinício cancelado. O instalador abre no próximo reinício que você fizer."; _prepStatus.ForeColor = Theme.TextMuted; RefreshState(); return; }
        // Defaults to No, because Yes starts a restart countdown.
        if (Show("O PC vai reiniciar em 20 segundos e abrir o instalador do Windows.\n\nSalve o que estiver aberto. Você ainda pode cancelar o reinício por aqui.\n\nReiniciar?",
                "Reiniciar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _busy = true; RefreshButtons();
        // The 20 passed here is the same 20-second delay shown in the prompt and status text.
        var result = await Work(() => _kit.Setup.Reboot(20));
        _busy = false;
        // The flag is set only after the service accepted the schedule, so a failed request leaves
        // the button in scheduling mode.
        if (result.Ok) { _rebootScheduled = true; _prepStatus.Text = "Reiniciando em 20 segundos… clique em \"Cancelar o reinício\" para desistir."; _prepStatus.ForeColor = Theme.Accent; }
        else { _prepStatus.Text = result.Error; _prepStatus.ForeColor = Theme.StatusWarning; }
        RefreshState();
    }

    /// <summary>Remove a partição de instalação depois da instalação, devolvendo o espaço ao C:.</summary>
    public async Task CleanupAsync()
    {
        // Cleanup needs no preparation in progress and a helper partition whose Removable flag is
        // set.
        if (_busy || _state is not null || _helper is not { Removable: true }) return;
        if (Show($"A partição SOLRITRA-SETUP ({Gb(_helper.Bytes)}) será apagada, com o instalador e a pasta SOLRITRA-Backup que estão nela, e o espaço volta para o C:.\n\n"
                 + "Se precisar dos drivers ou das redes Wi-Fi salvos, copie a pasta SOLRITRA-Backup para outro lugar ANTES.\n\nApagar agora?",
                "Remover a partição SOLRITRA-SETUP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _busy = true; RefreshButtons();
        _afterInfo.Text = "Removendo…"; _afterInfo.ForeColor = Theme.TextMuted; DoLayout();
        SetupResult result;
        try { result = await Work(() => _kit.Setup.Cleanup()); }
        catch (Exception error) { result = new SetupResult { Error = error.Message }; }
        // The helper is searched again after the attempt, success or not, so the card reflects
        // what is really on disk; a failed search leaves it null.
        HelperVolume? still = null;
        try { still = await Work(() => _kit.Setup.DetectHelper()); }
        catch { }
        _helper = still;
        // `RefreshState` rewrites `_afterInfo`, so the result message is set after it to stay
        // visible.
        _busy = false; RefreshState();
        _afterInfo.Text = result.Ok ? "Pronto: a partição foi removida e o espaço voltou para o C:." : $"Não consegui remover: {result.Error}";
        _afterInfo.ForeColor = result.Ok ? Theme.StatusOk : Theme.StatusWarning;
        DoLayout();
    }

    /// <summary>Acha a pasta SOLRITRA-Backup da partição de instalação, para o passo de devolver os drivers e o Wi-Fi.</summary>
    public async Task FindRestoreAsync()
    {
        // Any exception from the search counts as not found; this method has no busy check and
        // relies on its callers.
        RestoreFound? found = null;
        try { found = await Work(() => _kit.Restore.Find()); } catch { }
        _restoreFound = found;
        _restoreInfo.ForeColor = Theme.TextMuted;
        // The Wi-Fi count picks singular or plural: 1 gives "1 rede Wi-Fi.", 3 gives "3 redes
        // Wi-Fi.".
        _restoreInfo.Text = found is null
            ? "Ainda não achei a pasta SOLRITRA-Backup. Ela aparece aqui depois de instalar o Windows novo, na partição NAO-APAGAR-SOLRITRA-SETUP."
            : $"Achei o backup em {found.Dir}: {found.DriverFiles} arquivos de driver e {found.WifiFiles}{(found.WifiFiles == 1 ? " rede Wi-Fi." : " redes Wi-Fi.")}";
        // Only buttons and layout are refreshed here, leaving the other cards' texts untouched.
        RefreshButtons(); DoLayout();
    }

    /// <summary>Procura de novo a pasta SOLRITRA-Backup pelo botao, com os botoes desligados enquanto procura.</summary>
    private async Task FindRestoreButtonAsync()
    {
        // The button path takes `_busy` itself, unlike `FindRestoreAsync` when called from
        // `ReloadAsync`.
        if (_busy) return;
        _busy = true; RefreshButtons();
        _restoreInfo.Text = "Procurando a pasta SOLRITRA-Backup…"; _restoreInfo.ForeColor = Theme.TextMuted; DoLayout();
        // finally restores `_busy` even though `FindRestoreAsync` swallows its own search errors.
        try { await FindRestoreAsync(); }
        finally { _busy = false; RefreshButtons(); }
    }

    /// <summary>Instala os drivers da pasta do backup, depois de confirmar com o usuario.</summary>
    public async Task InstallDriversAsync()
    {
        // Requires a found folder with at least one driver file, matching the button's enabled
        // rule.
        if (_busy || _restoreFound is null || _restoreFound.DriverFiles == 0) return;
        // A local copy keeps the worker on this folder even if `_restoreFound` is replaced
        // meanwhile.
        var found = _restoreFound;
        if (Show($"Vou instalar os drivers salvos em {found.Dir} ({found.DriverFiles} arquivos .inf).\n\n"
                 + "O Windows instala só os que servem a este PC e nada é apagado. Pode levar alguns minutos, e a tela pode ficar piscando enquanto os drivers entram.\n\nInstalar agora?",
                "Instalar os drivers salvos", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        _busy = true; RefreshButtons();
        _restoreInfo.Text = "Instalando os drivers… (pode levar alguns minutos)"; _restoreInfo.ForeColor = Theme.TextMuted; DoLayout();
        RestoreResult result;
        try { result = await Work(() => _kit.Restore.InstallDrivers(found.Dir)); }
        catch (Exception error) { result = new RestoreResult(false, $"Não consegui instalar: {error.Message}", false, ""); }
        _busy = false;
        // Details are appended only on failure; a successful result shows just its message.
        _restoreInfo.Text = result.Message + (result.Details.Length > 0 && !result.Ok ? "\n" + result.Details : "");
        _restoreInfo.ForeColor = result.Ok ? Theme.StatusOk : Theme.StatusWarning;
        RefreshButtons(); DoLayout();
    }

    /// <summary>Recoloca as redes Wi-Fi salvas na pasta do backup.</summary>
    public async Task RestoreWifiAsync()
    {
        // Unlike the driver install, this step runs without a confirmation prompt.
        if (_busy || _restoreFound is null || _restoreFound.WifiFiles == 0) return;
        var found = _restoreFound;
        _busy = true; RefreshButtons();
        _restoreInfo.Text = "Recolocando as redes Wi-Fi…"; _restoreInfo.ForeColor = Theme.TextMuted; DoLayout();
        RestoreResult result;
        try { result = await Work(() => _kit.Restore.RestoreWifi(found.Dir)); }
        catch (Exception error) { result = new RestoreResult(false, $"Não consegui recolocar as redes: {error.Message}", false, ""); }
        _busy = false;
        _restoreInfo.Text = result.Message + (result.Details.Length > 0 && !result.Ok ? "\n" + result.Details : "");
        _restoreInfo.ForeColor = result.Ok ? Theme.StatusOk : Theme.StatusWarning;
        RefreshButtons(); DoLayout();
    }

    // --- Estado e visual -----------------------------------------------------

    /// <summary>So e possivel preparar quando a ISO e de instalacao, o diagnostico deixa seguir e o backup foi confirmado.</summary>
    private bool CanPrepare => !_busy && _state is null && _iso is { IsWindowsSetup: true } && _diagnosis is { CanContinue: true } && _filesDone.Checked;

    /// <summary>
    /// Recomputes every button's enabled state from the fields alone; called after each field
    /// change and inside `RefreshState`.
    /// </summary>
    private void RefreshButtons()
    {
        _choose.Enabled = !_busy;
        _sha.Enabled = !_busy && _iso is { IsWindowsSetup: true };
        _diagBtn.Enabled = !_busy;
        _backupBtn.Enabled = !_busy && _state is null;
        _prepare.Enabled = CanPrepare;
        // Enabled while a preparation runs (token source present) or, when idle, whenever any
        // preparation state exists.
        _cancel.Enabled = _cts is not null || (!_busy && _state is not null);
        _cancel.Text = _cts is not null ? "Parar e desfazer" : "Cancelar a preparação";
        _reboot.Enabled = !_busy && _state is { Stage: "ready" };
        _reboot.Text = _rebootScheduled ? "Cancelar o reinício" : "Reiniciar e abrir o instalador";
        // Cleanup requires that no preparation exists, so a prepared partition must be cancelled,
        // not cleaned up.
        _cleanup.Enabled = !_busy && _state is null && _helper is { Removable: true };
        _research.Enabled = !_busy;
        _restoreDrivers.Enabled = !_busy && _restoreFound is { DriverFiles: > 0 };
        _restoreWifi.Enabled = !_busy && _restoreFound is { WifiFiles: > 0 };
        _restoreFind.Enabled = !_busy;
    }

    /// <summary>O mapa automatico dos discos, calculado uma vez e guardado para nao ir ao disco a cada atualizacao de tela.</summary>
    private string _mapText = "";

    /// <summary>
    /// Empty without a state; otherwise the disk map, when present, comes before fixed steps that
    /// quote the helper partition size.
    /// </summary>
    private string ReadyInstructions() => _state is null ? "" : (_mapText.Length > 0 ? _mapText + "\n\n" : "")
                       + "O PC está pronto. No próximo reinício ele abre o instalador do Windows sozinho (se não abrir, escolha \"SOLRITRA - Instalador do Windows\" no menu de boot).\n\n"
                       + "Na tela do instalador:\n"
                       + "1.  Escolha \"Personalizada: instalar somente o Windows\".\n"
                       + "2.  A lista mostra TODOS os discos do PC. Para formatar só o Windows: apague e formate SOMENTE a partição do Windows e não mexa em outra Unidade. Para zerar o PC todo: apague todas as partições de todas as Unidades, MENOS a do instalador.\n"
                       + $"3.  NUNCA mexa na partição de {Gb(_state.HelperBytes)} (é a NAO-APAGAR-SOLRITRA-SETUP, com o instalador): sem ela a instalação para no meio.\n"
                       + "4.  Se o instalador não mostrar o disco, use \"Carregar driver\" e escolha a pasta SOLRITRA-Backup\\Drivers da SOLRITRA-SETUP.\n"
                       + "5.  Depois de instalar, abra o SuperPack (ou o arquivo \"Remover particao SOLRITRA-SETUP.cmd\" da partição) para devolver o espaço ao C:.";

    /// <summary>Repinta obedecendo ao estado guardado, nunca inferindo do Text dos rótulos.</summary>
    private void RefreshState()
    {
        // Every label here is rebuilt from the stored fields, overwriting any text set before the
        // call.
        _isoInfo.Text = DescribeIso();
        _isoInfo.ForeColor = _iso is null ? Theme.TextMuted : _iso.IsWindowsSetup ? Theme.Text : Theme.StatusWarning;
        // Recreates all diagnosis rows on every call, even when the diagnosis did not change.
        RenderDiagnosis();
        // Without a backup the status label keeps its current text, such as a previous error
        // message.
        if (_backup is not null)
        {
            _backupStatus.Text = _backup.Summary + (_backup.Problems.Count > 0 ? "\n" + string.Join("\n", _backup.Problems) : "") + $"\nPasta: {_backup.Dir}";
            _backupStatus.ForeColor = _backup.Problems.Count > 0 ? Theme.StatusWarning : Theme.StatusOk;
        }
        var ready = _state is { Stage: "ready" };
        _readyText.Visible = ready; _readyText.Text = ready ? ReadyInstructions() : "";
        // Stage "preparing" while nothing is running means a preparation stopped midway, and
        // cancel is the way to undo it.
        if (_state is { Stage: "preparing" } && !_busy) { _prepStatus.Text = "Uma preparação foi interrompida no meio. Clique em \"Cancelar a preparação\" para desfazer."; _prepStatus.ForeColor = Theme.StatusWarning; }
        // Priority: a found helper first (in use by Windows, missing marker, or normal), then
        // search failure, searching in progress, not yet searched while AutoLoad is on, and
        // finally not found.
        _afterInfo.Text = _helper is { Found: true }
            ? _helper.IsSystem
                ? "A partição SOLRITRA-SETUP é a do Windows em uso. Não vou mexer."
                : !_helper.Marker
                    ? $"Achei uma partição chamada SOLRITRA-SETUP em {_helper.Letter}: sem a marca do SuperPack. Não vou mexer."
                    : $"Achei a partição SOLRITRA-SETUP em {_helper.Letter}: ({Gb(_helper.Bytes)})."
            : _searchFailed
                ? "Não consegui procurar a partição agora. Abra outra tela e volte para tentar de novo, ou dê dois cliques em \"Remover particao SOLRITRA-SETUP.cmd\" na própria partição."
                : _searching
                    ? "Procurando a partição SOLRITRA-SETUP… (pode levar até um minuto)"
                    : !_searched && AutoLoad ? "Ainda não procurei a partição SOLRITRA-SETUP. Clique em \"Procurar de novo\"."
                    : "Não achei a partição SOLRITRA-SETUP neste PC.";
        // Normal text colour only when the helper can be removed; every other message is muted.
        _afterInfo.ForeColor = _helper is { Removable: true } ? Theme.Text : Theme.TextMuted;
        RefreshButtons();
        DoLayout();
    }

    private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private void DoLayout()
    {
        // Resize events and async completions can arrive after disposal, when the controls can no
        // longer be positioned.
        if (IsDisposed) return;
        // A pagina usa toda a largura que houver, com no minimo 880 px; o que nao couber na altura rola.
        int w = Math.Max(_scroll.ClientSize.Width, 880);
        // Example: at the 880 px minimum, panelW = 880 − 64 = 816 (Edge on each side) and inner =
        // 816 − 56 = 760 (Pad on each side).
        int panelW = w - 64;
        int inner = panelW - 56;

        // The title stays hidden; its position still anchors the intro label, which has zero
        // height because its text is empty.
        _title.Visible = false; _title.Location = new Point(Edge, 0);
        _intro.SetBounds(Edge, _title.Bottom + 8, panelW, TextHeight(_intro.Text, _intro.Font, panelW));

        // ISO: escolher, ler e medir. Sub -> acoes -> info.
        int top = 24;
        // Every subtitle is measured at the inner width, so longer texts push the elements below
        // them down.
        _isoSub.SetBounds(Pad, 48, inner, TextHeight(_isoSub.Text, _isoSub.Font, inner));
        int y = _isoSub.Bottom + 14;
        // The secondary button is 42 px tall against 46 for the primary, so 2 px down centres it
        // on the same line.
        _choose.Location = new Point(Pad, y); _sha.Location = new Point(Pad + _choose.Width + 12, y + 2);
        y += _choose.Height + 14;
        _isoInfo.SetBounds(Pad, y, inner, TextHeight(_isoInfo.Text, _isoInfo.Font, inner));
        _isoCard.SetBounds(Edge, top, panelW, _isoInfo.Bottom + 22);

        top = _isoCard.Bottom + 16;
        _diagSub.SetBounds(Pad, 48, inner, TextHeight(_diagSub.Text, _diagSub.Font, inner));
        int yd = _diagSub.Bottom + 14;
        _diagBtn.Location = new Point(Pad, yd); yd += _diagBtn.Height + 12;
        _diagSummary.SetBounds(Pad, yd, inner, TextHeight(_diagSummary.Text, _diagSummary.Font, inner));
        // The 12 px gap appears only when the summary has text, so an empty summary takes no
        // space.
        yd = _diagSummary.Bottom + (_diagSummary.Text.Length == 0 ? 0 : 12);
        // Each row: icon at Pad, title and detail at x 60 with width inner − Edge, and the row
        // takes 24 + detail height + 10 px.
        foreach (var (i, t, d) in _rows)
        {
            i.SetBounds(Pad, yd, 26, 24);
            t.SetBounds(60, yd, inner - Edge, 24);
            int dh = TextHeight(d.Text, d.Font, inner - Edge);
            d.SetBounds(60, yd + 24, inner - Edge, dh);
            yd += 24 + dh + 10;
        }
        // The card ends 14 px below the last row, or below the summary when there are no rows.
        _diagCard.SetBounds(Edge, top, panelW, yd + 14);

        // Backup: a altura da caixinha de arquivos pessoais acompanha o texto da descricao.
        top = _diagCard.Bottom + 16;
        _backupSub.SetBounds(Pad, 48, inner, TextHeight(_backupSub.Text, _backupSub.Font, inner));
        int yb = _backupSub.Bottom + 14;
        _backupBtn.Location = new Point(Pad, yb); yb += _backupBtn.Height + 10;
        // The description is measured with a temporary 8.5 pt font over the toggle's text width,
        // and the font is disposed right after.
        using (var fonte = new Font(Theme.Family, 8.5f))
        {
            var descH = TextHeight(_filesDone.Description, fonte, inner - 76 - 16);
            // Height is at least 70: a 32 px description gives max(70, 34 + 32 + 12) = 78; at x 16
            // and width inner + 24 the toggle leaves 16 px on each side of the card.
            _filesDone.SetBounds(16, yb, inner + 24, Math.Max(70, 34 + descH + 12));
        }
        yb = _filesDone.Bottom + 6;
        _backupStatus.SetBounds(Pad, yb, inner, TextHeight(_backupStatus.Text, _backupStatus.Font, inner));
        // Bottom padding drops from 22 to 8 when there is no status text.
        _backupCard.SetBounds(Edge, top, panelW, _backupStatus.Bottom + (_backupStatus.Text.Length == 0 ? 8 : 22));

        // Preparar: botoes, barra de andamento, aviso e as instrucoes do instalador, com os textos dobrando na largura.
        top = _backupCard.Bottom + 16;
        _prepSub.SetBounds(Pad, 48, inner, TextHeight(_prepSub.Text, _prepSub.Font, inner));
        int yp = _prepSub.Bottom + 14;
        _prepare.Location = new Point(Pad, yp);
        // The cancel button sits 2 px lower to centre its 42 px height against the 46 px primary
        // buttons around it.
        _cancel.Location = new Point(_prepare.Right + 12, yp + 2);
        _reboot.Location = new Point(_cancel.Right + 12, yp);
        yp += _prepare.Height + 14;
        _progress.SetBounds(Pad, yp, inner, 10);
        // The bar is always positioned, but vertical space is reserved for it only while visible.
        if (_progress.Visible) yp += 22;
        _prepStatus.SetBounds(Pad, yp, inner, TextHeight(_prepStatus.Text, _prepStatus.Font, inner));
        yp = _prepStatus.Bottom + (_prepStatus.Text.Length == 0 ? 0 : 14);
        // A hidden instructions label gets zero height so it takes no space.
        _readyText.SetBounds(Pad, yp, inner, _readyText.Visible ? TextHeight(_readyText.Text, _readyText.Font, inner) : 0);
        yp = _readyText.Bottom + (_readyText.Visible ? 22 : 12);
        // The card height is the running y value, which already includes the bottom padding.
        _prepCard.SetBounds(Edge, top, panelW, yp);

        top = _prepCard.Bottom + 16;
        _restoreSub.SetBounds(Pad, 48, inner, TextHeight(_restoreSub.Text, _restoreSub.Font, inner));
        int yr = _restoreSub.Bottom + 14;
        _restoreDrivers.Location = new Point(Pad, yr);
        _restoreWifi.Location = new Point(Pad + _restoreDrivers.Width + 12, yr);
        // The three restore buttons sit in one row separated by 12 px gaps.
        _restoreFind.Location = new Point(Pad + _restoreDrivers.Width + 12 + _restoreWifi.Width + 12, yr);
        yr += _restoreDrivers.Height + 12;
        _restoreInfo.SetBounds(Pad, yr, inner, TextHeight(_restoreInfo.Text, _restoreInfo.Font, inner));
        _restoreCard.SetBounds(Edge, top, panelW, _restoreInfo.Bottom + 22);

        top = _restoreCard.Bottom + 16;
        _afterSub.SetBounds(Pad, 48, inner, TextHeight(_afterSub.Text, _afterSub.Font, inner));
        int ya = _afterSub.Bottom + 14;
        _cleanup.Location = new Point(Pad, ya);
        _research.Location = new Point(Pad + _cleanup.Width + 12, ya);
        ya += _cleanup.Height + 12;
        _afterInfo.SetBounds(Pad, ya, inner, TextHeight(_afterInfo.Text, _afterInfo.Font, inner));
        _afterCard.SetBounds(Edge, top, panelW, _afterInfo.Bottom + 22);

        // Canvas height is the after-install card bottom plus Edge; the width never drops below
        // 880, so a narrower view can scroll sideways.
        int maxY = _afterCard.Bottom + Edge;
        _canvas.SetBounds(_canvas.Left, _canvas.Top, w, maxY);
        // Passes the full content height to the shared scroll helper.
        ScrollExtent.Set(_scroll, maxY);
    }

    // --- construcao ----------------------------------------------------------

    /// <summary>Cancela uma preparacao em andamento ao descartar a tela.</summary>
    protected override void Dispose(bool disposing)
    {
        // Cancelling first lets a running preparation's service see the token and undo its work
        // before the token source is disposed.
        if (disposing) { _cts?.Cancel(); _cts?.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Windows API that assigns a visual theme to a single window.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string? pszSubAppName, string? pszSubIdList);

    private static void DarkScrollbar(Control c)
    {
        // Applied once the handle exists; any failure of the call is ignored, leaving the default
        // scrollbar.
        c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };
    }

    /// <summary>
    /// Returns a bold font of the theme family at the given size.
    /// </summary>
    private static Font SemiBold(float size) => new(Theme.Family, size, FontStyle.Bold);

    /// <summary>
    /// Rounded surface panel used as the container of every card.
    /// </summary>
    private static RoundedPanel Card() => new() { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border };

    /// <summary>
    /// Labels get the card surface as background because they all sit inside cards.
    /// </summary>
    private static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color) =>
        new() { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = font, ForeColor = color, BackColor = Theme.Surface };

    /// <summary>
    /// Primary buttons are 46 px tall with accent colours; secondary ones are 42 px with surface
    /// colours.
    /// </summary>
    private static ModernButton Button(string text, string name, int width, bool primary) => new()
    {
        Text = text, Name = name, Radius = 10, Size = new Size(width, primary ? 46 : 42),
        Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
        FillColor = primary ? Theme.Accent : Theme.Surface, HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
        BorderColor = primary ? Theme.Accent : Theme.Border, ForeColor = primary ? Theme.OnAccent : Theme.Text,
    };

    /// <summary>
    /// Empty text measures 0 so it takes no space; the wrap width is floored at 20 px and 2 px are
    /// added to the measured height.
    /// </summary>
    private static int TextHeight(string text, Font font, int width) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(text, font, new Size(Math.Max(20, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;

    /// <summary>
    /// Delegates so sizes on this page match the diagnosis text.
    /// </summary>
    private static string Gb(long b) => FormatDiagnostics.Gb(b);
}
