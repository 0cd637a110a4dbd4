/*
 * Shows a long text read-only in a resizable window: a borderless multiline text box fills a
 * padded panel, and a bottom bar keeps a close button at its right edge. The button's OK result
 * closes the modal form, and it also serves as the accept and cancel button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui.Dialogs;

/// <summary>Janela de leitura para um texto longo, só para ler.</summary>
public sealed class TextViewDialog : Form
{
    public TextViewDialog(string title, string text)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 520);
        MinimumSize = new Size(520, 360);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.FontBody;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Icon = AppResources.LoadIcon();

        // Line endings are first collapsed to LF and then all expanded to CRLF, which the
        // multiline box needs to break lines; "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubling
        // the existing CR.
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10), Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            TabStop = false,
        };
        // Puts the caret at the start with nothing selected.
        box.Select(0, 0);

        var scroll = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Theme.Surface };
        scroll.Controls.Add(box);

        var close = new ModernButton
        {
            Text = "Fechar", Radius = 10, Size = new Size(120, 40),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent, Font = new Font(Theme.Family, 9, FontStyle.Bold),
            DialogResult = DialogResult.OK, Cursor = Cursors.Hand,
        };
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Theme.Background };
        bar.Controls.Add(close);
        // Pins the button 16 px from the bar's right edge; it reruns on each resize because the
        // docked bar's width follows the window.
        void Place() => close.Location = new Point(bar.Width - close.Width - 16, 12);
        Place();
        bar.Resize += (_, _) => Place();

        // The bar is added last and so docks first, leaving the fill panel only the space above
        // it.
        Controls.Add(scroll);
        Controls.Add(bar);
        AcceptButton = close;
        CancelButton = close;
    }
}
