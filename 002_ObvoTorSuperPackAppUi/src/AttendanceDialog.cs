/*
 * Lets the user copy this machine's ID and paste back a code that unlocks a technician session
 * through TechSessionService, or conclude that session. The constructor builds a fixed layout and
 * wires the buttons to Unlock, Conclude and Close. Unlock and Conclude call the service, write the
 * result into the status label, raise Changed and then call RefreshView. RefreshView reads the
 * service's current session to set the status text and whether Conclude is enabled. A five-second
 * timer, started when the form is shown, keeps calling RefreshView.
 */
using ObvoTor.SuperPack.Core.Licensing;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// "Atendimento técnico" — where the client unlocks the technician mode. The flow costs the client 2 steps and
/// nothing else: they read the ID off here, give it to us, and paste back the code we generated from it.
///
/// `AcceptButton` is deliberately NOT set: Enter inside the multiline code box must paste a newline, not
/// submit — a half-pasted code would otherwise fail with a confusing error instead of being fixable.
/// </summary>
public sealed class AttendanceDialog : Form
{
    private readonly TechSessionService _svc;
    private readonly TextBox _id = new();
    private readonly TextBox _code = new();
    private readonly Label _status = new();
    private readonly ModernButton _unlock, _conclude, _copyId, _close;
    /// <summary>
    /// The timer only calls RefreshView, so the dialog picks up changes to the service's current
    /// session that its own buttons did not cause.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 5000 };

    /// <summary>Fires when the session changes (unlocked/concluded) so the gear's colour follows.</summary>
    public event Action? Changed;

    // Test seams.
    public TextBox CodeBox => _code;
    public TextBox IdBox => _id;
    public string StatusText => _status.Text;
    public ModernButton UnlockButton => _unlock;
    public ModernButton ConcludeButton => _conclude;

    /// <summary>
    /// If either argument is null, the dialog falls back to TechSessionService.Shared and
    /// MachineId.Current, so callers can inject both.
    /// </summary>
    public AttendanceDialog(TechSessionService? service = null, string? machineId = null)
    {
        _svc = service ?? TechSessionService.Shared;

        Text = "Atendimento técnico";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        ClientSize = new Size(560, 440);
        Font = new Font(Theme.Family, 9.5f);

        Controls.Add(new Label
        {
            Text = "Atendimento técnico", Location = new Point(24, 18), AutoSize = true,
            ForeColor = Theme.Text, Font = new Font(Theme.Family, 13f, FontStyle.Bold),
        });
        Controls.Add(new Label
        {
            Text = "1) Passe o ID deste computador para o técnico.   " +
                   "2) Cole aqui o código que ele gerar.   " +
                   "O Técnico fica liberado por algumas horas, só neste PC, e some sozinho no fim ou quando você concluir.",
            Location = new Point(24, 50), Size = new Size(512, 54), ForeColor = Theme.TextMuted,
        });

        // --- 1) the ID, copyable ---
        Controls.Add(new Label { Text = "ID deste computador", Location = new Point(24, 112), AutoSize = true, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f) });
        StyleBox(_id, new Point(24, 134), new Size(400, 30));
        _id.ReadOnly = true;
        _id.Text = machineId ?? MachineId.Current;     // monospace readout
        _id.Font = new Font("Consolas", 9.5f);

        _copyId = Btn("Copiar ID", new Point(436, 132), new Size(100, 32), primary: false);
        _copyId.Click += (_, _) =>
        {
            // Clipboard.SetText can throw when the clipboard is unavailable, so a failure becomes
            // a warning in the status line.
            try { Clipboard.SetText(_id.Text); SetStatus("ID copiado.", false); }
            catch { SetStatus("Não consegui copiar: selecione e copie à mão.", true); }
        };

