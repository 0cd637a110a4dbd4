/*
 * Windows Forms page that lists installed programs, starts the chosen program's own uninstaller,
 * then finds and removes what it left behind. It swaps three full-size panels by visibility: the
 * list view, a work view for progress and messages, and a result view with one checkbox row per
 * leftover. Every call to the service (reading programs, running the uninstaller, checking the
 * list, scanning and removing) runs on a background task and returns to the UI thread through
 * Invoke. The shared _busy flag blocks a second action while one is running. _current,
 * _currentName and _target carry the chosen program from the uninstall step through the scan to
 * removal, and Confirm gates both uninstalling and removing.
 */
using System.Diagnostics;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Uninstall;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Tela "Desinstalar": lê o que está instalado, abre o desinstalador do programa escolhido e,
/// depois, mostra o que ele deixou para trás com caixinha de escolher o quê remover.
///
/// Nada roda sozinho: ver a lista não muda o PC, desinstalar espera o programa terminar, e os
/// resquícios só são apagados sobre os marcados, com backup antes do registro e envio à Lixeira pasta/arquivo.
/// </summary>
public sealed class UninstallPage : UserControl
{
    /// <summary>Serviço injetável para testes.</summary>
    public static Func<UninstallService> ServiceFactory = () => new UninstallService();

    /// <summary>
    /// Yes/no gate for the two steps that change the PC (uninstall and remove). It can be replaced
    /// from outside. The default opens a dialog whose default button is the second one, so pressing
    /// Enter answers No.
    /// </summary>
    public Func<string, bool> Confirm { get; set; }

    /// <summary>Lê a lista sozinha quando a janela da tela é criada.</summary>
    public static bool AutoLoad = true;

    /// <summary>
    /// Read-only views of the page's controls and state. ProgramNames is a snapshot of the visible
    /// rows in their current sorted and filtered order.
    /// </summary>
    public IReadOnlyList<string> ProgramNames => _list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
    public TextBox SearchBox => _search;
    public TextBox NameBox => _nameBox;
    public ModernButton UninstallButton => _uninstall;
    public ModernButton ScanOnlyButton => _scanOnly;
    public ModernButton ScanNameButton => _scanName;
    public ModernButton RemoveButton => _resRemove;
    public ModernButton SafeOnlyButton => _resSafe;
    public string CountText => _count.Text;
    public string ListNoticeText => _listNotice.Text;
    public string WorkTitleText => _workTitle.Text;
    public string WorkDetailText => _workDetail.Text;
    public bool WorkVisible => _workView.Visible;
    public bool ResultVisible => _resultView.Visible;
    public bool ListVisible => _listView.Visible;
    public ModernButton WorkDoneButton => _workDone;
    public string ResultTitleText => _resTitle.Text;
    public string ResultNoteText => _resNote.Text;
    /// <summary>
    /// Each tuple is the row title, its status text, whether it is checked, and the leftover's
    /// safety class, in checklist order.
    /// </summary>
    public IReadOnlyList<(string, string, bool, LeftoverSafety)> ResultRows => _resRows.Select(r => (r.Row.Title, r.Row.Status, r.Row.Checked, r.Item.Safety)).ToList();
    public UtilCheckRow ResultRow(int i) => _resRows[i].Row;
    public string BackupFolder => _backupFolder;

    private readonly UninstallService _svc;
    private ModernButton _uninstall = null!;
    private ModernButton _scanOnly = null!;
    private ModernButton _refresh = null!;
    private ModernButton _scanName = null!;
    private ModernButton _workDone = null!;
    private ModernButton _workBack = null!;
    private ModernButton _resRemove = null!;
    private ModernButton _resSafe = null!;
    private ModernButton _resBack = null!;
    private ModernButton _resBackup = null!;
    /// <summary>
    /// Program picked from the list. It stays null for a scan by name, and ShowWork then hides the
    /// "Já terminei" button.
    /// </summary>
    private InstalledProgram? _current;
    /// <summary>
    /// Set when an uninstall, scan or removal starts. ShowList, ShowResults and the end of
    /// RemoveSelectedAsync clear it, and while it is set LoadAsync and the action methods return at
    /// once.
    /// </summary>
    private bool _busy;

    public UninstallPage(UninstallService? service = null)
    {
        // An explicit service wins over the static factory.
        _svc = service ?? ServiceFactory();
        Confirm = msg => AppDialog.Show(this, msg, "SuperPack Ultimate", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 16);

        BuildList();
        BuildWork();
        BuildResult();
        // The three panels all dock Fill and only one is visible at a time; the list panel starts
        // visible.
        Controls.Add(_resultView);
        Controls.Add(_workView);
        Controls.Add(_listView);

        // Loads only when AutoLoad is on and nothing has been loaded yet, so a recreated handle
        // does not reread the list.
        HandleCreated += async (_, _) =>
        {
            if (AutoLoad && _programs.Count == 0)
            {
                await LoadAsync();
            }
        };
    }

