/*
 * Builds a WinForms tab that lists Windows restore points from a RestorePointService, creates a
 * new point with an optional name, and rolls back to an existing point after a confirmation
 * prompt. The constructor lays out the controls and waits until the handle exists before loading.
 * RefreshAsync reloads the list, and SetRows rebuilds one RestoreRow per point, wiring each row's
 * restore request back to RestoreAsync. CreateAsync and RestoreAsync share the _busy flag through
 * SetBusy and return early while it is set. _refreshing separately stops overlapping reloads.
 */
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Restore;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Aba de restauração: o usuário cria um ponto de restauração do Windows e pode voltar
/// para um ponto existente, depois de confirmar.
/// </summary>
public sealed class RestorePage : UserControl
{
    /// <summary>
    /// Used only when the constructor receives no service. Because the field is static and public,
    /// replacing it affects every page built afterwards.
    /// </summary>
    public static Func<RestorePointService> ServiceFactory = () => new RestorePointService(null, null, null, 15);
    /// <summary>
    /// Returns true to go ahead. The constructor's default dialog preselects the second button (No)
    /// and counts only Yes as consent.
    /// </summary>
    public Func<string, bool> Confirm { get; set; }
    /// <summary>
    /// Read once per rebuild in SetRows, so every row in one list is built against the same
    /// instant.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;
    /// <summary>
    /// When false, neither HandleCreated nor VisibleChanged loads anything, and RefreshAsync must
    /// be called explicitly.
    /// </summary>
    public static bool AutoLoad = true;
    public IReadOnlyList<RestoreRow> Rows => _rows;
    public ModernButton CreateButton => _create;
    public TextBox NameBox => _name;
    public string NoticeText => _notice.Text;
    /// <summary>
    /// Returns an empty string while the empty-state label is hidden, so callers see the message
    /// only when it is on screen.
    /// </summary>
    public string EmptyText => _empty.Visible ? _empty.Text : "";
    public string CountText => _count.Text;

    private readonly RestorePointService _service;
    private readonly TextBox _name = new();
    private readonly ModernButton _create = new();
    private readonly Label _notice;
    private readonly Label _count;
    private readonly Label _empty;
    private readonly FlowLayoutPanel _list;
    private readonly List<RestoreRow> _rows = new();
    private string _noticeText = "";
    /// <summary>
    /// Set only for the duration of a create or restore, through SetBusy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Becomes true after the first load attempt, whether it succeeded or failed.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Guards RefreshAsync against running twice at once.
    /// </summary>
    private bool _refreshing;

