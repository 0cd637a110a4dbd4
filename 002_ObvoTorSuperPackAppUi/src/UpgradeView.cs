using ObvoTor.SuperPack.Core.Support;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>The rule behind the screens: which features are locked on the current plan, and the
/// polite screen that sells the plan. Injectable like the rest of the app, so the tests drive it
/// without touching the network.</summary>
public static class UpgradeGate
{
    /// <summary>Is this feature locked on the current plan?</summary>
    public static bool Locked(string feature) => !Can(feature);

    /// <summary>Friendly name of the locked feature (in the Portuguese user interface).</summary>
    public static string Title(string feature) => Titles.TryGetValue(feature, out var title) ? title : feature;

    /// <summary>
    /// Keys with no entry here fall back to the raw feature key in Title.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["monitor.game"] = "As sessões de jogo e o relatório de desempenho",
        ["monitor.benchmark"] = "O Benchmark (Antes e Depois)",
        ["monitor.stress"] = "O teste de estresse (Gargalo)",
        ["monitor.overlay"] = "O Overlay de FPS",
        ["boost.advanced"] = "Esta limpeza avançada",
        ["tweaks.all"] = "Este ajuste",
        ["tweaks.presets"] = "Os Presets de otimização",
        ["tweaks.services"] = "Os Serviços do Windows",
        ["tweaks.startup"] = "Os Programas na inicialização",
        ["games.mode"] = "O Modo Jogo",
        ["games.presets"] = "Os Presets de jogo",
        ["games.filters"] = "Os Filtros de cor",
        ["games.input"] = "A aba Resposta (menos atraso de entrada)",
        ["clips"] = "O gravador de Clipes",
        ["drivers.update"] = "A atualização de drivers",
        ["format"] = "O Formatar sem pen drive",
        ["technician"] = "A área do técnico",
    };

    /// <summary>Can the current plan use this feature? Injectable (tests inject a fake).</summary>
    public static Func<string, bool> Can { get; set; } = _ => true;

    /// <summary>The user's e-mail, if there is one (injectable).</summary>
    public static Func<string> Identity { get; set; } = () => "";

    /// <summary>Opens a URL in the browser (injectable).</summary>
    public static Action<string> OpenUrl { get; set; } = SystemActions.OpenUrl;

    /// <summary>Confirms with the user (injectable): Yes to view the plans.</summary>
    public static Func<IWin32Window, string, bool> Ask { get; set; } =
        (owner, text) => AppDialog.Show(owner, text, "Plano pago",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.Yes;

    /// <summary>Shows the polite screen for a paid feature: asks the user and, on Yes, opens the
    /// plans page and returns true.</summary>
    public static bool Prompt(IWin32Window owner, string feature)
    {
        var text = Title(feature) + " faz parte do plano pago.\n\nNo plano grátis você usa o Monitor de Hardware (visão geral, alertas e Meu PC), a Restauração, a Rede, a limpeza básica, 5 ajustes seguros, a Biblioteca de jogos e a lista de drivers.\n\nQuer ver os planos?";
        // Returns false on No without opening anything. The caller learns from the return value
        // whether the plans page was opened.
        if (!Ask(owner, text)) return false;
        OpenUrl("https://store.example/#precos");
        return true;
    }

    /// <summary>Wired by the Shells: re-checks the entitlement after buying ("I have already
    /// purchased: refresh").</summary>
    public static Action? Refresh { get; set; }
}

/// <summary>The screen a locked feature opens: name of the feature, what the plan has instead,
/// and the plan buttons (open the applicable payment page in the browser). The payment is on the
/// site; after buying, "I have already purchased: refresh" re-checks the plan.</summary>
public sealed class UpgradeView : UserControl
{
    /// <summary>Page with the plans (comparison).</summary>
    public const string PlansUrl = "https://store.example/#precos";

    public string Feature { get; }
    public string HeadlineText { get; }
    public string BodyText { get; }
    public ModernButton YearButton { get; }
    public ModernButton MonthButton { get; }
    public ModernButton RefreshButton { get; }

    /// <summary>Promotion line text ("" when there is no active promotion).</summary>
    public string PromoText => _promoLabel.Text;

