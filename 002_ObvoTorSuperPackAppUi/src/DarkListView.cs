/*
 * Gives a details-mode list view a dark look in two ways. Rows and header cells are owner-drawn
 * through the OnDraw overrides. A nested NativeWindow also takes over the native header window's
 * messages and paints the header itself. That header handle is fetched and wrapped each time the
 * control's handle is created, and released again when the handle is destroyed, so the painter
 * lives exactly as long as the native handle.
 */
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Owner-drawn theme-native list view. Subclassed from ListView so the header can be
/// subclassed too and owned by the control.
/// </summary>
public sealed class DarkListView : ListView
{
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_PAINT = 0x000F;
    private const int WM_PRINTCLIENT = 0x0318;
    private const int HDM_GETITEMRECT = 0x1207;

    /// <summary>
    /// Null until a header handle has been obtained, and again after the handle is destroyed; only
    /// OnHandleCreated and OnHandleDestroyed replace it.
    /// </summary>
    private HeaderPainter? _headerPainter;

    public DarkListView()
    {
        View = View.Details;
        FullRowSelect = true;
        HideSelection = false;
        MultiSelect = false;
        BorderStyle = BorderStyle.None;
        BackColor = Color.FromArgb(9, 15, 20);
        ForeColor = Theme.Text;
        Font = new Font(Theme.Family, 8.5f);
        HeaderStyle = ColumnHeaderStyle.Clickable;

        // Required so OnDrawColumnHeader/OnDrawSubItem fire at all.
        OwnerDraw = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Applies the named visual style to the list view; any exception from here on is
            // swallowed by the catch below, leaving the stock header.
            SetWindowTheme(Handle, "DarkMode_Explorer", null);
            // The handle returned by this message is treated as the header window; zero means
            // none, and no painter is created.
            var header = SendMessage(Handle, 0x101F, IntPtr.Zero, IntPtr.Zero);
            if (header != IntPtr.Zero)
            {
                // Release any header left behind by a destroy/recreate cycle first.
                _headerPainter?.Release();
                _headerPainter = new HeaderPainter(this, header);
            }
        }
        catch
        {
            // Theme APIs unavailable, keep the default header.
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        _headerPainter?.Release();
        _headerPainter = null;
        base.OnHandleDestroyed(e);
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        using var bg = new SolidBrush(Color.FromArgb(18, 18, 22));
        e.Graphics.FillRectangle(bg, e.Bounds);
        TextRenderer.DrawText(
            e.Graphics,
            e.Header?.Text ?? string.Empty,
            new Font(Theme.Family, 8f, FontStyle.Bold),
            e.Bounds,
            Theme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        // Selected rows take one colour; the rest alternate by index, so row 0 (even) matches the
        // control's BackColor and row 1 gets the slightly lighter shade.
        using (var bg = new SolidBrush(e.Item.Selected
            ? Color.FromArgb(35, 51, 61)
            : (e.ItemIndex % 2 == 0 ? Color.FromArgb(9, 15, 20) : Color.FromArgb(12, 19, 25))))
        {
            e.Graphics.FillRectangle(bg, e.Bounds);
        }

        // Text is inset 4 px on the left and 2 px on the right; for a cell 3 px wide the width
        // would be -3, so it is clamped to 0.
        var rect = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 6), e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics,
            e.SubItem?.Text ?? string.Empty,
            e.Item.Font,
            rect,
            e.Item.ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Mirrors the Win32 PAINTSTRUCT that BeginPaint fills in; the bool fields marshal as 4-byte
    /// BOOLs and the reserved array is fixed at 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PaintStruct
    {
        public IntPtr Hdc;
        public bool Erase;
        public Rect Paint;
        public bool Restore;
        public bool IncUpdate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref Rect lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr BeginPaint(IntPtr hWnd, out PaintStruct ps);

    [DllImport("user32.dll")]
    private static extern bool EndPaint(IntPtr hWnd, ref PaintStruct ps);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out Rect r);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string subApp, string? subIdList);

    /// <summary>
    /// Win32 RECT stores right and bottom edges, not width and height, so sizes are computed as
    /// Right - Left and Bottom - Top.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// NativeWindow that subclasses the list view's header control and paints it in the dark theme.
    /// </summary>
    private sealed class HeaderPainter : NativeWindow
    {
        private readonly ListView _owner;
        private readonly Font _font = new(Theme.Family, 8f, FontStyle.Bold);

        public HeaderPainter(ListView owner, IntPtr header)
        {
            _owner = owner;
            AssignHandle(header);
        }

        protected override void WndProc(ref Message m)
        {
            // Background is painted together with the header in WM_PAINT.
            if (m.Msg == WM_ERASEBKGND)
            {
                // Returning non-zero tells Windows the background is already erased, so no
                // separate erase pass flashes before WM_PAINT draws everything.
                m.Result = (IntPtr)1;
                return;
            }

            if (m.Msg == WM_PAINT)
            {
                // BeginPaint and EndPaint must be paired to validate the update region; the empty
                // catch keeps a drawing failure from escaping, and the finally makes EndPaint run
                // either way.
                var hdc = BeginPaint(Handle, out var ps);
                try
                {
                    using var g = Graphics.FromHdc(hdc);
                    Draw(g);
                }
                catch
                {
                }
                finally
                {
                    EndPaint(Handle, ref ps);
                }

                m.Result = IntPtr.Zero;
                return;
            }

            // Fallback for hosts that print the header into a supplied device context.
            if (m.Msg == WM_PRINTCLIENT && m.WParam != IntPtr.Zero)
            {
                try
                {
                    // Here the device context arrives in WParam and belongs to the caller, so no
                    // BeginPaint/EndPaint pair is used.
                    using var g = Graphics.FromHdc(m.WParam);
                    Draw(g);
                }
                catch
                {
                }
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }

        private void Draw(Graphics g)
        {
            GetClientRect(Handle, out var client);
            using (var bg = new SolidBrush(Color.FromArgb(18, 18, 22)))
                g.FillRectangle(bg, 0, 0, client.Right, client.Bottom);
            using var sep = new Pen(Color.FromArgb(48, 48, 56));
            for (int i = 0; i < _owner.Columns.Count; i++)
            {
                var r = default(Rect);
                // The rectangle comes from the header's own layout rather than from the ListView
                // column widths.
                SendMessage(Handle, HDM_GETITEMRECT, (IntPtr)i, ref r);
                var rect = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                TextRenderer.DrawText(
                    g,
                    _owner.Columns[i].Text,
                    _font,
                    new Rectangle(rect.X + 6, rect.Y, Math.Max(0, rect.Width - 8), rect.Height),
                    Theme.TextMuted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                // For a column spanning 0 to 100 in a 24 px header, the text box is x 6, width 92,
                // and the separator runs at x 99 from y 4 to 19. Math.Max keeps the line from
                // inverting in very short headers.
                g.DrawLine(sep, rect.Right - 1, 4, rect.Right - 1, Math.Max(4, rect.Height - 5));
            }

            g.DrawLine(sep, 0, client.Bottom - 1, client.Right, client.Bottom - 1);
        }

        protected override void OnHandleChange()
        {
            // nothing, this window never reassigns its handle
        }

        /// <summary>
        /// Checks the handle before releasing and swallows errors from ReleaseHandle, so the font
        /// is disposed either way.
        /// </summary>
        public void Release()
        {
            try
            {
                if (Handle != IntPtr.Zero) ReleaseHandle();
            }
            catch
            {
            }

            _font.Dispose();
        }
    }
}
