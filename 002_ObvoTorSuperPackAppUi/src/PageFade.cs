namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Camada de transição de página: pinta um print da página anterior e, por cima, o fundo
/// com a opacidade de <see cref="Cover"/>. Descartá-la libera o print.</summary>
public sealed class PageFade : Control
{
    /// <summary>
    /// Owned by this control and disposed with it; the caller must not dispose it.
    /// </summary>
    private readonly Bitmap _shot;

    /// <summary>Intensidade do fundo por cima do print: 1 cobre por inteiro, 0 apaga.</summary>
    public float Cover { get; set; } = 1f;

    public PageFade(Bitmap shot)
    {
        _shot = shot;
        Dock = DockStyle.Fill;
        TabStop = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(_shot, 0, 0);
        // Cover is clamped, so values outside 0..1 set by an animation step can't overflow the
        // alpha.
        int alpha = (int)(255f * Math.Clamp(Cover, 0f, 1f));
        // At zero only the snapshot is drawn, with no empty fill.
        if (alpha <= 0) return;
        using SolidBrush cover = new(Color.FromArgb(alpha, Theme.Background));
        e.Graphics.FillRectangle(cover, ClientRectangle);
    }

    protected override void Dispose(bool disposing)
    {
        // The snapshot is released here and nowhere else.
        if (disposing) _shot.Dispose();
        base.Dispose(disposing);
    }
}