    public UpgradeView(string feature)
    {
        Feature = feature;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Name = "upgrade-" + feature;
        _center = new Panel { Width = 560, Height = 330, BackColor = Theme.Surface };
        Controls.Add(_center);
        // Centres the card, raised 20 pixels above the middle, with a margin of at least 24 so
        // that it never goes off the top left in a small window.
        Resize += (_, _) => _center.Location = new Point(Math.Max(24, (Width - _center.Width) / 2), Math.Max(24, (Height - _center.Height) / 2 - 20));

        HeadlineText = "Recurso do plano pago";
        BodyText = UpgradeGate.Title(feature) + " faz parte do plano pago. No plano grátis você usa o Monitor de Hardware (visão geral, alertas e Meu PC), a Restauração, a Rede, a limpeza básica, 5 ajustes seguros, a Biblioteca de jogos e a lista de drivers.";

        _center.Controls.Add(new Label
        {
            Text = "🔒",
            Location = new Point(0, 22), Size = new Size(_center.Width, 44),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.StatusWarning,
            Font = new Font("Segoe UI Emoji", 22f),
            BackColor = Theme.Surface,
        });
        _center.Controls.Add(new Label
        {
            Text = HeadlineText,
            Location = new Point(0, 72), Size = new Size(_center.Width, 34),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 16f, FontStyle.Bold),
            BackColor = Theme.Surface,
            Name = "headline",
        });
        _center.Controls.Add(new Label
        {
            Text = BodyText,
            Location = new Point(40, 112), Size = new Size(_center.Width - 80, 78),
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f),
            BackColor = Theme.Surface,
            Name = "body",
        });

        YearButton = Make("Assinar anual", primary: true, new Point(40, 200), new Size(230, 44),
            () => UpgradeGate.OpenUrl(PromoService.Shared.YearlyUrl));
        MonthButton = Make("Assinar mensal", primary: false, new Point(290, 200), new Size(230, 44),
            () => UpgradeGate.OpenUrl(PromoService.Shared.MonthlyUrl));
        RefreshButton = Make("Já assinei: atualizar", primary: false, new Point(40, 254), new Size(480, 38),
            () => UpgradeGate.Refresh?.Invoke());
        YearButton.Name = "year";
        MonthButton.Name = "month";
        RefreshButton.Name = "refresh";
        _center.Controls.Add(YearButton);
        _center.Controls.Add(MonthButton);
        _center.Controls.Add(RefreshButton);

        // Promotion line, at the top of the card. Hidden when there is no promotion.
        _promoLabel = new Label
        {
            Text = "",
            Location = new Point(0, 2), Size = new Size(_center.Width, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.OnAccent,
            BackColor = Theme.Accent,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            Name = "promo",
            Visible = false,
            AutoEllipsis = true,
        };
        _center.Controls.Add(_promoLabel);
        // The context is captured in the constructor, which usually runs on the UI thread. Changed
        // may be raised from another thread, so updates are posted back to the thread that owns
        // the labels.
        var ctx = SynchronizationContext.Current;
        _promoChanged = () =>
        {
            if (IsDisposed) return;
            // The control may be disposed between the post and the moment it runs, so IsDisposed
            // is checked again inside the posted call.
            if (ctx != null) { ctx.Post(_ => { if (!IsDisposed) ApplyPromo(); }, null); }
            else ApplyPromo();
        };
        // The handler is removed in Dispose. The shared service would otherwise keep this view
        // alive and keep calling it.
        PromoService.Shared.Changed += _promoChanged;
        // Applies the promotion already cached, so the buttons are right even before or without a
        // refresh.
        ApplyPromo();
        // Refreshes the promotion from the server only when automatic refresh is on.
        if (PromoService.AutoRefresh) PromoService.Shared.RefreshAsync();

        // Reminds the user to buy with the account's e-mail.
        var email = UpgradeGate.Identity();
        _center.Controls.Add(new Label
        {
            Text = email.Length > 0
                ? "Compre com o mesmo e-mail da sua conta (" + email + "): o app libera sozinho."
                : "Compre com o e-mail da sua conta: o app libera sozinho.",
            Location = new Point(0, 302), Size = new Size(_center.Width, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(0x78, 0x86, 0x92),
            Font = new Font(Theme.Family, 8.5f),
            BackColor = Theme.Surface,
            Name = "note",
        });
    }

    private readonly Panel _center;
    private readonly Label _promoLabel;
    private readonly Action _promoChanged;

    /// <summary>Shows the current promotion on the lock screen (test hook): text, caption
    /// and amounts on the plan buttons.</summary>
    public void ApplyPromo()
    {
        var p = PromoService.Shared.Active;
        _promoLabel.Text = p == null ? "" : p.ShortText();
        _promoLabel.Visible = p != null;
        // Without a promotion the labels fall back to the plain captions, so ApplyPromo can be
        // called again when a promotion ends.
        YearButton.Text = p == null ? "Assinar anual" : $"Anual R$ {p.Yearly.Price} (1º ano)";
        MonthButton.Text = p == null ? "Assinar mensal" : $"Mensal R$ {p.Monthly.Price} (1º mês)";
    }

    protected override void Dispose(bool disposing)
    {
        // Only the subscription is undone here; child controls are disposed by the base class.
        if (disposing) PromoService.Shared.Changed -= _promoChanged;
        base.Dispose(disposing);
    }

    private ModernButton Make(string text, bool primary, Point at, Size size, Action onClick)
    {
        var button = new ModernButton
        {
            Text = text,
            Radius = 12,
            Location = at,
            Size = size,
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
        };
        button.FillColor = primary ? Theme.Accent : Theme.SurfaceHover;
        // A secondary button keeps the same colour on hover.
        button.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
        button.BorderColor = primary ? Theme.Accent : Theme.Border;
        button.ForeColor = primary ? Theme.OnAccent : Theme.Text;
        button.Click += (_, _) => onClick();
        return button;
    }
}
