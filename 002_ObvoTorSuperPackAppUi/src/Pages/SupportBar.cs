/*
 * Shows a single row with a "Precisa de ajuda?" label and four small buttons, each sized to a
 * fixed width. The video, Discord and WhatsApp buttons call the matching SupportService opener and
 * show a dialog when it fails; the remote button opens the remote support dialog. The bar
 * subscribes to the service's Changed event to refresh the video button and tooltips, marshals
 * that refresh onto the UI thread, and unsubscribes on dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Support;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Fita de suporte compacta: os mesmos links da <see cref="SupportPage"/> em botões pequenos,
/// numa linha só.
/// </summary>
public sealed class SupportBar : UserControl
{
    /// <summary>
    /// Matches the service openers: true when the link opened, otherwise false with an error text.
    /// </summary>
    private delegate bool Opener(out string error);

    private readonly Label _lead;
    private readonly ModernButton _video;
    private readonly ModernButton _discord;
    private readonly ModernButton _whats;
    private readonly ModernButton _remote;
    private readonly SupportService _svc;

    public ModernButton VideoButton => _video;
    public ModernButton DiscordButton => _discord;
    public ModernButton WhatsAppButton => _whats;
    public ModernButton RemoteButton => _remote;

    private readonly ToolTip _tip = new() { AutoPopDelay = 8000, InitialDelay = 400 };

    public SupportBar(SupportService? svc = null)
    {
        // When no service is passed in, the bar uses the shared instance.
        _svc = svc ?? SupportService.Shared;
        BackColor = Color.Transparent;
        Height = 34;

        _lead = new Label
        {
            Text = "Precisa de ajuda?",
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = LeadFont,
            BackColor = Color.Transparent,
        };

        _video = Small("support-bar-video", "Vídeo", 68, () => Open(_svc.OpenVideo));
        _discord = Small("support-bar-discord", "Discord", 80, () => Open(_svc.OpenDiscord));
        _whats = Small("support-bar-whatsapp", "WhatsApp", 92, () => Open(_svc.OpenWhatsApp));
        _remote = Small("support-bar-remote", "Acesso remoto", 122,
            () => ObvoTor.SuperPack.App.Ui.Dialogs.RemoteSupportDialog.Open(this));

        // Added before LayoutBar, which positions them and then sets the bar width.
        Controls.AddRange(new Control[] { _lead, _video, _discord, _whats, _remote });

        _svc.Changed += OnChanged;
        ApplyLinks();
        LayoutBar();
    }

    private ModernButton Small(string name, string text, int width, System.Action click)
    {
        var b = new ModernButton
        {
            Text = text,
            Name = name,
            Radius = 10,
            Size = new Size(width, 30),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };
        b.Click += (_, _) => click();
        return b;
    }

    private void Open(Opener open)
    {
        // A dialog appears only if the opener failed and gave a non-empty error; a failure with an
        // empty error shows nothing.
        if (!open(out var error) && error.Length > 0)
            ObvoTor.SuperPack.App.Ui.Dialogs.AppDialog.Show(this, error, "Suporte",
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
    }

    private void OnChanged()
    {
        if (IsDisposed) return;
        // From another thread, the refresh is queued onto the UI thread once a handle exists;
        // without a handle it is skipped, and the constructor has already applied the links once.
        if (InvokeRequired && IsHandleCreated) { BeginInvoke(new System.Action(ApplyLinks)); return; }
        if (!InvokeRequired) ApplyLinks();
    }

    public void ApplyLinks()
    {
        bool hasVideo = _svc.Current.HasVideo;
        _video.Enabled = hasVideo;
        _tip.SetToolTip(_video, hasVideo ? "Assistir ao vídeo de como o app funciona" : "O vídeo vem em breve");
        _tip.SetToolTip(_discord, "Entrar no servidor do Discord");
        _tip.SetToolTip(_whats, "Chamar no WhatsApp (a mensagem já vem escrita)");
        _tip.SetToolTip(_remote, "Deixar o técnico ver e controlar a tela do seu PC (só enquanto você deixar)");
    }

    public int PreferredWidth => _lead.PreferredWidth + 12
        + _video.Width + 8 + _discord.Width + 8 + _whats.Width + 8 + _remote.Width;

    private static readonly Font LeadFont = new(Theme.Family, 9f, FontStyle.Bold);

    private void LayoutBar()
    {
        // Centers the label vertically in the 34 px bar; the 30 px buttons at y 2 are centered the
        // same way.
        _lead.Location = new Point(0, (Height - _lead.PreferredHeight) / 2);
        int x = _lead.PreferredWidth + 12;
        _video.Location = new Point(x, 2); x += _video.Width + 8;
        _discord.Location = new Point(x, 2); x += _discord.Width + 8;
        _whats.Location = new Point(x, 2); x += _whats.Width + 8;
        _remote.Location = new Point(x, 2);
        Width = PreferredWidth;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing stops the shared service from calling into a disposed bar.
        if (disposing) { _svc.Changed -= OnChanged; _tip.Dispose(); }
        base.Dispose(disposing);
    }
}
