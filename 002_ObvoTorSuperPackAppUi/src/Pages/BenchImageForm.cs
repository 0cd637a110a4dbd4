/*
 * Renders a benchmark comparison into a bitmap in one of three layouts, shows it in a scrollable
 * panel, and lets the user save it as PNG or copy it to the clipboard. Each toolbar button calls
 * Pick, which asks BenchReport.Render for a fresh bitmap, swaps it into the PictureBox, disposes
 * the previous one and re-runs the layout. The Full layout is scaled to the panel width and
 * scrolls vertically, while the other two are fitted to the visible area. The form owns the
 * current bitmap and disposes it when it is disposed.
 */
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Shows the three image cuts and saves the one picked.</summary>
internal sealed class BenchImageForm : Form
{
    private readonly BenchComparison _cmp;
    private ReportFormat _format;
    /// <summary>
    /// Replaced on every Pick, so a bitmap read through CurrentBitmap is disposed by the next Pick
    /// or by Dispose.
    /// </summary>
    private Bitmap? _bitmap;
    private readonly Panel _scroll = new();
    private readonly PictureBox _picture = new();
    private readonly Label _msg = new();

    public BenchImageForm(BenchComparison cmp, ReportFormat start = ReportFormat.Vertical)
    {
        _cmp = cmp;
        Text = "Imagem do benchmark";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background; ForeColor = Theme.Text; Font = Theme.FontBody;
        Size = new Size(1040, 820); MinimumSize = new Size(700, 560);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 8, 12, 0),
            BackColor = Theme.Surface,
        };
        bar.Controls.Add(Btn("Relatório completo", 170, () => Pick(ReportFormat.Full)));
        bar.Controls.Add(Btn("Stories / Reels (9:16)", 180, () => Pick(ReportFormat.Vertical)));
        bar.Controls.Add(Btn("YouTube (16:9)", 140, () => Pick(ReportFormat.Horizontal)));
        bar.Controls.Add(Btn("Salvar PNG…", 120, Save, primary: true));
        bar.Controls.Add(Btn("Copiar imagem", 130, CopyImage));

        _msg.Dock = DockStyle.Bottom; _msg.Height = 28; _msg.ForeColor = Theme.TextMuted;
        _msg.Padding = new Padding(12, 0, 0, 0); _msg.TextAlign = ContentAlignment.MiddleLeft;

        _scroll.Dock = DockStyle.Fill; _scroll.AutoScroll = true; _scroll.BackColor = Theme.Background;
        _picture.SizeMode = PictureBoxSizeMode.Zoom; _picture.BackColor = Theme.Background;
        _scroll.Controls.Add(_picture);
        // Resizing changes the target width or fit area, so the picture is laid out again.
        _scroll.Resize += (_, _) => LayoutPicture();
        // The Fill panel is added before the bottom label and the top bar, so docking gives those
        // two their strips and leaves the panel the remaining space.
        Controls.Add(_scroll);
        Controls.Add(_msg);
        Controls.Add(bar);

        // Renders the starting format so the form never opens empty.
        Pick(start);
    }

    public ReportFormat Format => _format;
    public Bitmap? CurrentBitmap => _bitmap;

    private ModernButton Btn(string text, int width, Action onClick, bool primary = false)
    {
        var b = new ModernButton
        {
            Text = text, Size = new Size(width, 40), Radius = 10, Margin = new Padding(0, 0, 8, 0),
            FillColor = primary ? Theme.Accent : Color.Transparent,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    public void Pick(ReportFormat f)
    {
        _format = f;
        var old = _bitmap;
        _bitmap = BenchReport.Render(_cmp, f);
        // The PictureBox points at the new bitmap before the old one is disposed, so it never
        // paints a disposed image.
        _picture.Image = _bitmap;
        old?.Dispose();
        LayoutPicture();
    }

    private void LayoutPicture()
    {
        if (_bitmap is null) return;
        if (_format == ReportFormat.Full)
        {
            // Long image: scale to the width and let the scroll take the height.
            int w = Math.Max(300, _scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            // The x and y come from AutoScrollPosition, which keeps the current scroll offset. The
            // long cast keeps w * Height from overflowing int. Example: client width 1000 and a 17
            // px scrollbar give w = 979, and a 1080×4000 image becomes 979×3625.
            _picture.SetBounds(_scroll.AutoScrollPosition.X, _scroll.AutoScrollPosition.Y, w, (int)(w * (long)_bitmap.Height / _bitmap.Width));
        }
        else
        {
            // Fitted layouts need no scrolling, so the offset is reset first. Zoom mode keeps the
            // aspect ratio inside the bounds.
            _scroll.AutoScrollPosition = new Point(0, 0);
            _picture.SetBounds(0, 0, Math.Max(100, _scroll.ClientSize.Width), Math.Max(100, _scroll.ClientSize.Height));
        }
    }

    private void Save()
    {
        string tag = _format switch { ReportFormat.Vertical => "stories", ReportFormat.Horizontal => "youtube", _ => "relatorio-completo" };
        using var dlg = new SaveFileDialog
        {
            Title = "Salvar imagem", Filter = "Imagem PNG|*.png",
            FileName = $"SuperPack-antes-depois-{tag}.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // Cancelling the dialog returns without touching the status message.
        if (dlg.ShowDialog(this) != DialogResult.OK || _bitmap is null) return;
        try
        {
            _bitmap.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
            _msg.Text = "Salva em " + dlg.FileName;
        }
        catch (Exception ex) { _msg.Text = "Não consegui salvar: " + ex.Message; }
    }

    private void CopyImage()
    {
        try { if (_bitmap is not null) Clipboard.SetImage(_bitmap); _msg.Text = "Imagem copiada."; }
        catch { _msg.Text = "Não consegui copiar a imagem."; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _picture.Image = null; _bitmap?.Dispose(); }
        base.Dispose(disposing);
    }
}