    public IReadOnlyList<string> ColumnTitles => _list.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToList();

    /// <summary>
    /// Selects every row whose text is exactly the name and clears all others. If several rows
    /// share the name, Selected uses the first one.
    /// </summary>
    public void SelectProgram(string name)
    {
        foreach (ListViewItem item in _list.Items)
        {
            item.Selected = item.Text == name;
        }

        UpdateButtons();
    }

    private readonly Panel _listView = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly Panel _workView = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };
    private readonly Panel _resultView = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false };
    private readonly TextBox _search = new();
    private readonly TextBox _nameBox = new();
    private readonly DarkListView _list = new();
    private readonly Label _count = new();
    private readonly Label _listNotice = new();
    /// <summary>
    /// Full unfiltered program list. FillList rebuilds the visible rows from it on each search or
    /// sort.
    /// </summary>
    private List<InstalledProgram> _programs = new();
    /// <summary>
    /// Sort starts on column 0 (name), ascending.
    /// </summary>
    private int _sortColumn;
    private bool _sortAscending = true;
    private readonly Label _workTitle = new();
    private readonly Label _workDetail = new();
    private readonly Label _resTitle = new();
    private readonly Label _resNote = new();
    private readonly FlowLayoutPanel _resList = new();
    /// <summary>
    /// Pairs each checkbox row with its leftover. ApplyRemoval finds rows again by reference to the
    /// leftover object.
    /// </summary>
    private readonly List<(UtilCheckRow Row, Leftover Item)> _resRows = [];
    private string _currentName = "";
    /// <summary>
    /// Delays are in milliseconds, so a reason tooltip stays open for 20 seconds.
    /// </summary>
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 100 };
    /// <summary>
    /// Empty until a removal reports where its backup was written.
    /// </summary>
    private string _backupFolder = "";
    /// <summary>Programa escolhido, com o nome e a chave que saíram da lista durante a desinstalação.</summary>
    private ScanTarget? _target;

    private static readonly Font Small = new(Theme.Family, 9f);
    private static readonly Font Bold = new(Theme.Family, 9.5f, FontStyle.Bold);
    private static readonly Font Head = new(Theme.Family, 12f, FontStyle.Bold);
    /// <summary>
    /// Base header titles. ShowSortArrows rewrites the headers from these, and the indexes match
    /// the cases in Sorted.
    /// </summary>
    private static readonly string[] ColumnNames = ["Programa", "Editor", "Versão", "Tamanho", "Instalado em"];

    /// <summary>
    /// Primary buttons get the accent colors and the others the neutral ones. The click handler
    /// ignores sender and args and just calls the action, so any Task an async action returns is
    /// not awaited.
    /// </summary>
    private static ModernButton Btn(string text, int w, bool primary, Action click)
    {
        var b = new ModernButton { Text = text, Radius = 10, Size = new Size(w, 36), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold) };
        b.FillColor = primary ? Theme.Accent : Theme.ButtonFill;
        b.HoverColor = primary ? Theme.AccentHover : Theme.ButtonHover;
        b.BorderColor = primary ? Theme.Accent : Theme.Border;
        b.ForeColor = primary ? Theme.OnAccent : Theme.Text;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Strips the text box border, caps input at 80 characters, and places the box inside a rounded
    /// panel that draws the frame and padding.
    /// </summary>
    private static RoundedPanel BoxFor(TextBox box, string placeholder, int w)
    {
        box.BorderStyle = BorderStyle.None;
        box.BackColor = Theme.Background;
        box.ForeColor = Theme.Text;
        box.Font = new Font(Theme.Family, 9.5f);
        box.PlaceholderText = placeholder;
        box.MaxLength = 80;
        box.Dock = DockStyle.Fill;
        return new RoundedPanel { Radius = 10, BackColor = Theme.Background, BorderColor = Theme.Border, Size = new Size(w, 34), Padding = new Padding(12, 8, 12, 4), Controls = { box } };
    }

    private void BuildList()
    {
        var top = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = Theme.Background };
        var searchBox = BoxFor(_search, "Buscar programa instalado", 360);
        searchBox.Location = new Point(0, 0);
        // Each keystroke refilters the list.
        _search.TextChanged += (_, _) => FillList();
        _refresh = Btn("Atualizar lista", 130, false, () => LoadAsync());
        _refresh.Location = new Point(372, 0);
        var huntLabel = new Label
        {
            Text = "Já desinstalou um programa e quer limpar o que ele deixou? Digite o nome dele:",
            Location = new Point(0, 50), AutoSize = true, ForeColor = Theme.TextMuted, Font = Small
        };
        var nameBoxPanel = BoxFor(_nameBox, "Nome do programa que já saiu", 360);
        nameBoxPanel.Location = new Point(0, 72);
        _scanName = Btn("Procurar resquícios", 170, false, () => ScanByNameAsync());
        _scanName.Location = new Point(372, 71);

        top.Controls.Add(searchBox);
        top.Controls.Add(_refresh);
        top.Controls.Add(huntLabel);
        top.Controls.Add(nameBoxPanel);
        top.Controls.Add(_scanName);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Theme.Background };
        _count.AutoSize = true;
        _count.Location = new Point(0, 8);
        _count.ForeColor = Theme.TextMuted;
        _count.Font = Small;
        _listNotice.AutoSize = false;
        _listNotice.Location = new Point(0, 30);
        _listNotice.Size = new Size(900, 36);
        _listNotice.ForeColor = Theme.TextMuted;
        _listNotice.Font = Bold;
        _uninstall = Btn("Desinstalar e limpar", 200, true, () => UninstallSelectedAsync());
        _scanOnly = Btn("Só procurar resquícios", 210, false, () => ScanSelectedAsync());
        bottom.Controls.Add(_count);
        bottom.Controls.Add(_listNotice);
        bottom.Controls.Add(_uninstall);
        bottom.Controls.Add(_scanOnly);
        // Keeps both action buttons right-aligned and narrows the notice so it ends before them.
        // Example: a bottom width of 1000 puts _uninstall at x 800 and _scanOnly at 800 − 210 − 10
        // = 580, which gives the notice width 560 (never below 300).
        bottom.Resize += (_, _) =>
        {
            _uninstall.Location = new Point(bottom.Width - _uninstall.Width, 0);
            _scanOnly.Location = new Point(_uninstall.Left - _scanOnly.Width - 10, 0);
            _listNotice.Width = Math.Max(300, _scanOnly.Left - 20);
        };

        _list.Dock = DockStyle.Fill;
        _list.Columns.Add("Programa", 300);
        _list.Columns.Add("Editor", 200);
        _list.Columns.Add("Versão", 110);
        _list.Columns.Add("Tamanho", 100);
        _list.Columns.Add("Instalado em", 110);
        _list.ColumnClick += (_, e) => SortBy(e.Column);
        // The first column takes whatever width the others leave. Example: client width 900 with
        // the others at 200 + 110 + 100 + 110 = 520 gives 900 − 520 − 4 = 376, and never less than
        // 220.
        _list.Resize += (_, _) =>
        {
            if (_list.Columns.Count > 0 && _list.ClientSize.Width > 0)
            {
                _list.Columns[0].Width = Math.Max(220, _list.ClientSize.Width - _list.Columns.Cast<ColumnHeader>().Skip(1).Sum(c => c.Width) - 4);
            }
        };
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        // Double-click runs the same path as the button, but only when the button would be
        // enabled.
        _list.DoubleClick += (_, _) => { if (_uninstall.Enabled) UninstallSelectedAsync(); };
        // WinForms docks the last-added control first, so top and bottom claim their space before
        // the list fills the rest.
        _listView.Controls.Add(_list);
        _listView.Controls.Add(bottom);
        _listView.Controls.Add(top);
        UpdateButtons();
    }

    /// <summary>
    /// Skipped while busy. The service read runs on the thread pool. On failure the notice turns to
    /// warning color and _programs keeps its old contents; on success the list is replaced and
    /// redrawn.
    /// </summary>
    public async Task LoadAsync()
    {
        if (_busy)
        {
            return;
        }

        _listNotice.ForeColor = Theme.TextMuted;
        _listNotice.Text = "Lendo os programas instalados…";
        List<InstalledProgram> list;
        try
        {
            list = await Task.Run(() => _svc.Programs());
        }
        catch (Exception ex)
        {
            Ui(() =>
            {
                _listNotice.ForeColor = Theme.StatusWarning;
                _listNotice.Text = "Não consegui ler os programas: " + ex.Message;
            });
            return;
        }

        _programs = list;
        Ui(() => _listNotice.Text = "");
        FillList();
    }

    // Sem janela criada roda direto; de outra thread volta para a da tela.
    private void Ui(Action a)
    {
        if (IsHandleCreated && InvokeRequired)
        {
            Invoke(a);
        }
        else
        {
            a();
        }
    }

    /// <summary>
    /// Matches the trimmed query against name or publisher, ignoring case under the current
    /// culture; an empty query keeps every program. A size of 0 shows a blank cell and a missing
    /// date shows an empty string. The count reads for example "12 de 240 programas" when filtered
    /// and "240 programas instalados" when not.
    /// </summary>
    private void FillList()
    {
        // Quem chama pode estar numa thread de trabalho, por isso o desvio.
        if (InvokeRequired)
        {
            Invoke(FillList);
            return;
        }

        var q = _search.Text.Trim();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var p in Sorted(_programs.Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || p.Publisher.Contains(q, StringComparison.CurrentCultureIgnoreCase))))
        {
            _list.Items.Add(new ListViewItem([p.Name, p.Publisher, p.Version, p.SizeBytes > 0 ? FormatSize(p.SizeBytes) : "", p.InstalledOn?.ToString("dd/MM/yyyy") ?? ""])
            { Tag = p });
        }

        _list.EndUpdate();
        ShowSortArrows();
        _count.Text = _list.Items.Count == _programs.Count ? _programs.Count + " programas instalados" : _list.Items.Count + " de " + _programs.Count + " programas";
        UpdateButtons();
    }

    /// <summary>Clique na coluna ordena; de novo na mesma, inverte. Tamanho e data começam do maior/mais recente (é o que interessa ao limpar); nome, editor e versão começam de A a Z.</summary>
    public void SortBy(int column)
    {
        if (column < 0 || column >= ColumnNames.Length)
        {
            return;
        }

        if (column == _sortColumn)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = column;
            _sortAscending = column is not (3 or 4);
        }

        // Reseleciona o que estava marcado depois de reordenar: o FillList recria os itens e, sem isso, a
        // lista fica sem nada selecionado e os botões se desligam.
        var keep = Selected?.KeyPath ?? "";
        FillList();
        if (keep.Length > 0)
        {
            foreach (ListViewItem item in _list.Items)
            {
                // Matching is by registry key path, because the new rows are new objects; the
                // match is scrolled into view.
                if ((item.Tag as InstalledProgram)?.KeyPath == keep)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                }
            }
        }
    }

    /// <summary>
    /// Whatever the main key, ties are always broken by name, ascending and ignoring case.
    /// </summary>
    private IEnumerable<InstalledProgram> Sorted(IEnumerable<InstalledProgram> src)
    {
        var pt = StringComparer.CurrentCultureIgnoreCase;
        IOrderedEnumerable<InstalledProgram> ordered = _sortColumn switch
        {
            1 => Direction(src, p => p.Publisher, pt),
            2 => Direction(src, p => VersionKey(p.Version), Comparer<(long, long, long, long, string)>.Default),
            3 => Direction(src, p => p.SizeBytes, Comparer<long>.Default),
            4 => Direction(src, p => p.InstalledOn ?? DateTime.MinValue, Comparer<DateTime>.Default),
            _ => Direction(src, p => p.Name, pt)
        };
        return ordered.ThenBy(p => p.Name, pt);
    }

    private IOrderedEnumerable<InstalledProgram> Direction<TKey>(IEnumerable<InstalledProgram> src, Func<InstalledProgram, TKey> key, IComparer<TKey> cmp) =>
        _sortAscending ? src.OrderBy(key, cmp) : src.OrderByDescending(key, cmp);

    /// <summary>Versão em números para comparar ("2.24.0", "5" = os quatro primeiros; o resto é desempate por texto).</summary>
    private static (long, long, long, long, string) VersionKey(string v)
    {
        var parts = new long[4];
        var i = 0;
        foreach (var seg in (v ?? "").Split('.', ' ', '-', '_'))
        {
            if (i >= 4)
            {
                break;
            }

            if (long.TryParse(new string(seg.TakeWhile(char.IsDigit).ToArray()), out var n))
            {
                parts[i++] = n;
            }
        }

        return (parts[0], parts[1], parts[2], parts[3], v ?? "");
    }

    private void ShowSortArrows()
    {
        for (var i = 0; i < _list.Columns.Count && i < ColumnNames.Length; i++)
        {
            // The active column gets an up arrow when ascending and a down arrow when descending;
            // the other headers show plain titles.
            _list.Columns[i].Text = ColumnNames[i] + (i == _sortColumn ? (_sortAscending ? "  ▲" : "  ▼") : "");
        }
    }

    /// <summary>
    /// First selected row's program, or null when nothing is selected.
    /// </summary>
    private InstalledProgram? Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as InstalledProgram : null;

    /// <summary>
    /// Uninstall also needs an uninstaller entry; scanning a listed program just needs a selection;
    /// scanning by name only needs the page to be idle.
    /// </summary>
    private void UpdateButtons()
    {
        var p = Selected;
        _uninstall.Enabled = p is { HasUninstaller: true } && !_busy;
        _scanOnly.Enabled = p is not null && !_busy;
        _scanName.Enabled = !_busy;
    }

    /// <summary>
    /// Sizes use 1024 steps. Example: 500 bytes shows "1 KB" (integer division, minimum 1),
    /// 5,242,880 shows "5 MB", and 1.5 GiB shows 1.5 GB with one decimal.
    /// </summary>
    public static string FormatSize(long bytes) =>
        bytes < 1024L * 1024 ? Math.Max(1, bytes / 1024) + " KB" : bytes < 1024L * 1024 * 1024 ? (bytes / 1048576.0).ToString("0") + " MB" : (bytes / 1073741824.0).ToString("0.0") + " GB";

    // ------------------------------- fase de acompanhar a desinstalação ------------------------------

    private void BuildWork()
    {
        // Fixed-height card at the top of the work view holding the title, the detail and the two
        // optional buttons.
        var box = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Dock = DockStyle.Top, Height = 200, Padding = new Padding(24) };
        // BackColor do label = mesma cor da caixa, para o texto não sair com bloco ao redor.
        _workTitle.Location = new Point(24, 22);
        _workTitle.Size = new Size(900, 30);
        _workTitle.ForeColor = Theme.Text;
        _workTitle.Font = Head;
        _workTitle.BackColor = Theme.Surface;
        _workDetail.Location = new Point(24, 62);
        _workDetail.Size = new Size(900, 60);
        _workDetail.ForeColor = Theme.TextMuted;
        _workDetail.Font = new Font(Theme.Family, 10f);
        _workDetail.BackColor = Theme.Surface;
        // Passes false, so a program that is still listed no longer stops the scan; the scan then
        // treats it as still installed.
        _workDone = Btn("Já terminei, procurar resquícios", 290, true, () => ContinueAfterUninstallAsync(false));
        _workDone.Location = new Point(24, 136);
        _workDone.Visible = false;
        _workBack = Btn("Voltar", 110, false, ShowList);
        _workBack.Location = new Point(326, 136);
        _workBack.Visible = false;
        box.Controls.Add(_workTitle);
        box.Controls.Add(_workDetail);
        box.Controls.Add(_workDone);
        box.Controls.Add(_workBack);
        _workView.Controls.Add(box);
    }

    /// <summary>
    /// Marshals to the UI thread and shows only the work view. The buttons appear only on a pause
    /// or an error, and "Já terminei" only when there is a picked program to continue with.
    /// </summary>
    private void ShowWork(string title, string detail, bool buttons)
    {
        if (InvokeRequired)
        {
            Invoke(() => ShowWork(title, detail, buttons));
            return;
        }

        _listView.Visible = false;
        _resultView.Visible = false;
        _workView.Visible = true;
        _workTitle.Text = title;
        _workDetail.Text = detail;
        _workDone.Visible = buttons && _current is not null;
        _workBack.Visible = buttons;
    }

    /// <summary>
    /// The only way back from the work view, which is why it also clears _busy.
    /// </summary>
    private void ShowList()
    {
        if (InvokeRequired)
        {
            Invoke(ShowList);
            return;
        }

        _workView.Visible = false;
        _resultView.Visible = false;
        _listView.Visible = true;
        _busy = false;
        UpdateButtons();
    }

    /// <summary>
    /// Returns without doing anything when no program with an uninstaller is selected, when busy,
    /// or when the user says no. A null exit code means the uninstaller gave no result: the reason
    /// (or a default text) is shown with buttons, and the user can retry through "Já terminei" or
    /// go back.
    /// </summary>
    public async Task UninstallSelectedAsync()
    {
        if (Selected is not { } p || _busy || !p.HasUninstaller)
        {
            return;
        }

        var confirm = Confirm($"Desinstalar \"{p.Name}\"?\n\nO desinstalador do próprio programa vai abrir. Depois o SuperPack procura o que sobrou e mostra para você escolher o que apagar.");
        if (!confirm)
        {
            return;
        }

        _busy = true;
        _current = p;
        _currentName = p.Name;
        _target = ScanTarget.From(p);
        ShowWork($"Desinstalando {p.Name}", "Conclua a desinstalação na janela do programa. Quando terminar, o SuperPack procura os resquícios sozinho.", false);
        var (code, why) = await Task.Run(() => _svc.RunUninstaller(p, false, 1800000));
        if (code is null)
        {
            ShowWork($"Desinstalando {p.Name}", why.Length > 0 ? why : "O desinstalador não respondeu.", true);
            return;
        }

        await ContinueAfterUninstallAsync(automatic: true);
    }

    /// <summary>Depois do desinstalador: se o programa ainda aparece na lista e a chamada veio sozinha, pede
    /// para o usuário confirmar com "Já terminei"; senão procura os resquícios.</summary>
    private async Task ContinueAfterUninstallAsync(bool automatic = false)
    {
        if (_current is null || _target is null)
        {
            ShowList();
            return;
        }

        var listed = await Task.Run(() => _svc.StillListed(_current));
        if (listed && automatic)
        {
            ShowWork("O programa ainda aparece como instalado", "Se você cancelou a desinstalação, volte e tente de novo. Se ela terminou mesmo e o programa só demora para sair da lista, clique em \"Já terminei\".", true);
            return;
        }

        await ScanAsync(_target, _currentName, listed);
    }

    /// <summary>
    /// The program is still installed here, so the scan is told so and every Safe result is
    /// downgraded to Review.
    /// </summary>
    public async Task ScanSelectedAsync()
    {
        var p = Selected;
        if (p is null || _busy)
        {
            return;
        }

        _busy = true;
        _current = p;
        _currentName = p.Name;
        _target = ScanTarget.From(p);
        await ScanAsync(_target, p.Name, true);
    }

    /// <summary>
    /// The busy check comes before validation, so no warning appears while busy. Fewer than 3
    /// characters after trimming, or a name that normalizes to one still in the list, only shows a
    /// notice. The target carries just the typed name.
    /// </summary>
    public async Task ScanByNameAsync()
    {
        var name = _nameBox.Text.Trim();
        if (_busy)
        {
            return;
        }

        if (name.Length < 3)
        {
            _listNotice.ForeColor = Theme.StatusWarning;
            _listNotice.Text = "Digite o nome do programa (pelo menos 3 letras).";
            return;
        }

        var norm = LeftoverGuard.Norm(name);
        if (_programs.Any(p => LeftoverGuard.Norm(p.Name) == norm))
        {
            _listNotice.ForeColor = Theme.StatusWarning;
            _listNotice.Text = "\"" + name + "\" ainda está instalado. Para desinstalar e limpar, escolha ele na lista.";
            return;
        }

        _busy = true;
        _current = null;
        _currentName = name;
        _target = new ScanTarget { Name = name };
        await ScanAsync(_target, name, false);
    }

    /// <summary>
    /// Rereads the installed programs so the scanner can compare against them. Any exception ends
    /// on the work view with buttons, and _busy stays set until the user goes back.
    /// </summary>
    private async Task ScanAsync(ScanTarget target, string name, bool stillInstalled = false)
    {
        ShowWork($"Procurando o que \"{name}\" deixou", "Olhando pastas, atalhos, o registro, as tarefas agendadas e os serviços. Isso leva alguns segundos.", false);
        try
        {
            // Só os outros programas (hive+chave diferente, e só quando o KeyPath do alvo não é vazio — senão todos comparavam e saíam excluídos): as exceções do scanner conferem que o alvo não é de mais ninguém.
            var now = await Task.Run(() => _svc.Programs());
            var others = now.Where(o => o.Hive != target.Hive || !(target.KeyPath.Length > 0 && string.Equals(o.KeyPath, target.KeyPath, StringComparison.OrdinalIgnoreCase))).ToList();
            var found = await Task.Run(() => _svc.FindLeftovers(target, others));
            _programs = now; // um programa novo instalado durante isso também aparece depois
            if (stillInstalled)
            {
                // Programa ainda instalado: o que era seguro passa para conferir, com o motivo explicado.
                found = found.Select(i => i.Safety == LeftoverSafety.Safe ? i.WithSafety(LeftoverSafety.Review, "O programa ainda aparece como instalado: " + char.ToLowerInvariant(i.Reason[0]) + i.Reason[1..]) : i).ToList();
            }

            ShowResults(name, found, stillInstalled);
        }
        catch (Exception e)
        {
            ShowWork("Não deu para procurar", e.Message, true);
        }
    }

    // ------------------------------- tela de resquícios com checklist ------------------------------

    private void BuildResult()
    {
        // The fill list is added first and the title last, so the title, note and button bar dock
        // before the list takes the remaining space.
        _resTitle.Dock = DockStyle.Top;
        _resTitle.Height = 34;
        _resTitle.ForeColor = Theme.Text;
        _resTitle.Font = Head;
        _resNote.Dock = DockStyle.Top;
        _resNote.Height = 46;
        _resNote.ForeColor = Theme.TextMuted;
        _resNote.Font = Small;
        _resList.Dock = DockStyle.Fill;
        _resList.FlowDirection = FlowDirection.TopDown;
        _resList.WrapContents = false;
        _resList.AutoScroll = true;
        _resList.BackColor = Theme.Background;
        // Rows follow the panel width minus 8, but never below 300.
        _resList.Resize += (_, _) => { foreach (Control c in _resList.Controls) c.Width = Math.Max(300, _resList.ClientSize.Width - 8); };
        var resBottom = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Theme.Background };
        _resRemove = Btn("Remover os marcados", 210, true, () => RemoveSelectedAsync());
        _resRemove.Location = new Point(0, 8);
        _resSafe = Btn("Marcar só os seguros", 200, false, MarkSafeOnly);
        _resSafe.Location = new Point(222, 8);
        // Starts a reload and shows the list at once; the rows refill when the read finishes.
        _resBack = Btn("Voltar à lista", 150, false, () => { LoadAsync(); ShowList(); });
        _resBack.Location = new Point(434, 8);
        _resBackup = Btn("Abrir pasta do backup", 200, false, OpenBackup);
        _resBackup.Location = new Point(596, 8);
        _resBackup.Visible = false;
        resBottom.Controls.Add(_resRemove);
        resBottom.Controls.Add(_resSafe);
        resBottom.Controls.Add(_resBack);
        resBottom.Controls.Add(_resBackup);
        _resultView.Controls.Add(_resList);
        _resultView.Controls.Add(resBottom);
        _resultView.Controls.Add(_resNote);
        _resultView.Controls.Add(_resTitle);
    }

    /// <summary>
    /// Marshals to the UI thread, clears _busy and any earlier backup link, and disposes the old
    /// rows before building new ones. No leftovers disables remove and mark-safe. Otherwise the
    /// note counts Safe items against all the rest, and Safe rows start checked while Review rows
    /// start unchecked.
    /// </summary>
    private void ShowResults(string name, List<Leftover> items, bool stillInstalled = false)
    {
        if (InvokeRequired)
        {
            Invoke(() => ShowResults(name, items, stillInstalled));
            return;
        }

        _workView.Visible = false;
        _listView.Visible = false;
        _resultView.Visible = true;
        _busy = false;
        _backupFolder = "";
        _resBackup.Visible = false;
        _resList.SuspendLayout();
        // Copies the controls first, because removing from the collection while looping over it
        // would change it mid-loop.
        foreach (var c in _resList.Controls.Cast<Control>().ToList())
        {
            _resList.Controls.Remove(c);
            c.Dispose();
        }

        _resRows.Clear();
        _resTitle.Text = "O que sobrou de \"" + name + "\"";
        if (items.Count == 0)
        {
            _resNote.ForeColor = Theme.StatusOk;
            _resNote.Text = "Não sobrou nada: o PC está limpo.";
            _resRemove.Enabled = _resSafe.Enabled = false;
        }
        else
        {
            var safe = items.Count(i => i.Safety == LeftoverSafety.Safe);
            var review = items.Count - safe;
            _resNote.ForeColor = Theme.TextMuted;
            _resNote.Text = (stillInstalled ? "ATENÇÃO: este programa ainda aparece como instalado, então tudo vem para conferir: para removê-lo por inteiro use \"Desinstalar e limpar\". " : "") + safe + " itens seguros (já marcados)" + (review > 0 ? " e " + review + " para conferir (desmarcados)" : "") + ". Pastas e arquivos vão para a Lixeira; o registro, as tarefas e os serviços são salvos em backup antes de apagar. Nada é apagado sem você clicar em \"Remover\".";
            AddGroup("SEGUROS: têm o nome do programa e nada que pareça seu (mesmo assim, dê uma olhada)", items.Where(i => i.Safety == LeftoverSafety.Safe), true);
            AddGroup("CONFERIR: podem ser de outros programas, marque só se tiver certeza", items.Where(i => i.Safety == LeftoverSafety.Review), false);
            _resSafe.Enabled = true;
            UpdateRemoveButton();
        }

        _resList.ResumeLayout();
        // Sets widths here, since the panel size may not have changed and Resize would not fire.
        foreach (Control c in _resList.Controls)
        {
            c.Width = Math.Max(300, _resList.ClientSize.Width - 8);
        }
    }

    /// <summary>
    /// An empty group adds nothing, not even its header. Each row shows the kind text plus the size
    /// when it is known, and its tooltip is the reason. Toggling any row rechecks whether Remove
    /// can be used.
    /// </summary>
    private void AddGroup(string title, IEnumerable<Leftover> group, bool on)
    {
        var list = group.ToList();
        if (list.Count == 0)
        {
            return;
        }

        _resList.Controls.Add(new Label { Text = title, Height = 30, Width = 600, Margin = new Padding(0, 8, 0, 2), ForeColor = on ? Theme.StatusOk : Theme.StatusWarning, Font = new Font(Theme.Family, 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft });
        foreach (var it in list)
        {
            var row = new UtilCheckRow { Title = it.Display, Checked = on, BackColor = Theme.Background, Margin = new Padding(0) };
            var extra = it.Bytes > 0 ? " · " + FormatSize(it.Bytes) : "";
            row.SetStatus(it.KindText + extra, on ? Theme.TextMuted : Theme.StatusWarning);
            _tip.SetToolTip(row, it.Reason);
            row.CheckedChanged += (_, _) => UpdateRemoveButton();
            _resList.Controls.Add(row);
            _resRows.Add((row, it));
        }

        UpdateRemoveButton();
    }

    /// <summary>
    /// Remove is enabled when at least one row is checked and nothing is running.
    /// </summary>
    private void UpdateRemoveButton() => _resRemove.Enabled = _resRows.Any(r => r.Row.Checked) && !_busy;

    /// <summary>
    /// Checks exactly the Safe rows and unchecks every Review row.
    /// </summary>
    private void MarkSafeOnly()
    {
        foreach (var (row, item) in _resRows)
        {
            row.Checked = item.Safety == LeftoverSafety.Safe;
        }
    }

    /// <summary>
    /// Takes the checked rows at click time. The confirmation counts how many chosen items are in
    /// Review and names the program by _currentName, which is also the name passed to the service.
    /// </summary>
    public async Task RemoveSelectedAsync()
    {
        var chosen = _resRows.Where(r => r.Row.Checked).Select(r => r.Item).ToList();
        if (chosen.Count == 0 || _busy)
        {
            return;
        }

        var review = chosen.Count(i => i.Safety == LeftoverSafety.Review);
        if (!Confirm($"Remover {chosen.Count}" + (chosen.Count == 1 ? " item" : " itens") + " de \"" + _currentName + "\"?" + (review > 0 ? "\n\n" + review + " deles estão em \"conferir\": só confirme se tiver certeza de que são do programa." : "") + "\n\nPastas e arquivos vão para a Lixeira. Cada chave do registro é salva num backup antes de ser apagada."))
        {
            return;
        }

        _busy = true;
        _resRemove.Enabled = _resSafe.Enabled = false;
        _resNote.ForeColor = Theme.TextMuted;
        _resNote.Text = "Removendo…";
        var rep = await Task.Run(() => _svc.Remove(_currentName, chosen));
        _busy = false;
        _backupFolder = rep.BackupFolder;
        // The report is applied on the UI thread through Ui.
        Ui(() => ApplyRemoval(rep));
    }

    /// <summary>
    /// Marks each reported item "Removido" or shows its error message, and unchecks it. Removed
    /// rows are disabled, while failed rows stay enabled for another try. Mark-safe stays usable
    /// only while some row is still enabled.
    /// </summary>
    private void ApplyRemoval(RemovalReport rep)
    {
        foreach (var r in rep.Results)
        {
            var row = _resRows.First(x => ReferenceEquals(x.Item, r.Item)).Row;
            row.SetStatus(r.Ok ? "Removido" : r.Message, r.Ok ? Theme.StatusOk : Theme.StatusWarning);
            row.Checked = false;
            row.Enabled = !r.Ok; // o que deu certo some da escolha; o que falhou continua, para tentar de novo
        }

        _resNote.ForeColor = rep.Failed == 0 ? Theme.StatusOk : Theme.StatusWarning;
        _resNote.Text = rep.Removed + (rep.Removed == 1 ? " item removido" : " itens removidos") + (rep.FreedBytes > 0 ? " (" + FormatSize(rep.FreedBytes) + " liberados)" : "") + (rep.Failed > 0 ? ". " + rep.Failed + " não deu: veja o motivo ao lado." : ".") + " O backup do registro e o relatório estão na pasta do backup.";
        _resBackup.Visible = true;
        _resSafe.Enabled = _resRows.Any(x => x.Row.Enabled);
        UpdateRemoveButton();
    }

    /// <summary>Abre a pasta do backup no Explorer para o usuário ver de perto o que foi salvo antes de remover.</summary>
    private void OpenBackup()
    {
        try
        {
            if (_backupFolder.Length > 0 && Directory.Exists(_backupFolder))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _backupFolder + "\"") { UseShellExecute = true });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The tooltip is a component, not a child control, so it is not disposed with the page's
    /// controls and is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose();
        }

        base.Dispose(disposing);
    }
}
