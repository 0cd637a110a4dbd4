/*
 * Two custom-painted controls for the captures tab. ClipRow shows one ClipEntry as a thumbnail,
 * name, summary line and three link buttons laid out from the right; mouse handling turns clicks
 * into OpenRequested, FolderRequested or DeleteRequested, and deleting needs two clicks on the
 * same link, with the first only arming it. Leaving the row or clicking elsewhere in it disarms.
 * ClipPreviewBox copies each BGRA PreviewFrame into its own bitmap and paints it letterboxed
 * inside a dark rounded frame, or shows a centered message when there is no frame.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Clips;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Linha da aba Capturas: miniatura, nome, resumo e links para
/// ABRIR, mostrar na PASTA e APAGAR (este com confirmação visível de
/// 2 cliques).</summary>
public sealed class ClipRow : Control
{
    public const int RowHeight = 96;
    public ClipEntry Entry { get; }

    public event EventHandler? OpenRequested;
    public event EventHandler? FolderRequested;
    public event EventHandler? DeleteRequested;

    private readonly Font _title = new(Theme.Family, 10.5f, FontStyle.Bold);
    private readonly Font _body = new(Theme.Family, 9f);
    private readonly Font _link = new(Theme.Family, 9f, FontStyle.Bold);
    private Image? _thumb;
    private bool _hover;
    /// <summary>
    /// Index of the hovered link (0 open, 1 folder, 2 delete), or -1 when none is hovered.
    /// </summary>
    private int _over = -1;
    private bool _armed;

    public ClipRow(ClipEntry entry)
    {
        Entry = entry;
        SetStyle(ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw
               | ControlStyles.UserPaint, true);
        Height = RowHeight;
        BackColor = Theme.Surface;
        AccessibleName = entry.Name;
    }

    /// <summary>Texto do link de apagar: dois cliques.</summary>
    public string DeleteText => _armed ? "Certeza?" : "Apagar";

    /// <summary>A linha está "armada" para apagar (aguardando o 2º clique).</summary>
    public bool Armed => _armed;

    /// <summary>Limpa o estado do link de apagar.</summary>
    public void Disarm()
    {
        // Returns early when not armed, so repeated calls do not cause needless repaints.
        if (!_armed) return;
        _armed = false;
        Invalidate();
    }

    public Image? Thumb
    {
        get => _thumb;
        // The row owns the assigned image: it disposes the previous one here and the current one
        // in Dispose.
        set { _thumb?.Dispose(); _thumb = value; Invalidate(); }
    }

    /// <summary>"Clipe · 10s · 12 MB · 30/09 22:04".</summary>
    public string Summary
    {
        get
        {
            var kind = Entry.IsRecording ? "Gravação" : "Clipe";
            // The duration part is left out entirely when Seconds is null.
            var dur = Entry.Seconds is { } s ? ClipService.FormatSeconds(s) + "  ·  " : "";
            return kind + "  ·  " + dur + Size(Entry.Bytes) + "  ·  "
                   + Entry.WhenLocal.ToString("dd/MM HH:mm");
        }
    }

    /// <summary>
    /// Below 1 GiB the size is shown in whole MiB, truncated and floored at 1, so 300 KB shows "1
    /// MB" and 12.9 MiB shows "12 MB". From 1 GiB up it is shown in GB with one decimal, such as
    /// "1.5 GB", using the current culture's decimal separator.
    /// </summary>
    public static string Size(long bytes) => bytes < 1024L * 1024L * 1024L
        ? Math.Max(1, bytes / (1024L * 1024)) + " MB"
        : (bytes / 1_073_741_824.0).ToString("0.0") + " GB";

    private Rectangle ThumbRect => new(16, 12, 128, 72);

    private Rectangle[] Links
    {
        get
        {
            // direita -> esquerda: Abrir · Pasta · Apagar
            int x = Width - 16;
            // The rectangles are rebuilt on every access: each is its text width plus 20, 30 px
            // tall at y = 32, with 6 px gaps, placed from Width - 16 leftward so the delete link
            // is rightmost.
            var r = new Rectangle[3];
            // Because the delete label changes to "Certeza?" when armed, arming can widen that
            // link and shift the other two.
            var labels = new[] { "Abrir", "Pasta", DeleteText };
            for (int i = 2; i >= 0; i--)
            {
                int w = TextRenderer.MeasureText(labels[i], _link,
                    new System.Drawing.Size(200, 24), TextFormatFlags.NoPadding).Width + 20;
                x -= w;
                r[i] = new Rectangle(x, 32, w, 30);
                x -= 6;
            }
            return r;
        }
    }

    /// <summary>
    /// Each of these properties recomputes and measures all three links.
    /// </summary>
    public Rectangle OpenRect => Links[0];
    public Rectangle FolderRect => Links[1];
    public Rectangle DeleteRect => Links[2];

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving the row resets hover, cursor and the armed delete state.
        _hover = false; _over = -1; Cursor = Cursors.Default; Disarm();
        Invalidate(); base.OnMouseLeave(e);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hit-tests the three links in order to choose the cursor and highlight; it repaints only
        // when the hovered link changes.
        int over = Links[0].Contains(e.Location) ? 0 : Links[1].Contains(e.Location) ? 1
                 : Links[2].Contains(e.Location) ? 2 : -1;
        if (over != _over) { _over = over; Cursor = over >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }

        var links = Links;
        // A click on the thumbnail also counts as Open.
        if (links[0].Contains(e.Location) || ThumbRect.Contains(e.Location))
            OpenRequested?.Invoke(this, EventArgs.Empty);
        else if (links[1].Contains(e.Location))
            FolderRequested?.Invoke(this, EventArgs.Empty);
        else if (links[2].Contains(e.Location))
        {
            if (!_armed)
            {
                // 1º clique arma — não apaga até confirmar.
                _armed = true;
                Invalidate();
            }
            else
            {
                // The second click only raises the event. The row does not disarm itself here.
                DeleteRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        else
        {
            // A left click anywhere else in the row cancels a pending delete.
            Disarm();
        }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Surface);

        using (var card = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 14f))
        {
            using (var fill = new SolidBrush(_hover ? Theme.SurfaceHover : Theme.Background))
                g.FillPath(fill, card);
            using (var pen = new Pen(Theme.Border, 1f))
                g.DrawPath(pen, card);
        }

        // miniatura (ou placeholder com o ícone da aba)
        var tr = ThumbRect;
        using (var thumbPath = UiDrawing.RoundedPath(tr, 8f))
        {
            using (var ph = new SolidBrush(Theme.IconBadge))
                g.FillPath(ph, thumbPath);
            if (_thumb is not null)
            {
                // The current clip is saved and restored so the rounded thumbnail clip does not
                // affect the text and links drawn afterward.
                var clip = g.Clip;
                g.SetClip(thumbPath, CombineMode.Intersect);
                // The thumbnail is stretched to the fixed 128×72 rectangle.
                g.DrawImage(_thumb, tr);
                g.Clip = clip;
            }
            else
            {
                Icons.Draw(g, "clips", new RectangleF(tr.X + 48, tr.Y + 24, 32, 24),
                    Theme.TextMuted, 1.6f);
            }
        }

        int textX = tr.Right + 16;
        // Text ends 12 px before the leftmost link, with a minimum width of 60 px.
        int textRight = Links[0].X - 12;
        int textW = Math.Max(60, textRight - textX);

        TextRenderer.DrawText(g, Entry.Name, _title,
            new Rectangle(textX, 18, textW, 24), Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Summary, _body,
            new Rectangle(textX, 48, textW, 20), Theme.TextMuted,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        // links
        var links = Links;
        var labels = new[] { "Abrir", "Pasta", DeleteText };
        for (int i = 0; i < 3; i++)
        {
            // Only an armed delete link is drawn in red; a hovered link gets the accent color.
            bool danger = i == 2 && _armed;
            var tint = danger ? Color.FromArgb(255, 110, 100)
                     : _over == i ? Theme.Accent : Theme.Border;
            using (var p = UiDrawing.RoundedPath(links[i], 10f))
            {
                using (var fill = UiDrawing.CardBrush(p, _over == i))
                    g.FillPath(fill, p);
                using (var pen = new Pen(tint, 1f))
                    g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, labels[i], _link, links[i],
                danger ? Color.FromArgb(255, 110, 100)
                       : _over == i ? Theme.AccentHover : Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _title.Dispose(); _body.Dispose(); _link.Dispose();
            _thumb?.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Preview da captura: um frame do vídeo, sem esticar, dentro de um
/// quadro muito escuro de cantos arredondados com borda clara; sem frame,
/// mostra a mensagem.</summary>
public sealed class ClipPreviewBox : Control
{
    private System.Drawing.Bitmap? _frame;
    private string _message = "";
    private readonly Font _font = new(Theme.Family, 10f);

    /// <summary>Copia um frame BGRA para o bitmap exibido.</summary>
    public void SetFrame(PreviewFrame f)
    {
        // Frames with no size or with too few bytes are ignored, and the previous frame stays on
        // screen.
        if (f.Width <= 0 || f.Height <= 0 || f.Bgra.Length < f.Width * f.Height * 4)
            return;

        // The bytes are copied as-is into a 32bppPArgb bitmap, whose memory order is B, G, R, A
        // with premultiplied alpha.
        var bmp = new System.Drawing.Bitmap(f.Width, f.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var bits = bmp.LockBits(new Rectangle(0, 0, f.Width, f.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // At 32 bits per pixel each row is exactly Width × 4 bytes, so one contiguous copy
            // fills the whole image.
            System.Runtime.InteropServices.Marshal.Copy(f.Bgra, 0, bits.Scan0, f.Width * f.Height * 4);
        }
        finally { bmp.UnlockBits(bits); }

        // The new bitmap is installed before the old one is disposed, so paint never sees a
        // disposed image.
        var old = _frame;
        _frame = bmp;
        // Counts only frames that passed the checks above.
        FramesShown++;
        old?.Dispose();
        Invalidate();
    }

    public void ClearFrame()
    {
        var old = _frame; _frame = null; old?.Dispose();
        Invalidate();
    }

    public bool HasFrame => _frame is not null;
    public System.Drawing.Size FrameSize => _frame?.Size ?? System.Drawing.Size.Empty;
    public int FramesShown { get; private set; }

    public string Message
    {
        get => _message;
        // Setting the same text skips the repaint.
        set { if (_message == value) return; _message = value; Invalidate(); }
    }

    public ClipPreviewBox()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw
               | ControlStyles.UserPaint, true);
        TabStop = false;
        // The default size is 560×315, a 16:9 box.
        Size = new Size(560, (int)(560.0 * 9 / 16));
        AccessibleRole = AccessibleRole.Graphic; // é uma imagem, não texto
        AccessibleName = "Preview da captura";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Surface);

        // Quadro escuro com borda clara (aro)
        using (var s = UiDrawing.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 12f))
        {
            using (var fill = new SolidBrush(Color.FromArgb(8, 8, 10)))
                g.FillPath(fill, s);

            if (_frame is not null)
            {
                // preserva a proporção da captura, sem esticar (letterbox)
                float scale = Math.Min((Width - 2) / (float)_frame.Width, (Height - 2) / (float)_frame.Height);
                int w = (int)(_frame.Width * scale), h = (int)(_frame.Height * scale);
                var r = new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);

                // Save/Restore also undoes the interpolation mode, not just the clip.
                var st = g.Save();
                g.SetClip(s, CombineMode.Intersect);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_frame, r);
                g.Restore(st);
            }
            else if (_message.Length > 0)
            {
                // The message is shown only while there is no frame.
                TextRenderer.DrawText(g, _message, _font, new Rectangle(24, 0, Width - 48, Height),
                    Theme.TextMuted,
                    TextFormatFlags.NoPadding | TextFormatFlags.WordBreak |
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // The border is drawn last so it sits on top of the image edge.
            using (var border = new Pen(Theme.Border, 1f))
                g.DrawPath(border, s);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _frame?.Dispose();
            _font.Dispose();
        }
        base.Dispose(disposing);
    }
}
