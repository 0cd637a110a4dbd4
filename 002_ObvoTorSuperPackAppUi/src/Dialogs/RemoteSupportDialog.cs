/*
 * Lets the user start a remote-access session from the app: a click checks whether the remote
 * program is ready, downloads it with a progress strip if not, opens it through
 * RemoteSupportService, and then polls for this computer's ID to show. Controls are built once in
 * the constructor and placed by LayoutAll, which every text change goes through so no label is cut
 * off. The _busy flag ties RunAsync to ApplyReady: while a run is in flight, the button stays
 * disabled and readiness checks leave its text alone. Closing the form cancels the pending
 * operation, and code after each await checks IsDisposed.
 */
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Support;

namespace ObvoTor.SuperPack.App.Ui.Dialogs;

/// <summary>
/// Acesso remoto pelo RustDesk, na tela do app: o usuário clica e o técnico recebe
/// um ID e uma senha para acessar o computador.
/// </summary>
public sealed class RemoteSupportDialog : Form
{
    /// <summary>Quando definida, substitui a abertura padrão da janela.</summary>
    public static Action<IWin32Window>? OpenAction;

    /// <summary>Os passos na ordem mostrada na janela.</summary>
    public const string Steps =
        "Quando você precisar de ajuda, o técnico pode ver e controlar a tela do seu PC pela internet, só enquanto você deixar.\n\n"
      + "1.  Clique em \"Abrir acesso remoto\".\n"
      + "2.  O programa RustDesk abre e mostra o seu ID e uma senha.\n"
      + "3.  Passe o ID e a senha ao técnico (pelo WhatsApp).\n"
      + "4.  Para encerrar o acesso, feche o RustDesk.\n\n"
      + "Nunca passe o ID e a senha para alguém que você não chamou.";

    public static void Open(IWin32Window? owner)
    {
        // A non-null OpenAction takes over completely and no dialog is built; owner is passed to
        // it even when null.
        if (OpenAction is not null) { OpenAction(owner); return; }
        using var d = new RemoteSupportDialog();
        d.ShowDialog(owner);
    }

    private readonly RemoteSupportService _svc;

    private readonly Label _title;
    private readonly Label _steps;
    private readonly Label _status;
    private readonly Label _id;
    private readonly Label _license;
    private readonly ProgressStrip _progress;
    private readonly ModernButton _primary;
    private readonly ModernButton _close;
    private readonly LinkLabel _source;
    /// <summary>
    /// Created anew by each RunAsync, cancelled when the form closes and disposed with the form.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True from the start of RunAsync until the open step returns; the ID polling that follows
    /// runs after it is already false.
    /// </summary>
    private bool _busy;

    public ModernButton PrimaryButton => _primary;
    public ModernButton CloseButton => _close;
    public string StatusText => _status.Text;
    public string IdText => _id.Text;
    public bool ProgressVisible => _progress.Visible;
    public string StepsText => _steps.Text;
    public string LicenseText => _license.Text;
    public bool Busy => _busy;

    /// <summary>Intervalo entre tentativas de descobrir o ID (ms).</summary>
    public static int IdRetryMs = 4000;

    public RemoteSupportDialog(RemoteSupportService? svc = null)
    {
        // Without an injected service, the shared instance is used.
        _svc = svc ?? RemoteSupportService.Shared;

        Text = "Acesso remoto";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(580, 560);
        MinimumSize = new Size(480, 440);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Icon = AppResources.LoadIcon();

        _title = new Label
        {
            Text = "Acesso remoto", AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 14, FontStyle.Bold), BackColor = Theme.Background,
        };

