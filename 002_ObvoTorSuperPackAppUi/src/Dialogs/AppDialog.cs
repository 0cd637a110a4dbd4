/*
 * Shows a borderless, themed modal dialog in place of MessageBox and returns a DialogResult the
 * same way. Show first defers to the TestAnswer hook when it is set. Otherwise it builds the
 * dialog, whose constructor picks the glyph, tint and title, measures the text into rectangles,
 * sizes the window to fit, and adds right-aligned buttons mapped from MessageBoxButtons. Place
 * then centres the dialog over the owning form or the primary screen before it is shown modally.
 * OnPaint draws the badge, title and message into the rectangles fixed by the constructor, and the
 * mouse overrides let the whole card be dragged.
 */
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.App.Ui.Dialogs;

/// <summary>
/// Dialog frameless no visual da aplicação. Substitui MessageBox.Show de ponta a ponta —
/// confirmações, avisos, erros e as respostas descritivas das ações do técnico. Fundo escuro,
/// card arrastável, badge colorida por severidade e botões modernos no rodapé. Mesmo contrato
/// de retorno do MessageBox: chame sempre AppDialog.Show em vez do MessageBox.
/// </summary>
public sealed class AppDialog : Form
{
    /// <summary>Ligado nos testes para responder sem abrir janela.</summary>
    public static Func<string, MessageBoxButtons, DialogResult>? TestAnswer;

    /// <summary>
    /// A caption equal to this counts as no caption, so the title falls back to a wording chosen by
    /// severity.
    /// </summary>
    private const string DefaultCaption = "SuperPack Ultimate";
    private readonly Color _tint;
    private readonly string _glyph;
    private readonly string _title;
    private readonly string _message;
    /// <summary>
    /// These layout rectangles are set once in the constructor from text measurement and reused by
    /// OnPaint, so painting never measures again.
    /// </summary>
    private readonly Rectangle _badge;
    private Rectangle _titleRect;
    private Rectangle _messageRect;
    /// <summary>
    /// The client-space point where the left button went down; each mouse move shifts the window by
    /// the cursor's offset from it.
    /// </summary>
    private Point _dragFrom;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static DialogResult Show(IWin32Window? owner, string text,
        string? caption = null,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // When the hook is set, no window is created and the hook's answer is returned as is,
        // whatever the icon or default button.
        if (TestAnswer != null) return TestAnswer(text, buttons);

        using var dlg = new AppDialog(text, caption, buttons, icon, defaultButton);
        // A Control owner resolves to the form that contains it. Any other IWin32Window, or null,
        // leaves no host, and the dialog is then centred on the screen.
        var host = owner as Form ?? (owner as Control)?.FindForm();
        dlg.Place(host);

        // The host is passed as owner only if it has a live handle; otherwise the dialog opens
        // unowned.
        return host is { IsHandleCreated: true }
            ? dlg.ShowDialog(host)
            : dlg.ShowDialog();
    }