    public RestorePage(RestorePointService service = null)
    {
        _service = service ?? ServiceFactory();
        Confirm = msg => AppDialog.Show(this, msg, "SuperPack Ultimate", MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 16);

        var title = new Label
        {
            Text = "RESTAURAÇÃO", Dock = DockStyle.Top, Height = 44,
            ForeColor = Theme.Text, Font = Theme.FontTitle,
        };
        var sub = new Label
        {
            Text = "Uma segurança a mais: salve o estado do Windows agora e volte para ele se algo der errado.",
            Dock = DockStyle.Top, Height = 30, ForeColor = Theme.TextMuted, Font = Theme.FontBody,
        };

        // Criar ponto: nome (opcional) + botão na mesma linha, como os demais inputs do app.
        RoundedPanel create = new()
        {
            Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Dock = DockStyle.Top, Height = 128, Padding = new Padding(22, 18, 22, 18),
        };
        create.Controls.Add(new Label
        {
            Text = "Criar um ponto de restauração",
            Location = new Point(22, 16), AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 11.5f, FontStyle.Bold), BackColor = Theme.Surface,
        });
        create.Controls.Add(new Label
        {
            Text = "Guarda como estão agora as configurações, os programas e os drivers do Windows. " +
                   "Seus arquivos pessoais não entram.",
            Location = new Point(22, 44), Size = new Size(560, 38),
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f), BackColor = Theme.Surface,
        });

        RoundedPanel nameWrap = new()
        {
            Radius = 10, BackColor = Theme.Background, BorderColor = Theme.Border,
            Location = new Point(22, 84), Size = new Size(330, 34), Padding = new Padding(12, 8, 10, 4),
        };
        _name.BorderStyle = BorderStyle.None;
        _name.BackColor = Theme.Background;
        _name.ForeColor = Theme.Text;
        _name.Font = new Font(Theme.Family, 9.5f);
        _name.PlaceholderText = "Nome do ponto (opcional)";
        // Caps the name that CreateAsync passes to the service.
        _name.MaxLength = 40;
        _name.Dock = DockStyle.Fill;
        nameWrap.Controls.Add(_name);
        create.Controls.Add(nameWrap);

        _create.Text = "Criar ponto agora";
        _create.Radius = 10;
        _create.Size = new Size(200, 36);
        _create.Location = new Point(364, 83);
        _create.Cursor = Cursors.Hand;
        _create.Font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
        _create.FillColor = Theme.Accent;
        _create.HoverColor = Theme.AccentHover;
        _create.BorderColor = Theme.Accent;
        _create.ForeColor = Theme.OnAccent;
        // Any exception from CreateAsync surfaces inside this event handler, not to a caller.
        _create.Click += async (_, _) => await CreateAsync();
        create.Controls.Add(_create);

        _notice = new Label
        {
            Dock = DockStyle.Top, Height = 34, ForeColor = Theme.TextMuted,
            Font = Theme.FontStrong, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
        };

        // Cabeçalho da lista: título + contagem + atualizar.
        Panel bar = new() { Dock = DockStyle.Top, Height = 36, BackColor = Theme.Background };
        bar.Controls.Add(new Label
        {
            Text = "PONTOS DE RESTAURAÇÃO", Dock = DockStyle.Left, AutoSize = false, Width = 230,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
        });
        _count = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f),
        };
        bar.Controls.Add(_count);
        var refresh = new Label
        {
            Text = "Atualizar", Dock = DockStyle.Right, Width = 90, TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand, ForeColor = Theme.Accent, Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            AccessibleRole = AccessibleRole.PushButton,
        };
        refresh.Click += async (_, _) => await RefreshAsync();
        bar.Controls.Add(refresh);

        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Theme.Background,
        };
        // Keeps every row as wide as the list whenever the list is resized.
        _list.Resize += (_, _) => LayoutRows();

        _empty = new Label
        {
            Dock = DockStyle.Top, Height = 60, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Theme.TextMuted, Font = Theme.FontBody, Visible = false,
        };

        // Ordem de empilhar: o que é Top precisa vir por último no Controls.
        Controls.Add(_list);    // Fill
        Controls.Add(_empty);   // Top
        Controls.Add(bar);      // Top
        Controls.Add(_notice);  // Top
        Controls.Add(create);   // Top
        // The title and subtitle are still added but collapsed and hidden, so the visible page
        // starts at the create panel.
        sub.Height = 0;
        sub.Visible = false;
        Controls.Add(sub);      // Top
        title.Height = 0;
        title.Visible = false;
        Controls.Add(title);    // Top

        // Carrega ao aparecer (não no construtor — o app pode nem abrir a aba).
        HandleCreated += async (_, _) => { if (AutoLoad && !_loaded) await RefreshAsync(); };
        // Reloads each time the tab is shown again. It waits until after the first load and skips
        // while a create or restore is running.
        VisibleChanged += async (_, _) => { if (Visible && AutoLoad && _loaded && !_busy) await RefreshAsync(); };
    }

    public async Task RefreshAsync()
    {
        // A second call during a reload returns at once without waiting, so that caller does not
        // get a fresh list.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            await RefreshCoreAsync();
        }
        finally
        {
            // Cleared even when the core throws, so later refreshes are not locked out.
            _refreshing = false;
        }
    }

    private async Task RefreshCoreAsync()
    {
        // Placeholder shown in the count label until the list arrives.
        _count.Text = "carregando…";
        IReadOnlyList<RestorePoint> points;
        try
        {
            points = await _service.ListAsync();
        }
        catch (Exception ex)
        {
            // Marca carregado: se ficasse false, a aba ficaria tentando sozinha a cada vez que aparece.
            _loaded = true;
            // Clears rows from any earlier load so they are not shown beside the error.
            SetRows(Array.Empty<RestorePoint>());
            // Set after SetRows because SetRows overwrites both the text and the visibility of
            // _empty.
            _empty.Text = "Não consegui ler os pontos do Windows: " + ex.Message;
            _empty.Visible = true;
            _count.Text = "";
            return;
        }
        _loaded = true;
        SetRows(points);
    }

    private void SetRows(IReadOnlyList<RestorePoint> points)
    {
        // Layout is suspended while old rows are removed and new ones are added, then resumed once
        // at the end.
        _list.SuspendLayout();
        foreach (var old in _rows)
        {
            _list.Controls.Remove(old);
            // The page created these rows, so it disposes them once they leave the list.
            old.Dispose();
        }
        _rows.Clear();

        DateTime now = Now();
        foreach (var p in points)
        {
            var row = new RestoreRow(p, now);
            // Each handler captures its own row, so the restore targets the point that row shows.
            row.RestoreRequested += async (_, _) => await RestoreAsync(row);
            _rows.Add(row);
            _list.Controls.Add(row);
        }
        LayoutRows();
        _list.ResumeLayout(true);

        // The empty label shows only for zero points, and the same text is rewritten on every
        // rebuild.
        _empty.Visible = points.Count == 0;
        _empty.Text = "Nenhum ponto de restauração neste PC ainda. Crie o primeiro acima.";
        // For example, 1 point gives "1 ponto", 3 give "3 pontos", and 0 leaves the label blank.
        _count.Text = points.Count == 0 ? "" : points.Count + (points.Count == 1 ? " ponto" : " pontos");
    }

    private void LayoutRows()
    {
        // Rows are 4 pixels narrower than the list's client area. A width of 600 gives rows of
        // 596, and a list not yet sized (width 0 or less) leaves the rows as they are.
        int width = _list.ClientSize.Width - 4;
        if (width <= 0) return;
        foreach (var r in _rows)
            if (r.Width != width) r.Width = width;
    }

    private void SetNotice(string text, bool ok)
    {
        _noticeText = text;
        _notice.Text = text;
        // An empty notice uses the muted colour, a success uses StatusOk, and anything else uses
        // StatusWarning.
        _notice.ForeColor = text.Length == 0
            ? Theme.TextMuted
            : ok ? Theme.StatusOk : Theme.StatusWarning;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _create.Enabled = !busy;
        // Disables every current row's restore action along with the create button.
        foreach (var r in _rows) r.Busy = busy;
    }

    public async Task CreateAsync()
    {
        if (_busy) return;
        SetBusy(true);
        _create.Text = "Criando…";
        SetNotice("Criando o ponto de restauração… isso leva alguns segundos.", true);
        try
        {
            // The name may be empty; the service receives whatever the box holds.
            var r = await _service.CreateAsync(_name.Text);
            // Cleared only on success, so a failed attempt keeps the typed name.
            if (r.Ok) _name.Text = "";
            SetNotice(r.Ok ? "Ponto criado: " + r.Point.Description : r.Message, r.Ok);
            // The reload runs while the page is still busy, and rows are rebuilt before the
            // finally block re-enables them.
            await RefreshAsync();
        }
        finally
        {
            // Runs even if the service throws, so the button label and enabled state are always
            // restored.
            _create.Text = "Criar ponto agora";
            SetBusy(false);
        }
    }

    public async Task RestoreAsync(RestoreRow row)
    {
        if (_busy) return;
        var p = row.Point;
        // The description is appended in parentheses only when it is non-empty, e.g. the row's
        // date text followed by " (Antes do driver)".
        string when = row.DateText + (p.Description.Length > 0 ? " (" + p.Description + ")" : "");
        string warn =
            "Voltar o Windows para " + when + "?\n\n" +
            "• Programas, drivers e configurações mudados depois desse momento serão desfeitos.\n" +
            "• Seus arquivos pessoais (documentos, fotos, jogos salvos) não são apagados.\n" +
            "• O PC vai reiniciar e a restauração termina durante o reinício. Pode levar alguns minutos.\n\n" +
            "Salve o que estiver aberto antes de continuar. Restaurar agora?";
        // A cancel returns before anything is marked busy or shown.
        if (!Confirm(warn)) return;

        SetBusy(true);
        SetNotice("Preparando a restauração…", true);
        try
        {
            var r = await _service.RestoreAsync(p);
            // The notice shows the service's own message, coloured by whether it reported success.
            SetNotice(r.Message, r.Ok);
        }
        finally
        {
            SetBusy(false);
        }
    }
}
