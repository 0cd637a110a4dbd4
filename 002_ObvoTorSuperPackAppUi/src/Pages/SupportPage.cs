using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Support;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Aba "Suporte": vídeo, Discord, WhatsApp, acesso remoto e reinício direto na BIOS.
/// Os botões leem ao vivo do <see cref="SupportService"/>, então uma troca de link no painel
/// aparece aqui na hora.
/// </summary>
public sealed class SupportPage : UserControl
{
    private sealed class Card
    {
        public RoundedPanel Panel = null!;
        public Label Title = null!;
        public Label Text = null!;
        public ModernButton Button = null!;
    }

    /// <summary>
    /// Same shape as the SupportService open methods: returns false on failure, with a message in
    /// error. An empty message means no dialog is shown.
    /// </summary>
    private delegate bool Opener(out string error);

    private static readonly Font TitleFont = new(Theme.Family, 12f, FontStyle.Bold);
    private static readonly Font BodyFont = new(Theme.Family, 9.5f);

    private readonly Card _video;
    private readonly Card _discord;
    private readonly Card _whats;
    private readonly Card _remote;
    private readonly Card _bios;
    private readonly SupportService _svc;
    private readonly System.Collections.Generic.List<Card> _cards = new();

    public ModernButton VideoButton => _video.Button;
    public ModernButton DiscordButton => _discord.Button;
    public ModernButton WhatsAppButton => _whats.Button;
    public ModernButton RemoteButton => _remote.Button;
    public ModernButton BiosButton => _bios.Button;

    /// <summary>Última mensagem do reinício na BIOS. Exposta para teste.</summary>
    public string BiosNotice { get; private set; } = "";

    /// <summary>
    /// With no service passed, the shared instance is used; callers such as tests can pass their
    /// own.
    /// </summary>
    public SupportPage(SupportService? svc = null)
    {
        _svc = svc ?? SupportService.Shared;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        // A lista rola quando a janela tem menos altura do que os cartões — as telas
        // pequenas de notebook não podem cortar o rodapé nem o botão.
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        _video = AddCard("support-video", "Vídeo: como o app funciona",
            "Um passo a passo curto mostrando o SuperPack por dentro, para você " +
            "aproveitar cada tela.", "Assistir ao vídeo", () => Open(_svc.OpenVideo));

        _discord = AddCard("support-discord", "Discord",
            "Entre no servidor para tirar dúvidas, ver as novidades e falar com a comunidade.",
            "Entrar no Discord", () => Open(_svc.OpenDiscord));

        _whats = AddCard("support-whatsapp", "WhatsApp",
            "Fale direto com o suporte. A conversa já abre com uma mensagem pronta; " +
            "é só enviar.", "Chamar no WhatsApp", () => Open(_svc.OpenWhatsApp));

        _remote = AddCard("support-remote", "Acesso remoto",
            "Se o técnico precisar ver e controlar a tela do seu PC, abra o acesso remoto e " +
            "passe a ele o ID e a senha que aparecem. Só funciona enquanto você deixar.",
            "Abrir acesso remoto", () => ObvoTor.SuperPack.App.Ui.Dialogs.RemoteSupportDialog.Open(this));

        _bios = AddCard("support-bios", "Entrar na BIOS",
            "Reinicia o PC e abre direto a tela da BIOS (UEFI), para o suporte te guiar a ligar o " +
            "XMP, a virtualização, o Resizable BAR ou mudar a ordem de boot, sem você precisar " +
            "acertar a tecla na hora de ligar. Salve o que estiver aberto antes.",
            "Reiniciar na BIOS", () => RestartToBiosAsync());

        // Card widths depend on the client width, so every resize reruns the layout.
        Resize += (_, _) => LayoutAll();

        // Reavalia o link a cada abertura da aba.
        VisibleChanged += (_, _) => { if (Visible) { ApplyLinks(); if (SupportService.AutoRefresh) _svc.RefreshAsync(); } };
        // Removed again in Dispose. The shared service outlives the page and would otherwise keep
        // calling into it.
        _svc.Changed += OnChanged;
        ApplyLinks();
    }

    private Card AddCard(string name, string title, string text, string button, System.Action click)
    {
        var card = new Card();

        card.Panel = new RoundedPanel
        {
            Radius = 16,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Name = name + "-card",
        };

        card.Title = new Label
        {
            Text = title,
            AutoSize = true,
            ForeColor = Theme.Text,
            Font = TitleFont,
            BackColor = Theme.Surface,
            Location = new Point(24, 20),
        };

        card.Text = new Label
        {
            Text = text,
            ForeColor = Theme.TextMuted,
            Font = BodyFont,
            BackColor = Theme.Surface,
            Location = new Point(24, 52),
        };

        card.Button = new ModernButton
        {
            Text = button,
            Name = name,
            Radius = 12,
            Size = new Size(260, 42),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent,
        };
        card.Button.Click += (_, _) => click();

        card.Panel.Controls.Add(card.Title);
        card.Panel.Controls.Add(card.Text);
        card.Panel.Controls.Add(card.Button);
        Controls.Add(card.Panel);
        _cards.Add(card);
        return card;
    }