        // --- 2) the code, pasted back ---
        Controls.Add(new Label { Text = "Código de atendimento", Location = new Point(24, 182), AutoSize = true, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f) });
        StyleBox(_code, new Point(24, 204), new Size(512, 88));
        _code.Multiline = true;                        // the code is longer than one line reads
        _code.ScrollBars = ScrollBars.Vertical;
        _code.Font = new Font("Consolas", 8.5f);
        _code.PlaceholderText = "cole o código inteiro aqui";
        // Only the two text boxes are added here, because the buttons add themselves inside Btn.
        Controls.AddRange(new Control[] { _id, _code });

        _status.Location = new Point(24, 304);
        _status.Size = new Size(512, 44);
        _status.ForeColor = Theme.TextMuted;
        _status.Font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
        Controls.Add(_status);

        _unlock = Btn("Liberar modo técnico", new Point(24, 372), new Size(190, 42), primary: true);
        _conclude = Btn("Concluir atendimento", new Point(226, 372), new Size(190, 42), primary: false);
        _close = Btn("Fechar", new Point(428, 372), new Size(108, 42), primary: false);

        _unlock.Click += (_, _) => Unlock();
        _conclude.Click += (_, _) => Conclude();
        _close.Click += (_, _) => Close();

        AcceptButton = null;       // see class doc: Enter in the multiline box must paste, not submit
        // Escape acts like the Fechar button and closes the form.
        CancelButton = _close;

        _tick.Tick += (_, _) => RefreshView();
        // The constructor already refreshed once, but this refresh reads the state again at the
        // moment the form appears, before polling starts.
        Shown += (_, _) => { RefreshView(); _tick.Start(); };
        // Once the form closes, the timer is disposed and can no longer fire RefreshView.
        FormClosed += (_, _) => _tick.Dispose();

        RefreshView();
    }

    private static void StyleBox(TextBox t, Point at, Size size)
    {
        t.Location = at;
        t.Size = size;
        t.BackColor = Color.FromArgb(0x09, 0x0F, 0x14);   // #090F14
        t.ForeColor = Theme.Text;
        t.BorderStyle = BorderStyle.FixedSingle;
    }

    private ModernButton Btn(string text, Point at, Size size, bool primary)
    {
        var b = new ModernButton
        {
            Text = text,
            Radius = 10,
            Location = at,
            Size = size,
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.ButtonFill,
            HoverColor = primary ? Theme.AccentHover : Theme.ButtonHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
        };
        Controls.Add(b);
        return b;
    }

    private void SetStatus(string text, bool warn)
    {
        // RefreshView's locked case sets a muted colour directly instead of calling this method,
        // so that state is neither OK nor warning.
        _status.ForeColor = warn ? Theme.StatusWarning : Theme.StatusOk;
        _status.Text = text;
    }

    private void Unlock()
    {
        // The service returns a success flag and a message. The message is shown either way, in
        // the warning colour when unlock failed.
        var (ok, msg) = _svc.Unlock(_code.Text);
        SetStatus(msg, !ok);
        if (ok)
        {
            _code.Text = "";          // single use: clear the box so a stray Enter can't re-submit the used code
            Changed?.Invoke();
        }
        // keepStatus keeps the unlock message visible; only the Conclude button's enabled state is
        // recalculated.
        RefreshView(keepStatus: true);
    }

    private void Conclude()
    {
        // This value is captured before Conclude so the message can tell whether a session was
        // actually active. Changed fires in both cases.
        var had = _svc.IsActive;
        _svc.Conclude();
        SetStatus(had ? "Atendimento concluído: o modo técnico foi trancado neste PC." : "O modo técnico já estava trancado.", false);
        Changed?.Invoke();
        RefreshView(keepStatus: true);
    }

    /// <summary>
    /// Without keepStatus, the status is rebuilt from Current. A session shows its expiry in local
    /// time as HH:mm; for example, an ExpiresUtc of 18:30 on a UTC-3 machine reads "até 15:30". No
    /// session shows the locked text.
    /// </summary>
    public void RefreshView(bool keepStatus = false)
    {
        var cur = _svc.Current;
        if (!keepStatus)
        {
            if (cur != null)
                SetStatus($"Modo técnico liberado até {cur.ExpiresUtc.ToLocalTime():HH:mm} (neste PC).", false);
            else
            {
                _status.ForeColor = Theme.TextMuted;
                _status.Text = "Modo técnico trancado.";
            }
        }
        // Conclude is enabled only while the service reports a current session, even when
        // keepStatus leaves the text unchanged.
        _conclude.Enabled = cur != null;
    }

    protected override void Dispose(bool disposing)
    {
        // disposing is true only on an explicit Dispose, and only then is the timer released here
        // as well.
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }
}
