using System;
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Support;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Faixa de destaque de uma oferta — painel sólido na cor de destaque com o texto da oferta e
/// "VER PLANOS ›". Clicar abre a página de planos.
/// <para>
/// "A promoção nunca atrapalha": sem oferta ativa (Active é null) o controle some.
/// </para>
/// </summary>
public sealed class PromoStrip : Control
{
    private readonly PromoService _svc;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Action _onChanged;

    public string StripText { get; private set; } = "";

    public PromoStrip(PromoService? svc = null)
    {
        _svc = svc ?? PromoService.Shared;
        Name = "promo-strip";
        // Faixa de 34 px.
        Height = 34;
        Cursor = Cursors.Hand;
        // Starts hidden so no empty strip flashes before the first Apply decides whether an offer
        // exists.
        Visible = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);

        // The context is captured on the constructing UI thread so Changed raised from any other
        // thread is posted back before touching the control.
        var ctx = System.Threading.SynchronizationContext.Current;
        _onChanged = () =>
        {
            if (IsDisposed)
            {
                return;
            }
            if (ctx != null)
            {
                // Disposal is checked again inside the posted callback because the control may be
                // disposed between posting and running.
                ctx.Post(_ => { if (!IsDisposed) { Apply(); } }, null);
            }
            else
            {
                Apply();
            }
        };
        _svc.Changed += _onChanged;

        // Re-checa a oferta a cada 30 s.
        _timer = new System.Windows.Forms.Timer { Interval = 30_000 };
        // Periodic re-checks catch an offer starting or ending by time even when the service
        // raises no Changed event.
        _timer.Tick += (_, _) => Apply();
        _timer.Start();

        Apply();
    }

    /// <summary>Recalcula — mostra a oferta ativa, esconde se não tem oferta.</summary>
    public void Apply()
    {
        PromoInfo? active = _svc.Active;
        StripText = active?.StripText() ?? "";
        bool show = active != null;
        // Visibility is only set when it changes, avoiding a layout pass on every timer tick.
        if (Visible != show)
        {
            Visible = show;
        }
        if (show)
        {
            // Garante que fica por cima do conteúdo da página.
            BringToFront();
        }
        Invalidate();
    }

    /// <summary>
    /// Pinta a faixa: fundo sólido em `Theme.Accent` e texto `Theme.OnAccent` centralizado.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;

        // Painel sólido em accent.
        g.Clear(Theme.Accent);

        // Texto da oferta em OnAccent, centralizado.
        if (!string.IsNullOrEmpty(StripText))
        {
            using var font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
            // EndEllipsis trims long offers to the strip width instead of wrapping in the fixed 34
            // px height.
            TextRenderer.DrawText(g, StripText + "   ·   VER PLANOS ›", font,
                ClientRectangle, Theme.OnAccent,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    public void OpenPlans()
    {
        // Any failure to open the browser is swallowed so a click never raises an error to the
        // user.
        try { UpgradeGate.OpenUrl("https://vendor-site.example/#precos"); }
        catch { /* sem navegador */ }
    }
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        OpenPlans();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing is needed because the shared service would otherwise keep this control
            // alive and call it after disposal.
            _svc.Changed -= _onChanged;
            _timer.Stop();
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
