/*
 * Provides the technician's remote-attendance page. The technician enters a customer name, a
 * remote ID and a password, which go to a RemoteAttendanceService to start a session. While a
 * session is active, a card collects notes until the session is ended. Below it, past attendance
 * records from the service's store are listed with search, reconnect, note editing and deletion.
 * The view holds no session state of its own: after each action it re-reads the service through
 * RefreshStatus, ShowActive and RefreshHistory. Each of those ends in LayoutAll, which places
 * every card by hand, stacking heights from top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Support;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Acesso remoto de atendimento (técnico). O técnico digita o ID + a senha que o cliente passa e o
/// app conecta pelo RustDesk. Abaixo, o histórico dos clientes atendidos — guardado apenas
/// neste PC e nunca salva a senha.
/// </summary>
public sealed class TechRemoteView : UserControl
{
    /// <summary>
    /// Read once, in the constructor, so replacing it only affects views created afterwards. The
    /// default passes null for all three constructor arguments.
    /// </summary>
    public static Func<RemoteAttendanceService> ServiceFactory = () => new RemoteAttendanceService(null, null, null);

    /// <summary>
    /// Caps how many history rows are built per refresh. The count label still reports the full
    /// number of search hits.
    /// </summary>
    private const int MaxRows = 60;

    /// <summary>
    /// Source of readiness, the active session and the stored records. The view re-queries it
    /// rather than caching any of these.
    /// </summary>
    private readonly RemoteAttendanceService _svc;

    private readonly RoundedPanel _head;
    private readonly RoundedPanel _connectCard, _activeCard, _histCard;

    private readonly Label _title, _desc, _status, _notice, _activeTitle, _histTitle, _histCount, _histEmpty;
    private readonly Label _lblCustomer, _lblId, _lblPass, _lblNotes;
    private readonly TextBox _customer, _id, _pass, _notes;
    private readonly TextBox _search;
    private readonly ModernButton _prepare, _connect, _end;

    /// <summary>
    /// Rows currently on screen. Each owns a panel inside _histCard, and RefreshHistory removes and
    /// disposes them before building new ones.
    /// </summary>
    private readonly List<RowUi> _rows = new();

    public TechRemoteView()
    {
        // Must run first: the RefreshStatus and RefreshHistory calls at the end of the constructor
        // read _svc.
        _svc = ServiceFactory();
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        // Local helper so the four cards share radius, colours and border, differing only by Name.
        RoundedPanel Card(string name) => new()
        {
            Radius = 16,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Name = name,
        };

        // ---- Cabeçalho: explica o fluxo e mostra se o RustDesk está pronto.
        _head = Card("remote-head");
        _title = MakeLabel("Atendimento remoto", HeadFont, Theme.Text);
        _title.AutoSize = true;
        _desc = MakeLabel("Conecte ao PC do cliente com o ID e a senha que ele passou (o cliente abre o Acesso remoto na tela de login ou na aba Suporte). A tela remota abre no RustDesk. O histórico dos clientes atendidos fica só neste PC e nunca guarda a senha.", BodyFont, Theme.TextMuted);
        _status = MakeLabel("", CapFont, Theme.TextMuted, "remote-status");
        // Shown only while the service reports not ready; RefreshStatus toggles it.
        _prepare = MakeButton("Baixar o RustDesk", "remote-prepare", 220, 38, false, 9.5f);
        _head.Controls.AddRange(new Control[] { _title, _desc, _status, _prepare });
        Controls.Add(_head);

        // ---- Tela de conexão: nome, ID, senha do passo único + Conectar.
        _connectCard = Card("remote-connect-card");

        _lblCustomer = MakeLabel("NOME DO CLIENTE (para o histórico)", LabelFont, Theme.TextMuted);
        _lblId = MakeLabel("ID DO CLIENTE", LabelFont, Theme.TextMuted);
        _lblPass = MakeLabel("SENHA QUE O CLIENTE PASSOU", LabelFont, Theme.TextMuted);

        _customer = MakeTextBox("remote-customer", "Ex.: João, PC do escritório");
        _customer.MaxLength = 80;
        _id = MakeTextBox("remote-id", "123 456 789");
        _id.MaxLength = 20;
        _pass = MakeTextBox("remote-pass", "senha de uso único", password: true);
        _pass.MaxLength = 64;

        _connect = MakeButton("Conectar", "remote-connect", 200, 44, true, 10.5f);

        _notice = MakeLabel("", CapFont, Theme.TextMuted, "remote-notice");

        _connectCard.Controls.AddRange(new Control[] { _lblCustomer, _customer, _lblId, _id, _lblPass, _pass, _connect, _notice });
        Controls.Add(_connectCard);

        // Enter in the ID box moves on to the password instead of being typed. SuppressKeyPress
        // keeps the key from reaching the box.
        _id.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                _pass.Focus();
            }
        };
        // Enter in the password box starts the connection, the same path as the Conectar button.
        _pass.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                Connect();
            }
        };

        // ---- Card ativo: o que está sendo feito nesse atendimento + encerrar.
        _activeCard = Card("remote-active-card");
        // Hidden until ShowActive finds an active session in the service.
        _activeCard.Visible = false;
        _activeTitle = MakeLabel("", new Font(Theme.Family, 12, FontStyle.Bold), Theme.Accent, "remote-active");
        _lblNotes = MakeLabel("ANOTAÇÕES DESTE ATENDIMENTO", LabelFont, Theme.TextMuted);
        _notes = MakeTextBox("remote-notes", "O que está sendo feito, o que ficou pendente…");
        _notes.Multiline = true;
        _notes.AcceptsReturn = true;
        _notes.ScrollBars = ScrollBars.Vertical;
        _notes.MaxLength = 4000;
        _end = MakeButton("Encerrar atendimento", "remote-end", 240, 44, false, 10.5f);

        _activeCard.Controls.AddRange(new Control[] { _activeTitle, _lblNotes, _notes, _end });
        Controls.Add(_activeCard);

        // ---- Histórico de clientes atendidos.
        _histCard = Card("remote-history-card");
        _histTitle = MakeLabel("Clientes atendidos", new Font(Theme.Family, 12, FontStyle.Bold), Theme.Text);
        _histCount = MakeLabel("", BodyFont, Theme.TextMuted, "remote-count");
        _search = MakeTextBox("remote-search", "Buscar por nome, ID ou anotação");
        _histEmpty = MakeLabel("Nenhum atendimento ainda. Quando você conectar a um cliente, ele aparece aqui.", BodyFont, Theme.TextMuted, "remote-empty");

        _histCard.Controls.AddRange(new Control[] { _histTitle, _histCount, _search, _histEmpty });
        Controls.Add(_histCard);

        // Every keystroke in the search box rebuilds all history rows from a fresh Load.
        _search.TextChanged += (_, _) => RefreshHistory();
        _connect.Click += (_, _) => Connect();
        _end.Click += (_, _) => EndAttendance();
        // The download is awaited so the UI keeps responding. PrepareAsync turns service
        // exceptions into an error result.
        _prepare.Click += async (_, _) => await PrepareAsync();
        Resize += (_, _) => LayoutAll();
        // Re-reads status and history from the service each time the view becomes visible again.
        VisibleChanged += (_, _) => { if (Visible) { RefreshStatus(); RefreshHistory(); } };

        // Initial fill; both calls finish with LayoutAll, so the cards get their first positions
        // here.
        RefreshStatus();
        RefreshHistory();
    }

    // ---------- testáveis ----------

    public RemoteAttendanceService Service => _svc;

    /// <summary>
    /// Accessors that let tests drive the controls and read texts without reaching into private
    /// fields.
    /// </summary>
    public TextBox CustomerBox => _customer;
    public TextBox IdBox => _id;
    public TextBox PasswordBox => _pass;
    public TextBox NotesBox => _notes;
    public TextBox SearchBox => _search;
    public ModernButton ConnectButton => _connect;
    public ModernButton EndButton => _end;
    public ModernButton PrepareButton => _prepare;
    public string NoticeText => _notice.Text;
    public string StatusText => _status.Text;

    public bool ActiveVisible => _activeCard.Visible;
    public string ActiveText => _activeTitle.Text;

    /// <summary>
    /// Counts built rows, which is at most MaxRows, not the number of stored records.
    /// </summary>
    public int RowCount => _rows.Count;
    public string RowTitle(int i) => _rows[i].Title.Text;
    public string RowSub(int i) => _rows[i].Sub.Text;
    public ModernButton RowAgainButton(int i) => _rows[i].Again;
    public ModernButton RowNotesButton(int i) => _rows[i].Notes;
    public ModernButton RowDeleteButton(int i) => _rows[i].Delete;
    public string CountText => _histCount.Text;

    // ---------- estado ----------

    private void RefreshStatus()
    {
        // viaInstalled only picks the wording of the ready message, according to whether
        // InstalledPath returns a non-empty path.
        bool ready = _svc.IsReady();
        bool viaInstalled = _svc.Remote.InstalledPath().Length > 0;
        _status.Text = ready
            ? (viaInstalled ? "RustDesk pronto neste PC (o que já está instalado)." : "RustDesk pronto neste PC (versão 1.5.3 baixada pelo SuperPack).")
            : "O RustDesk ainda não está preparado neste PC.";
        _status.ForeColor = ready ? Theme.StatusOk : Theme.StatusWarning;
        _prepare.Visible = !ready;
        // Connecting needs RustDesk ready and no active session, so a second session cannot be
        // started from this form while one runs.
        _connect.Enabled = ready && _svc.Active is null;
        LayoutAll();
    }

    private async Task PrepareAsync()
    {
        // Disabled for the duration of the download so repeated clicks cannot start overlapping
        // preparations.
        _prepare.Enabled = false;
        _status.Text = "Baixando e conferindo o RustDesk…";
        _status.ForeColor = Theme.TextMuted;
        RemoteResult result;
        try { result = await _svc.PrepareAsync(null, CancellationToken.None); }
        catch (Exception ex) { result = new RemoteResult { Error = "Não deu certo: " + ex.Message }; }
        // The view may have been disposed while the download was awaited; touching its controls
        // then is avoided by returning.
        if (IsDisposed) return;
        _prepare.Enabled = true;
        // RefreshStatus rewrites the status text and colour, so any error has to be written after
        // it or it would be overwritten.
        RefreshStatus();
        if (!result.Ok)
        {
            _status.Text = result.Error;
            _status.ForeColor = Theme.StatusWarning;
            LayoutAll();
        }
    }

    /// <summary>
    /// Public so tests can trigger it directly. The service validates the inputs; on failure only
    /// the notice changes and the typed fields are kept.
    /// </summary>
    public void Connect()
    {
        var result = _svc.Connect(_customer.Text, _id.Text, _pass.Text);
        if (!result.Ok)
        {
            SetNotice(result.Error, warn: true);
            return;
        }

        // After a successful start the password is removed from the box so it does not remain on
        // screen.
        _pass.Clear();
        _pass.Text = "";
        // Falls back to the formatted ID when no name was given, e.g. "cliente " followed by
        // FormatId of the record's RemoteId.
        string who = result.Record.Customer.Length > 0 ? result.Record.Customer : "cliente " + RemoteSupportService.FormatId(result.Record.RemoteId);
        SetNotice("Conectando a " + who + "… a tela remota abre no RustDesk.", warn: false, ok: true);
        _notes.Text = "";
        // The order matters: ShowActive reveals the session card, RefreshHistory picks up the new
        // record, and RefreshStatus then disables Conectar because Active is no longer null.
        ShowActive();
        RefreshHistory();
        RefreshStatus();
    }

    /// <summary>
    /// The card's visibility follows _svc.Active exactly. The title reads like "Atendendo: João ·
    /// &lt;formatted ID&gt; · desde 14:05", and the name part is dropped when it is empty.
    /// </summary>
    private void ShowActive()
    {
        var act = _svc.Active;
        _activeCard.Visible = act is not null;
        if (act is not null)
        {
            _activeTitle.Text = "Atendendo: " + (act.Customer.Length > 0 ? act.Customer + "  ·  " : "")
                + RemoteSupportService.FormatId(act.RemoteId) + "  ·  desde " + act.StartedLocal.ToString("HH:mm");
        }
        LayoutAll();
    }

    private void EndAttendance()
    {
        // The notes typed during the session are handed to the service here. On failure the active
        // card stays as it is and only the notice shows the error.
        var result = _svc.EndActive(_notes.Text);
        if (!result.Ok)
        {
            SetNotice(result.Error, warn: true);
            return;
        }
        // Record is read with ?., so FormatDuration receives null when the result carries no
        // record.
        SetNotice("Atendimento encerrado: " + RemoteAttendanceService.FormatDuration(result.Record?.Duration) + ". As anotações foram guardadas.", warn: false, ok: true);
        // ShowActive re-reads Active to decide whether the session card stays visible.
        ShowActive();
        RefreshHistory();
        RefreshStatus();
    }

    private void SetNotice(string text, bool warn, bool ok = false)
    {
        _notice.Text = text;
        // ok takes precedence over warn; with neither set, the notice uses the muted colour.
        _notice.ForeColor = ok ? Theme.StatusOk : (warn ? Theme.StatusWarning : Theme.TextMuted);
        LayoutAll();
    }

    // ---------- histórico ----------

    private static bool Matches(AttendanceRecord r, string q)
    {
        // An empty query matches every record.
        if (q.Length == 0) return true;
        // Only the digits of the query are compared with RemoteId, so a query typed with spaces
        // such as "123 456" is compared as "123456".
        string digits = new(q.Where(char.IsDigit).ToArray());
        // Name and notes use the full query, case-insensitive in the current culture. For "Ana
        // 12", a record matches if its name or notes contain "Ana 12" or its ID contains "12".
        return r.Customer.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.Notes.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (digits.Length > 0 && r.RemoteId.Contains(digits, StringComparison.Ordinal));
    }

    /// <summary>
    /// Public so tests can force a rebuild. It disposes the old rows, reloads the store, filters by
    /// the trimmed search text, updates the count and empty labels, and rebuilds the rows.
    /// </summary>
    public void RefreshHistory()
    {
        foreach (var row in _rows)
        {
            _histCard.Controls.Remove(row.Panel);
            row.Panel.Dispose();
        }
        _rows.Clear();

        var recs = _svc.Store.Load();
        string q = _search.Text.Trim();
        var filtered = recs.Where(r => Matches(r, q)).ToList();

        // Named records are grouped by lower-cased name and unnamed ones by ID. For example,
        // "Ana", "ana" and one unnamed record count as 2 clients.
        int distinctClients = recs.Select(r => r.Customer.Length > 0 ? r.Customer.ToLowerInvariant() : r.RemoteId).Distinct().Count();
        // Stays empty when there are no records. Example with 3 records, 2 clients and a search
        // with 1 hit: "3 atendimentos · 2 clientes · 1 na busca".
        _histCount.Text = recs.Count == 0
            ? ""
            : recs.Count + (recs.Count == 1 ? " atendimento" : " atendimentos") + "  ·  " + distinctClients + (distinctClients == 1 ? " cliente" : " clientes")
              + (q.Length > 0 ? "  ·  " + filtered.Count + " na busca" : "");

        // Only the first MaxRows filtered records, in the order Load returned them, get rows.
        foreach (var rec in filtered.Take(MaxRows))
            _rows.Add(MakeRow(rec));

        // The wording separates "no records at all" from "nothing matches the search". The label
        // is shown only when the filtered list is empty.
        _histEmpty.Text = recs.Count == 0 ? "Nenhum atendimento ainda. Quando você conectar a um cliente, ele aparece aqui." : "Nenhum atendimento encontrado para essa busca.";
        _histEmpty.Visible = filtered.Count == 0;

        LayoutAll();
    }

    /// <summary>
    /// Builds one history row and adds its panel to _histCard. Placement is left to LayoutAll; the
    /// button handlers capture this record instance.
    /// </summary>
    private RowUi MakeRow(AttendanceRecord rec)
    {
        ModernButton Small(string text, int w, string name) => new()
        {
            Text = text,
            Name = name,
            Radius = 8,
            Size = new Size(w, 30),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };

        var row = new RowUi { Record = rec };
        row.Panel = new RoundedPanel { Radius = 10, BackColor = Theme.Background, BorderColor = Theme.Border, Name = "remote-row" };

        row.Title = new Label
        {
            Text = (rec.Customer.Length > 0 ? rec.Customer : "Sem nome") + "  ·  " + RemoteSupportService.FormatId(rec.RemoteId),
            AutoSize = false,
            ForeColor = Theme.Text,
            Font = RowTitleFont,
            BackColor = Theme.Background,
        };
        // Notes are flattened to one line and cut to 90 characters plus an ellipsis, so a
        // 120-character note shows its first 90.
        string oneLineNotes = rec.Notes.Replace("\n", " ");
        row.Sub = new Label
        {
            Text = rec.StartedLocal.ToString("dd/MM/yyyy HH:mm") + "  ·  " + RemoteAttendanceService.FormatDuration(rec.Duration)
                   + (oneLineNotes.Length > 0 ? "  ·  " + (oneLineNotes.Length > 90 ? oneLineNotes[..90] + "…" : oneLineNotes) : ""),
            AutoSize = false,
            ForeColor = Theme.TextMuted,
            Font = RowSubFont,
            BackColor = Theme.Background,
        };
        row.Again = Small("Conectar de novo", 130, "remote-again");
        row.Notes = Small("Anotações", 90, "remote-notes-edit");
        row.Delete = Small("Excluir", 70, "remote-delete");

        // Each handler acts on the record captured from this Load. Edits and deletes address it by
        // Id in the store.
        row.Again.Click += (_, _) => Reconnect(rec);
        row.Notes.Click += (_, _) => EditNotes(rec);
        row.Delete.Click += (_, _) => DeleteRecord(rec);

        row.Panel.Controls.AddRange(new Control[] { row.Title, row.Sub, row.Again, row.Notes, row.Delete });
        _histCard.Controls.Add(row.Panel);
        return row;
    }

    /// <summary>
    /// Fills in the name and the formatted ID but clears the password, since each connection needs
    /// the new password the customer gives. Focus goes to the password box so typing can start at
    /// once.
    /// </summary>
    private void Reconnect(AttendanceRecord rec)
    {
        _customer.Text = rec.Customer;
        _id.Text = RemoteSupportService.FormatId(rec.RemoteId);
        _pass.Clear();
        SetNotice("Dados do cliente preenchidos. Digite a senha nova que ele passar e clique em Conectar.", warn: false, ok: false);
        ScrollControlIntoView(_pass);
        _pass.Focus();
    }

    private void EditNotes(AttendanceRecord rec)
    {
        // A null return means the dialog was cancelled, and nothing is written.
        string? edited = AttendanceNotesDialog.Edit(this, "Anotações: " + (rec.Customer.Length > 0 ? rec.Customer : RemoteSupportService.FormatId(rec.RemoteId)), rec.Notes);
        if (edited is null) return;
        // Saved by record Id. The list is then rebuilt so the row shows the new notes.
        _svc.Store.SetNotes(rec.Id, edited);
        RefreshHistory();
    }

    private void DeleteRecord(AttendanceRecord rec)
    {
        string label = rec.Customer.Length > 0 ? rec.Customer : RemoteSupportService.FormatId(rec.RemoteId);
        // The default button is No (Button2); any answer other than Yes leaves the record
        // untouched.
        if (AppDialog.Show(this, "Apagar do histórico o atendimento de " + label + " em " + rec.StartedLocal.ToString("dd/MM/yyyy HH:mm") + "?\n\nIsso não tem volta.",
            "Apagar atendimento", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        _svc.Store.Delete(rec.Id);
        RefreshHistory();
    }

    /// <summary>
    /// Holds the controls of one history row. The null! fields are all assigned in MakeRow before
    /// the row is used.
    /// </summary>
    private sealed class RowUi
    {
        public AttendanceRecord Record = null!;
        public RoundedPanel Panel = null!;
        public Label Title = null!;
        public Label Sub = null!;
        public ModernButton Again = null!;
        public ModernButton Notes = null!;
        public ModernButton Delete = null!;
    }

    // ---------- layout com altura automática ----------

    private static readonly Font HeadFont = new(Theme.Family, 14, FontStyle.Bold);
    private static readonly Font BodyFont = new(Theme.Family, 9.5f);
    private static readonly Font CapFont = new(Theme.Family, 9.5f, FontStyle.Bold);
    private static readonly Font LabelFont = new(Theme.Family, 8.5f, FontStyle.Bold);
    private static readonly Font BoxFont = new(Theme.Family, 11);
    private static readonly Font RowTitleFont = new(Theme.Family, 10.5f, FontStyle.Bold);
    private static readonly Font RowSubFont = new(Theme.Family, 9);

    /// <summary>
    /// Empty text measures as 0, so empty labels take no vertical space. Width is at least 100, and
    /// height 0 lets word-wrapping grow the measured height freely.
    /// </summary>
    private static int TextHeight(string text, Font f, int width) =>
        string.IsNullOrEmpty(text) ? 0 :
        TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

    /// <summary>
    /// Places every control in absolute coordinates, card by card, accumulating y. It ends by
    /// setting AutoScrollMinSize so the page scrolls over the total height.
    /// </summary>
    private void LayoutAll()
    {
        if (IsDisposed) return;
        // Card width is the client width minus the horizontal padding and a scrollbar, but never
        // below 640. Example: 1000 − 64 − 17 = 919, giving inner = 871.
        int width = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 640);
        // AutoScrollPosition is zero or negative when scrolled, so adding it places the cards
        // relative to the scrolled content.
        var offset = AutoScrollPosition;
        int x = Padding.Left + offset.X;
        int y = Padding.Top + offset.Y;
        int inner = width - 48;

        _title.Location = new Point(24, 16);
        _desc.SetBounds(24, 50, inner, TextHeight(_desc.Text, BodyFont, inner) + 2);
        int afterDesc = _desc.Bottom + 12;
        // While the prepare button is visible, the status text is narrowed by 240 so it does not
        // run under the 220-wide button.
        int statusH = TextHeight(_status.Text, CapFont, _prepare.Visible ? inner - 240 : inner);
        _status.SetBounds(24, afterDesc, _prepare.Visible ? inner - 240 : inner, statusH + 2);
        _prepare.Location = new Point(width - 24 - _prepare.Width, afterDesc - 6);
        // The header ends below whichever is lower, the status text or the visible button, plus 18
        // pixels of margin.
        int headerH = Math.Max(_status.Bottom, _prepare.Visible ? _prepare.Bottom : 0) + 18;
        _head.SetBounds(x, y, width, headerH);
        y += headerH + 12;

        // Card de conexão.
        int cy = 20;
        int gap = 14;
        // The three fields sit side by side only when inner is at least 628. For inner 871, fw =
        // min(260, 843/3 = 281) = 260.
        bool narrow = inner < 600 + gap * 2;
        int fw = narrow ? inner : Math.Min(260, (inner - gap * 2) / 3);
        if (!narrow)
        {
            int[] xs = { 24, 24 + fw + gap, 24 + (fw + gap) * 2 };
            _lblCustomer.SetBounds(xs[0], cy, fw, 18); _customer.SetBounds(xs[0], cy + 20, fw, 34);
            _lblId.SetBounds(xs[1], cy, fw, 18); _id.SetBounds(xs[1], cy + 20, fw, 34);
            // The password label is 40 wider than its box because its caption is longer than the
            // field.
            _lblPass.SetBounds(xs[2], cy, fw + 40, 18); _pass.SetBounds(xs[2], cy + 20, fw, 34);
            cy += 70;
        }
        else
        {
            foreach (var (lbl, box) in new[] { (_lblCustomer, _customer), (_lblId, _id), (_lblPass, _pass) })
            {
                lbl.SetBounds(24, cy, inner, 18);
                box.SetBounds(24, cy + 20, inner, 34);
                cy += 66;
            }
            cy += 4;
        }
        _connect.Location = new Point(24, cy);
        cy += _connect.Height + 12;
        int noticeH = TextHeight(_notice.Text, CapFont, inner);
        _notice.SetBounds(24, cy, inner, noticeH + 2);
        // An empty notice adds only 4 pixels, so the card does not keep a blank line.
        cy += noticeH > 0 ? noticeH + 12 : 4;
        _connectCard.SetBounds(x, y, width, cy + 8);
        y += _connectCard.Height + 12;

        // Card ativo (só quando tem atendimento em andamento).
        if (_activeCard.Visible)
        {
            // Laid out only while a session is active; a hidden card adds no height to the page.
            int ay = 18;
            _activeTitle.SetBounds(24, ay, inner, TextHeight(_activeTitle.Text, _activeTitle.Font, inner) + 2);
            ay = _activeTitle.Bottom + 12;
            _lblNotes.SetBounds(24, ay, inner, 18);
            ay += 20;
            _notes.SetBounds(24, ay, inner, 96);
            ay += 108;
            _end.Location = new Point(24, ay);
            ay += _end.Height + 18;
            _activeCard.SetBounds(x, y, width, ay);
            y += ay + 12;
        }

        // Card do histórico.
        int hy = 18;
        _histTitle.SetBounds(24, hy, 300, 26);
        // The count sits in the width left after the 300-wide title and is right-aligned against
        // the card's inner edge.
        _histCount.SetBounds(324, hy + 3, inner - 300, 20);
        _histCount.TextAlign = ContentAlignment.MiddleRight;
        hy += 34;
        _search.SetBounds(24, hy, inner, 34);
        hy += 48;

        if (_histEmpty.Visible)
        {
            // The empty message sits above any rows, though it is visible only when there are
            // none.
            _histEmpty.SetBounds(24, hy, inner, TextHeight(_histEmpty.Text, BodyFont, inner) + 2);
            hy = _histEmpty.Bottom + 12;
        }

        foreach (var row in _rows)
        {
            // Rows are a fixed 64 high. Buttons are placed right to left (Delete, Notes, Again)
            // with 8-pixel gaps.
            int rowH = 64;
            row.Panel.SetBounds(24, hy, inner, rowH);
            int rx = inner - 12;
            row.Delete.Location = new Point(rx - row.Delete.Width, 17);
            rx = row.Delete.Left - 8;
            row.Notes.Location = new Point(rx - row.Notes.Width, 17);
            rx = row.Notes.Left - 8;
            row.Again.Location = new Point(rx - row.Again.Width, 17);
            // The title gets what is left, at least 120. For inner 871: Delete left = 789, Notes
            // left = 691, Again left = 553, so titleW = 529.
            int titleW = Math.Max(120, row.Again.Left - 24);
            row.Title.SetBounds(14, 9, titleW, 22);
            row.Sub.SetBounds(14, 34, titleW, 20);
            hy += rowH + 8;
        }
        hy += 10;
        _histCard.SetBounds(x, y, width, hy);
        y += hy + 12;

        y += Padding.Bottom;
        // offset.Y is subtracted so the minimum size is measured in unscrolled coordinates and
        // does not shrink as the page scrolls.
        AutoScrollMinSize = new Size(0, y - offset.Y);
    }

    // ---------- widgets ----------

    internal static Label MakeLabel(string text, Font f, Color c, string name = "") => new()
    {
        Text = text,
        AutoSize = false,
        ForeColor = c,
        Font = f,
        BackColor = Theme.Surface,
        Name = name,
    };

    /// <summary>
    /// Dark fixed-border input shared by all fields. The password flag only masks what is shown.
    /// </summary>
    internal static TextBox MakeTextBox(string name, string placeholder, bool password = false) => new()
    {
        Name = name,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.FromArgb(9, 15, 20),
        ForeColor = Theme.Text,
        Font = BoxFont,
        PlaceholderText = placeholder,
        UseSystemPasswordChar = password,
    };

    /// <summary>
    /// primary switches to the accent colours, as on Conectar; the other buttons use the neutral
    /// fill and border.
    /// </summary>
    internal static ModernButton MakeButton(string text, string name, int w, int h, bool primary, float size = 10) => new()
    {
        Text = text,
        Name = name,
        Radius = 12,
        Size = new Size(w, h),
        Cursor = Cursors.Hand,
        Font = new Font(Theme.Family, size, FontStyle.Bold),
        FillColor = primary ? Theme.Accent : Theme.ButtonFill,
        HoverColor = primary ? Theme.AccentHover : Theme.ButtonHover,
        BorderColor = primary ? Theme.Accent : Theme.Border,
        ForeColor = primary ? Theme.OnAccent : Theme.Text,
    };
}