    /// <summary>Atalho sem dono.</summary>
    public static DialogResult Show(string text, string? caption = null,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        => Show(null, text, caption, buttons, icon, defaultButton);

    private AppDialog(string text, string? caption, MessageBoxButtons buttons,
        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
    {
        // Any icon not listed, including None, gets the same info glyph and tint as Information.
        // Stop and Hand share Error's enum value, so they fall into the Error arm.
        var (glyph, tint) = icon switch
        {
            MessageBoxIcon.Warning => ("!", Theme.StatusWarning),
            MessageBoxIcon.Error => ("×", Color.FromArgb(255, 120, 110)),
            MessageBoxIcon.Question => ("?", Theme.StatusRunning),
            MessageBoxIcon.Information => ("i", Theme.StatusRunning),
            _ => ("i", Theme.StatusRunning),
        };
        _glyph = glyph;
        _tint = tint;

        // Example: Show("Falhou", null, OK, Error) gets the title "Algo deu errado", while any
        // other non-blank caption is shown unchanged.
        _title = string.IsNullOrWhiteSpace(caption) || caption == DefaultCaption
            ? icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Stop ? "Algo deu errado"
              : icon == MessageBoxIcon.Question ? "Confirmar"
              : icon == MessageBoxIcon.Warning ? "Atenção"
              : "Aviso"
            : caption;
        // Null text becomes empty, and CRLF is collapsed to LF with outer whitespace trimmed
        // before measuring.
        _message = (text ?? "").Replace("\r\n", "\n").Trim();

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        Icon = AppResources.LoadIcon();
        Text = _title;

        const int textLeft = 88;
        // This gives a 364-pixel text column between the text's left edge at 88 and a 28-pixel
        // right margin in a 480-wide client.
        const int textWidth = 480 - textLeft - 28;
        // These sizes must match the fonts created in OnPaint, or the measured rectangles would
        // not fit the drawn text.
        const float titleSize = 12f, bodySize = 9.75f;

        using var titleFont = new Font(Theme.Family, titleSize, FontStyle.Bold);
        using var bodyFont = new Font(Theme.Family, bodySize);
        var t = TextRenderer.MeasureText(_title, titleFont,
            new Size(textWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        var m = TextRenderer.MeasureText(_message, bodyFont,
            new Size(textWidth, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // Body height is capped at 360 pixels, and longer text is cut off with an ellipsis when
        // painted.
        var messageHeight = Math.Min(m.Height, 360);

        const int top = 26;
        _badge = new Rectangle(28, top, 44, 44);
        _titleRect = new Rectangle(textLeft, top + 2, textWidth, t.Height);
        _messageRect = new Rectangle(textLeft, _titleRect.Bottom + 8, textWidth, messageHeight);

        // Example: a title 22 high and a message 40 high give a title at 28–50, a message at
        // 58–98, contentBottom 124 and a client height of 190. A short message still leaves room
        // under the 44-pixel badge, which ends at 70.
        var contentBottom = Math.Max(_messageRect.Bottom, _badge.Bottom) + 26; // corpo acima do rodapé
        const int footerHeight = 42 + 24; // botões + respiro inferior
        const int width = 480;
        var height = contentBottom + footerHeight;
        ClientSize = new Size(width, height);

        var labels = buttons switch
        {
            MessageBoxButtons.YesNo => new[] { ("Sim", DialogResult.Yes), ("Não", DialogResult.No) },
            MessageBoxButtons.YesNoCancel => new[] { ("Sim", DialogResult.Yes), ("Não", DialogResult.No), ("Cancelar", DialogResult.Cancel) },
            MessageBoxButtons.OKCancel => new[] { ("OK", DialogResult.OK), ("Cancelar", DialogResult.Cancel) },
            MessageBoxButtons.RetryCancel => new[] { ("Tentar de novo", DialogResult.Retry), ("Cancelar", DialogResult.Cancel) },
            _ => new[] { ("OK", DialogResult.OK) },
        };
        // The requested default is clamped to the last button, so Button3 on an OK dialog selects
        // OK.
        var defaultIndex = Math.Min(labels.Length - 1, defaultButton switch
        {
            MessageBoxDefaultButton.Button3 => 2,
            MessageBoxDefaultButton.Button2 => 1,
            _ => 0,
        });

        const int gap = 10;
        const int right = 28;
        var made = new ModernButton[labels.Length];
        var x = width - right;
        // Walks the labels from last to first, placing each one left of the previous from x = 452,
        // so the buttons stay right-aligned in label order. Labels longer than 8 characters get
        // 140 pixels, others 104. For RetryCancel, Cancelar sits at 348 and Tentar de novo at 198.
        for (var i = labels.Length - 1; i >= 0; i--)
        {
            var isDefault = i == defaultIndex;
            var w = labels[i].Item1.Length > 8 ? 140 : 104;
            x -= w;
            var btn = new ModernButton
            {
                Text = labels[i].Item1,
                Radius = 10,
                Size = new Size(w, 42),
                Location = new Point(x, contentBottom),
                Cursor = Cursors.Hand,
                Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
                FillColor = isDefault ? Theme.Accent : Theme.SurfaceHover,
                HoverColor = isDefault ? Theme.AccentHover : Theme.Track,
                BorderColor = isDefault ? Theme.Accent : Theme.Border,
                ForeColor = isDefault ? Theme.OnAccent : Theme.Text,
                DialogResult = labels[i].Item2,
                Name = "btn" + labels[i].Item2,
            };
            x -= gap;
            made[i] = btn;
            Controls.Add(btn);
        }
        AcceptButton = made[defaultIndex];
        // Esc maps to the last No or Cancel button in order, so Cancel beats No in YesNoCancel.
        // With neither present, Esc presses the first button, which for OK returns OK.
        foreach (var b in made)
            if (b.DialogResult is DialogResult.Cancel or DialogResult.No) CancelButton = b;
        if (CancelButton == null) CancelButton = made[0];

        // Focus moves to the default button once the dialog is shown, so the keyboard starts on
        // it.
        Shown += (_, _) => made[defaultIndex].Focus();
    }

    private void Place(Form? host)
    {
        // A missing or minimized host makes the dialog centre over the primary screen's working
        // area, falling back to a 1280×720 rectangle when no primary screen is reported.
        var area = host == null || host.WindowState == FormWindowState.Minimized
            ? (Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720))
            : host.Bounds;
        Location = new Point(
            area.Left + (area.Width - Width) / 2,
            area.Top + (area.Height - Height) / 2);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Attribute 33 with value 2 is sent to DWM. The returned HRESULT is ignored, and any
            // exception, such as the library being unavailable, is swallowed.
            int corner = 2;
            DwmSetWindowAttribute(Handle, 33, ref corner, sizeof(int));
        }
        catch { /* DWM é cosmético */ }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Contorno sutil do card
        using (var border = new Pen(Theme.Border, 1))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        // Badge do ícone (círculo com a cor da severidade)
        using (var bg = new SolidBrush(Theme.Mix(Theme.Surface, _tint, 0.16f)))
            g.FillEllipse(bg, _badge);
        // The glyph is drawn centred in the badge in the severity colour, over a 16% blend of that
        // colour into the surface.
        using (var glyphFont = new Font(Theme.Family, 15f, FontStyle.Bold))
            TextRenderer.DrawText(g, _glyph, glyphFont, _badge, _tint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        using var titleFont = new Font(Theme.Family, 12f, FontStyle.Bold);
        using var bodyFont = new Font(Theme.Family, 9.75f);
        TextRenderer.DrawText(g, _title, titleFont, _titleRect,
            Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // EndEllipsis ends text that overflows the capped message rectangle with an ellipsis.
        TextRenderer.DrawText(g, _message, bodyFont, _messageRect,
            Theme.TextMuted, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }

    // Arrasta pela área do card (sem barra de título)
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only presses on the form surface reach here; presses on buttons are handled by those
        // controls.
        if (e.Button == MouseButtons.Left) _dragFrom = e.Location;
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Adding the cursor's offset from the press point to the current position keeps the
        // pressed point under the cursor while dragging.
        if (e.Button == MouseButtons.Left)
            Location = new Point(Left + e.X - _dragFrom.X, Top + e.Y - _dragFrom.Y);
        base.OnMouseMove(e);
    }
}
