/*
 * Builds the subscription page: a left card shows the plan, status, validity and key read from the
 * shell's license service, and a right panel takes an activation key or an account e-mail and
 * password. Both panels are laid out with absolute coordinates, kept in running y counters that
 * the row and box helpers advance by ref, so the order of those calls sets the visual order.
 * Activation and sign-in validate input locally, call the license service and write the outcome to
 * the notice label. On success they re-evaluate the shell's license first and then call LoadAsync,
 * which refills the labels from CheckAsync and turns a thrown exception into the NeedsInternet
 * state.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Tools;
using DialogResult = System.Windows.Forms.DialogResult;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Assinatura do cliente: plano, validade, status e o suporte. Mostra a mesma licença que a
/// tela cheia de bloqueio usa — depois de um pagamento, "Atualizar" libera sem reabrir o app.
/// </summary>
public sealed class SubscriptionPage : UserControl
{
    /// <summary>
    /// Single source of the License service and of EvaluateLicenseAsync; every read and every
    /// license change on this page goes through it.
    /// </summary>
    private readonly AppShell _shell;
    private readonly Label _plan;
    private readonly Label _status;
    private readonly Label _validity;
    private readonly Label _key;
    private readonly Label _machine;
    private readonly ModernButton _deactivate;
    private readonly ModernButton _refresh;
    /// <summary>
    /// Read by ActivateAsync and SignInAsync, and exposed to tests through the properties below.
    /// </summary>
    private readonly TextBox _keyBox, _email, _password;
    private readonly ModernButton _activate, _signIn;
    /// <summary>
    /// The one feedback line of the activation panel; it is written only through SetNotice, so its
    /// text and color always change together.
    /// </summary>
    private readonly Label _notice;

    // Test seams.
    public string PlanText => _plan.Text;
    public string StatusText => _status.Text;
    public string NoticeText => _notice.Text;
    public TextBox KeyBox => _keyBox;
    public TextBox EmailBox => _email;
    public TextBox PasswordBox => _password;

    public SubscriptionPage(AppShell shell)
    {
        _shell = shell;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label
        {
            Text = "ASSINATURA",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle,
        };
        var subtitle = new Label
        {
            Text = "Plano, validade e status desta ativação.",
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody,
        };
        // Dock Top empilha do último adicionado para o primeiro: o título fica em cima.
        Controls.Add(subtitle);
        Controls.Add(title);

        // The card gets no height here; it is set after the rows and the copy button are placed.
        var card = new RoundedPanel
        {
            Radius = 18,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Location = new Point(32, 90),
            Width = 560,
        };
        Controls.Add(card);

        // Each AddRow call advances y by 60 (18 + 42): it goes from 24 to 264 after four rows, and
        // the 34-high copy button then brings it to 264 + 34 + 24 = 322, the card height.
        var y = 24;
        _plan = AddRow(card, ref y, "PLANO");
        _status = AddRow(card, ref y, "STATUS");
        _validity = AddRow(card, ref y, "VALIDADE");
        _key = AddRow(card, ref y, "CHAVE");

        var copy = SmallButton("Copiar chave", 24, y);
        // Copies the full current key rather than the text shown in the CHAVE row; an empty or
        // null key copies nothing.
        copy.Click += (_, _) => CopyToClipboard(_shell.License.CurrentKey);
        card.Controls.Add(copy);
        y += copy.Height + 24;
        card.Height = y;

        // Identificador deste PC, para o suporte saber de qual computador se trata.
        var machineY = card.Bottom + 24;
        _machine = new Label
        {
            Location = new Point(32, machineY),
            Size = new Size(560, 20),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5f),
            Text = "ID deste computador: " + MachineId.Current,
        };
        Controls.Add(_machine);
        machineY += _machine.Height + 4;
        var copyId = new LinkLabel
        {
            Text = "copiar",
            Location = new Point(32, machineY),
            AutoSize = true,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.AccentHover,
            Font = new Font(Theme.Family, 8.5f),
        };
        copyId.LinkClicked += (_, _) => CopyToClipboard(MachineId.Current);
        Controls.Add(copyId);
        machineY += copyId.Height + 20;

        // Liberar o PC: desativa nesta máquina e reavalia a licença. Sem isso, trocar
        // de computador/formatar deixava a assinatura presa aqui (recusa "ativa em outro PC").
        _deactivate = new ModernButton
        {
            Text = "Desativar este PC",
            Radius = 10,
            Location = new Point(32, machineY),
            Size = new Size(200, 38),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            FillColor = Color.Transparent,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.StatusWarning,
            ForeColor = Theme.StatusWarning,
        };
        // The returned task is discarded; DeactivateAsync catches a failing server call itself.
        _deactivate.Click += (_, _) => DeactivateAsync();
        Controls.Add(_deactivate);
        machineY += _deactivate.Height + 16;

        var help = new Label
        {
            Location = new Point(32, machineY),
            Size = new Size(560, 40),
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody,
            Text = "Vai trocar de PC? Desative aqui em cima antes de ativar no novo. "
                 + "Dúvida sobre a cobrança? Fale com o suporte.",
        };
        Controls.Add(help);
        machineY += help.Height + 4;

        var support = new LinkLabel
        {
            Text = "suporte@helpdesk.example",
            Location = new Point(32, machineY),
            AutoSize = true,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.AccentHover,
            Font = Theme.FontStrong,
        };
        support.LinkClicked += (_, _) => SystemActions.OpenUrl("mailto:suporte@helpdesk.example");
        Controls.Add(support);
        machineY += support.Height + 24;

        _refresh = new ModernButton
        {
            Text = "Atualizar",
            Radius = 12,
            Location = new Point(32, machineY),
            Size = new Size(160, 40),
            Cursor = Cursors.Hand,
            Font = Theme.FontStrong,
            FillColor = Theme.SurfaceHover,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Accent,
        };
        // The task is discarded; LoadAsync catches exceptions from CheckAsync internally.
        _refresh.Click += (_, _) => LoadAsync();
        Controls.Add(_refresh);

        // Ativar com a chave ou entrar com a conta: o servidor decide, a recusa aparece embaixo.
        var activation = new RoundedPanel
        {
            Radius = 18, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Location = new Point(616, 90), Size = new Size(420, 322),
        };
        Controls.Add(activation);
        // ay walks down the panel: the key box lands at 44 with ay at 78, Ativar at 78, the e-mail
        // caption at 132 and box at 152, the password at 186, Entrar at 220, and the notice at
        // 260, ending at 300, inside the 322 panel.
        var ay = 24;
        _keyBox = AddBox(activation, ref ay, "CHAVE DE ATIVAÇÃO", "XXXX-XXXX-XXXX-XXXX");
        _activate = SmallButton("Ativar", 24, ay);
        _activate.Click += async (_, _) => await ActivateAsync();
        activation.Controls.Add(_activate);
        ay += _activate.Height + 20;
        _email = AddBox(activation, ref ay, "OU ENTRE COM A SUA CONTA", "seu@email.com");
        // Built with Box directly, with no caption, so it sits right under the e-mail box.
        _password = Box(ay, "senha");
        _password.UseSystemPasswordChar = true;
        activation.Controls.Add(_password);
        ay += 34;
        _signIn = SmallButton("Entrar", 24, ay);
        _signIn.Click += async (_, _) => await SignInAsync();
        activation.Controls.Add(_signIn);
        _notice = new Label { Location = new Point(24, ay + 40), Size = new Size(372, 40), ForeColor = Theme.TextMuted, Font = Theme.FontBody };
        activation.Controls.Add(_notice);

        // The first load is started without awaiting, so the rows show "—" until CheckAsync
        // returns.
        LoadAsync();
    }

    /// <summary>
    /// Adds a bold caption and a value label initialized to "—", and returns the value label so
    /// LoadAsync can update it.
    /// </summary>
    private static Label AddRow(RoundedPanel card, ref int y, string label)
    {
        card.Controls.Add(new Label
        {
            Text = label,
            Location = new Point(24, y),
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8f, FontStyle.Bold),
        });
        y += 18;
        var value = new Label
        {
            Text = "—",
            Location = new Point(24, y),
            Size = new Size(500, 26),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 12f, FontStyle.Bold),
        };
        card.Controls.Add(value);
        y += 42;
        return value;
    }

    /// <summary>
    /// Adds a caption 20 px above a text box and advances y by 54 in total.
    /// </summary>
    private static TextBox AddBox(RoundedPanel card, ref int y, string label, string placeholder)
    {
        card.Controls.Add(new Label
        {
            Text = label, Location = new Point(24, y), AutoSize = true,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8f, FontStyle.Bold),
        });
        y += 20;
        var box = Box(y, placeholder);
        card.Controls.Add(box);
        y += 34;
        return box;
    }

    /// <summary>
    /// A width of 372 leaves a 24 px margin on each side of the 420-wide activation panel.
    /// </summary>
    private static TextBox Box(int y, string placeholder) => new()
    {
        Location = new Point(24, y), Size = new Size(372, 26), PlaceholderText = placeholder,
        BackColor = Color.FromArgb(0x09, 0x0F, 0x14), ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
    };

    /// <summary>A chave vazia é recusada aqui, sem chamar o servidor.</summary>
    public async Task ActivateAsync()
    {
        // Trimming makes a key of only spaces count as empty.
        var key = _keyBox.Text.Trim();
        if (key.Length == 0) { SetNotice("Digite a chave de ativação.", warn: true); return; }
        // Disabled during the call so the key is not submitted twice, and re-enabled once the call
        // returns.
        _activate.Enabled = false;
        SetNotice("Ativando…", warn: false);
        var r = await _shell.License.ActivateAsync(key);
        _activate.Enabled = true;
        await AfterAccountAsync(r, "Não ativou: ");
    }

    /// <summary>E-mail e senha vazios são recusados aqui, sem chamar o servidor.</summary>
    public async Task SignInAsync()
    {
        var email = _email.Text.Trim();
        // The only check is for an '@': an empty field fails, while "a@" passes to the server.
        if (!email.Contains('@')) { SetNotice("Digite o e-mail da sua conta.", warn: true); return; }
        // The password is not trimmed, so a password of only spaces is sent as is.
        if (_password.Text.Length == 0) { SetNotice("Digite a senha.", warn: true); return; }
        _signIn.Enabled = false;
        SetNotice("Entrando…", warn: false);
        var r = await _shell.License.SignInAsync(email, _password.Text);
        _signIn.Enabled = true;
        // Cleared after every completed attempt, whether it was accepted or refused.
        _password.Text = "";
        await AfterAccountAsync(r, "Não entrou: ");
    }

    private async Task AfterAccountAsync(AccountOutcome r, string refused)
    {
        // For example, a refusal with message "chave inválida" reads "Não ativou: chave inválida"
        // in the warning color; success shows the server's message, or nothing if it is null, in
        // the OK color.
        SetNotice(r.Ok ? r.Message ?? "" : refused + r.Message, warn: !r.Ok);
        if (!r.Ok) return;
        // The shell is re-evaluated before the reload so the rest of the app sees the new license;
        // the page then shows the same state.
        await _shell.EvaluateLicenseAsync();
        await LoadAsync();
    }

    private void SetNotice(string text, bool warn)
    {
        _notice.Text = text;
        _notice.ForeColor = warn ? Theme.StatusWarning : Theme.StatusOk;
    }

    private static ModernButton SmallButton(string text, int x, int y) => new()
    {
        Text = text,
        Radius = 10,
        Location = new Point(x, y),
        Size = new Size(160, 34),
        Cursor = Cursors.Hand,
        Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
        FillColor = Theme.SurfaceHover,
        HoverColor = Theme.SurfaceHover,
        BorderColor = Theme.Border,
        ForeColor = Theme.Accent,
    };

    private static void CopyToClipboard(string text)
    {
        // Clipboard errors are swallowed, so a copy click never throws out of the handler.
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); } catch { }
    }

    public async Task LoadAsync()
    {
        // Disabled while checking so repeated clicks don't start overlapping checks.
        _refresh.Enabled = false;

        LicenseResult result;
        try
        {
            result = await _shell.License.CheckAsync();
        }
        catch (Exception ex)
        {
            // A thrown exception is shown as NeedsInternet, which reads "Sem internet para
            // confirmar", instead of reaching the click handler.
            result = new LicenseResult { State = LicenseState.NeedsInternet, Message = ex.Message };
        }

        // A blank plan shows "—"; otherwise only the first letter is uppercased, so "pro" becomes
        // "Pro".
        _plan.Text = string.IsNullOrWhiteSpace(result.Plan) ? "—" : Capitalize(result.Plan);
        var (text, color) = DescribeState(result.State);
        _status.Text = text;
        _status.ForeColor = color;
        _validity.Text = DescribeValidity(result.ValidUntilUtc);
        // The key row uses the service's masked identity, not the raw key.
        _key.Text = _shell.License.IdentityMasked;
        _refresh.Enabled = true;
    }

    private async Task DeactivateAsync()
    {
        // Avisa antes: para continuar usando o app aqui, será preciso ativar com a chave
        // de novo — não é algo que o cliente deva fazer distraído.
        var confirm = AppDialog.Show(this,
            "Isso desativa a licença NESTE computador e libera a assinatura pra ativar em "
            + "outro PC. Você vai precisar da chave de novo pra continuar usando o app aqui.\n\n"
            + "Desativar agora?",
            "Desativar assinatura",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        // The default button is No (Button2), so pressing Enter does not deactivate.
        if (confirm != DialogResult.Yes) return;

        _deactivate.Enabled = false;
        _refresh.Enabled = false;
        try { await _shell.License.DeactivateAsync(); }
        catch { /* mesmo sem confirmar o servidor, o PC fica liberado pra reativar */ }
        // Runs even if the server call threw, so the shell's view of the license is always
        // re-evaluated after a confirmed deactivation.
        await _shell.EvaluateLicenseAsync();
    }

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Any state not listed falls through to "Não ativada" in the muted color.
    /// </summary>
    private static (string Text, Color Color) DescribeState(LicenseState state) => state switch
    {
        LicenseState.Valid => ("Ativa", Theme.StatusOk),
        // Mesma validade, só valida offline — não é inativa.
        LicenseState.GraceOffline => ("Ativa (offline — última validação)", Theme.StatusWarning),
        LicenseState.Expired => ("Vencida", Theme.StatusWarning),
        LicenseState.MachineMismatch => ("Ativa em outro computador", Theme.StatusWarning),
        LicenseState.NeedsInternet => ("Sem internet para confirmar", Theme.StatusWarning),
        LicenseState.Invalid => ("Inválida", Theme.StatusWarning),
        _ => ("Não ativada", Theme.TextMuted),
    };

    private static string DescribeValidity(DateTime? validUntilUtc)
    {
        if (validUntilUtc is null) return "—";
        var local = validUntilUtc.Value.ToLocalTime();
        // Ceiling of the remaining days measured in UTC: 2.3 days gives 3 ("faltam 3 dias"), 0.4
        // gives 1 ("vence amanhã"), -0.5 gives 0 ("vence hoje"), and -1.5 gives -1 ("venceu há 1
        // dias").
        var days = (int)Math.Ceiling((validUntilUtc.Value - DateTime.UtcNow).TotalDays);
        var left = days > 1 ? $"faltam {days} dias" : days == 1 ? "vence amanhã" : days == 0 ? "vence hoje" : $"venceu há {-days} dias";
        // The date is shown in local time as dd/MM/yyyy, followed by the remaining-days text.
        return $"{local:dd/MM/yyyy} · {left}";
    }

    private static string Mask(string key)
    {
        if (string.IsNullOrEmpty(key)) return "—";
        var parts = key.Split('-');
        // Exactly four dash groups are masked, so "AB12-CD34-EF56-GH78" becomes
        // "AB12-****-****-GH78"; any other shape is returned unchanged.
        return parts.Length == 4 ? parts[0] + "-****-****-" + parts[3] : key;
    }
}