        // Neither this label nor the status, ID or license labels sets AutoSize; their heights
        // come only from TextHeight in LayoutAll.
        _steps = new Label
        {
            Text = Steps, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 10), BackColor = Theme.Background,
            Name = "remote-steps",
        };

        _progress = new ProgressStrip { Visible = false, BackColor = Theme.Background, Name = "remote-progress" };

        _status = new Label
        {
            Text = "", ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 10, FontStyle.Bold), BackColor = Theme.Background,
            Name = "remote-status",
        };

        _id = new Label
        {
            Text = "", ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 13, FontStyle.Bold), BackColor = Theme.Background,
            Name = "remote-id",
        };

        _primary = new ModernButton
        {
            Text = "Abrir acesso remoto", Name = "remote-open",
            Radius = 12, Size = new Size(240, 44), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent, ForeColor = Theme.OnAccent,
        };

        _close = new ModernButton
        {
            Text = "Fechar", Name = "remote-close",
            Radius = 12, Size = new Size(120, 44), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10, FontStyle.Bold),
            FillColor = Theme.ButtonFill, HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border, ForeColor = Theme.Text,
        };

        _license = new Label
        {
            Text = "O acesso remoto usa o RustDesk, programa livre com licença AGPL-3.0. Código-fonte: https://github.com/rustdesk/rustdesk",
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f),
            BackColor = Theme.Background, Name = "remote-license",
        };

        _source = new LinkLabel
        {
            Text = "Abrir o código-fonte", AutoSize = true,
            LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover, BackColor = Theme.Background,
            Font = new Font(Theme.Family, 8.5f), Name = "remote-source",
        };
        _source.LinkClicked += (_, _) =>
        {
            // Any failure to open the link is swallowed so the dialog keeps working; the out value
            // is discarded.
            try { SupportService.Shared.Open("https://github.com/rustdesk/rustdesk", out _); }
            catch { }
        };

        // RunAsync returns at once while a run is active, so repeated clicks start nothing new.
        _primary.Click += async (_, _) => await RunAsync();
        _close.Click += (_, _) => Close();
        Controls.AddRange(new Control[] { _title, _steps, _progress, _status, _id, _primary, _close, _license, _source });
        // Esc triggers the close button.
        CancelButton = _close;

        // Stops a download or open still in progress when the window closes; an exception from
        // Cancel is ignored.
        FormClosing += (_, _) => { try { _cts?.Cancel(); } catch { } };
        Resize += (_, _) => LayoutAll();
        // Readiness is checked again when the form loads, not only at construction.
        Load += (_, _) => { ApplyReady(); LayoutAll(); };
        ApplyReady();
        LayoutAll();
    }

    /// <summary>Ajusta o botão conforme o RustDesk já esteja pronto ou não.</summary>
    private void ApplyReady()
    {
        // During a run, the button's text and disabled state belong to RunAsync.
        if (_busy) return;
        _primary.Text = _svc.IsReady() ? "Abrir acesso remoto" : "Baixar e abrir acesso remoto";
        _primary.Enabled = true;
    }

    /// <summary>
    /// Height of the text wrapped at the given width (at least 100 px), plus 2 px; null or empty
    /// text gives 0, which collapses the row.
    /// </summary>
    private static int TextHeight(string text, Font f, int width)
        => string.IsNullOrEmpty(text)
            ? 0
            : TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding)
              .Height + 2;

    /// <summary>
    /// Passos, progresso do download, situação, ID e botão, todos na vertical e
    /// com a altura da janela ajustada ao texto — nenhuma label é cortada.
    /// </summary>
    private void LayoutAll()
    {
        const int margin = 28;
        // With the initial 580 px client width, text wraps at 580 - 2 * 28 = 524 px.
        int width = ClientSize.Width - margin * 2;
        int y = 24;

        _title.Location = new Point(margin, y);
        y += _title.Height + 14;

        int stepsH = TextHeight(_steps.Text, _steps.Font, width);
        _steps.SetBounds(margin, y, width, stepsH);
        y += stepsH + 16;

        // The strip takes vertical space only while visible.
        if (_progress.Visible)
        {
            _progress.SetBounds(margin, y, width, _progress.Height);
            y += _progress.Height + 10;
        }

        int statusH = TextHeight(_status.Text, _status.Font, width);
        _status.SetBounds(margin, y, width, statusH);
        // Gaps follow only rows that have text, so an empty status or ID takes no vertical space.
        y += statusH + (statusH > 0 ? 6 : 0);

        int idH = _id.Text.Length > 0 ? TextHeight(_id.Text, _id.Font, width) : 0;
        _id.SetBounds(margin, y, width, idH);
        y += idH + (idH > 0 ? 12 : 0);

        _primary.Location = new Point(margin, y);
        _close.Location = new Point(margin + _primary.Width + 12, y);
        y += _primary.Height + 18;

        int licenseH = TextHeight(_license.Text, _license.Font, width);
        _license.SetBounds(margin, y, width, licenseH);
        y += licenseH + 2;

        _source.Location = new Point(margin, y);
        y += _source.Height + 20;

        // The window only grows to fit its content and never shrinks. Setting ClientSize raises
        // Resize, which calls LayoutAll again; that pass computes the same y and stops.
        if (ClientSize.Height < y) ClientSize = new Size(ClientSize.Width, y);
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
        // Relayout because the new text may wrap to a different number of lines.
        LayoutAll();
    }

    /// <summary>Baixa o RustDesk se preciso e o abre. Mostra o ID quando souber, só informa.</summary>
    public async Task RunAsync()
    {
        if (_busy) return;
        _busy = true;
        _primary.Enabled = false;
        _id.Text = "";
        _cts = new CancellationTokenSource();

        // Readiness is sampled once here and decides both the progress strip and the status text
        // for this run.
        bool needsDownload = !_svc.IsReady();
        if (needsDownload)
        {
            _progress.Title = "Baixando o acesso remoto";
            _progress.Detail = "";
            // Stays indeterminate until the first progress report arrives.
            _progress.Indeterminate = true;
            _progress.Value = 0;
            _progress.Visible = true;
        }
        SetStatus(needsDownload ? "Baixando e conferindo o programa…" : "Abrindo…", Theme.TextMuted);

        // Created on the UI thread, so Progress<T> posts reports back to it; f is a fraction, and
        // 0.375 shows as 37%.
        var progress = new Progress<double>(f =>
        {
            // Reports can still arrive after the form has closed.
            if (IsDisposed) return;
            _progress.Indeterminate = false;
            _progress.Value = f;
            _progress.Detail = ((int)(f * 100)) + "%";
        });

        RemoteResult result;
        // Any exception, including cancellation on close, becomes a failed result carrying its
        // message, so the code below deals with a single result shape.
        try { result = await _svc.PrepareAndOpenAsync(progress, _cts.Token); }
        catch (Exception ex) { result = new RemoteResult { Error = "Não deu certo: " + ex.Message }; }

        // The form may have closed during the await, and its controls must not be touched then.
        if (IsDisposed) return;

        _progress.Visible = false;
        _busy = false;

        if (result.Ok)
        {
            SetStatus("O RustDesk abriu. Passe o ID e a senha que aparecem nele ao técnico.", Theme.StatusOk);
            _primary.Text = "Abrir de novo";
            _primary.Enabled = true;
            // The status is set before this wait, so the user can already act while the ID is
            // looked up.
            await ShowIdAsync();
        }
        else
        {
            SetStatus(result.Error.Length > 0 ? result.Error : "Não consegui abrir o acesso remoto.", Theme.StatusWarning);
            // This only re-enables the button because _busy was cleared above; the text it picks
            // is then replaced by the retry label.
            ApplyReady();
            _primary.Text = "Tentar de novo";
        }
    }

    /// <summary>
    /// O ID pode ainda não existir logo após o RustDesk abrir, então tenta
    /// algumas vezes antes de desistir.
    /// </summary>
    private async Task ShowIdAsync()
    {
        // Up to four tries, each after a delay; if every read comes back empty, the ID label
        // simply stays blank.
        for (int i = 0; i < 4 && !IsDisposed; i++)
        {
            await Task.Delay(IdRetryMs);
            if (IsDisposed) return;
            // ReadId runs on the thread pool to keep the UI responsive; an empty string means the
            // ID is not available yet.
            var raw = await Task.Run(_svc.ReadId);
            if (raw.Length > 0)
            {
                _id.Text = "ID deste computador: " + RemoteSupportService.FormatId(raw);
                LayoutAll();
                return;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the token source of the most recent run is disposed here.
        if (disposing) _cts?.Dispose();
        base.Dispose(disposing);
    }
}