    /// <summary>
    /// Abre e, se não abrir, conta o porquê. O botão sempre faz alguma coisa visível —
    /// deixar morrer em silêncio é a pior reação quando o cliente precisa do suporte.
    /// </summary>
    private void Open(Opener open)
    {
        // The dialog appears only on failure and only when there is a message to show.
        if (!open(out var error) && error.Length > 0)
            ObvoTor.SuperPack.App.Ui.Dialogs.AppDialog.Show(this, error, "Suporte",
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
    }

    /// <summary>
    /// Reinicia o PC e o deixa na tela da BIOS (ligar XMP, virtualização, ordem de boot), com um aviso de 15 s para
    /// salvar. Só roda depois da confirmação; se falhar, diz o porquê.
    /// </summary>
    public async System.Threading.Tasks.Task RestartToBiosAsync()
    {
        var confirm = ObvoTor.SuperPack.App.Ui.Dialogs.AppDialog.Show(this,
            "Salve todo o trabalho aberto.\n\nO PC vai reiniciar em "
            + "15 segundos e abrir a "
            + "tela da BIOS (UEFI).\n\nContinuar?",
            "Reiniciar na BIOS", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes) return;

        // Blocks a second restart request while the first is still being handled.
        _bios.Button.Enabled = false;

        // O reinício espera a resposta do Windows; feito na thread da tela, o app travava em
        // "Não está respondendo". Em segundo plano, o botão só volta quando o Windows confirma
        // (ou recusa) o pedido.
        ObvoTor.SuperPack.Core.Support.FirmwareRestartResult r;
        try
        {
            r = await System.Threading.Tasks.Task.Run(
                () => new ObvoTor.SuperPack.Core.Support.FirmwareRestart().Restart());
        }
        catch (System.Exception ex)
        {
            r = new ObvoTor.SuperPack.Core.Support.FirmwareRestartResult(
                false, "Não consegui reiniciar: " + ex.Message);
        }

        // Checked right after the await, before any control on the page is touched.
        if (IsDisposed) return;                                       // o cliente pode ter saído da aba no meio
        _bios.Button.Enabled = true;
        // Set before the dialog so the message can be read even while the modal dialog is still
        // open.
        BiosNotice = r.Message;
        ObvoTor.SuperPack.App.Ui.Dialogs.AppDialog.Show(this, r.Message, "Reiniciar na BIOS",
            MessageBoxButtons.OK, r.Started ? MessageBoxIcon.Information : MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button1);
    }

    private void OnChanged()
    {
        if (IsDisposed) return;
        // Changed may be raised off the UI thread, so the update is marshalled when a handle
        // exists. Off-thread with no handle, the update is dropped; ApplyLinks runs again when the
        // tab becomes visible.
        if (InvokeRequired && IsHandleCreated) { BeginInvoke(new System.Action(ApplyLinks)); return; }
        if (!InvokeRequired) ApplyLinks();
    }

    /// <summary>
    /// Atualiza o botão do vídeo. Ele trava quando não há vídeo — botão
    /// que parece clicável e não faz nada é pior do que botão travado.
    /// </summary>
    public void ApplyLinks()
    {
        bool hasVideo = _svc.Current.HasVideo;
        _video.Button.Enabled = hasVideo;
        _video.Button.Text = hasVideo ? "Assistir ao vídeo" : "Vídeo em breve";

        // Refaz o layout para os cartões acompanharem a altura dos textos.
        LayoutAll();
    }

    /// <summary>Altura que um texto pede de fato na largura dada.</summary>
    private static int TextHeight(string text, Font f, int width)
    {
        // Empty text takes no height, so the button sits 18 px below the text start.
        if (string.IsNullOrEmpty(text)) return 0;
        // Width is floored at 100 px. Height 0 lets word wrap grow the measured height freely.
        return System.Windows.Forms.TextRenderer.MeasureText(
            text, f,
            new Size(System.Math.Max(100, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
    }

    /// <summary>
    /// Stacks the cards top to bottom at the same width. The width is the client width minus
    /// padding and the scrollbar, never below 600 px.
    /// </summary>
    private void LayoutAll()
    {
        // Reserva a largura da barra de rolagem vertical, senão os cartões ficam mais largos
        // que a área visível quando ela aparece.
        int width = System.Math.Max(ClientSize.Width - Padding.Horizontal
                                    - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth, 600);
        var scroll = AutoScrollPosition;                  // negativo quando a lista desce
        int left = Padding.Left + scroll.X;
        // SetBounds works in client coordinates, which shift as the list scrolls, so the cursor
        // starts at the scroll offset. Subtracting scroll.Y at the end recovers the true content
        // height.
        int y = Padding.Top + scroll.Y;

        foreach (var c in _cards)
        {
            // The text box is the card width minus 24 px margins on both sides, capped at 760 px.
            c.Text.Width = System.Math.Min(width - 48, 760);
            int th = TextHeight(c.Text.Text, BodyFont, c.Text.Width);
            c.Text.Height = th + 2;

            int bY = 52 + th + 18;
            c.Button.Location = new Point(24, bY);

            // Example: with 40 px of text the button sits at 52 + 40 + 18 = 110, the card is 110 +
            // 42 + 22 = 174 px, and the next card starts 186 px lower.
            int cardH = bY + c.Button.Height + 22;
            c.Panel.SetBounds(left, y, width, cardH);
            y += cardH + 12;
        }

        // Bottom padding is added so the last card doesn't touch the edge when scrolled to the
        // end.
        y += Padding.Bottom;
        // Área de rolagem fixada pela altura calculada dos cartões.
        AutoScrollMinSize = new Size(0, y - scroll.Y);
    }

    protected override void Dispose(bool disposing)
    {
        // Only on a managed dispose; this detaches the page from the shared service.
        if (disposing) _svc.Changed -= OnChanged;
        base.Dispose(disposing);
    }
}
