/*
 * Placeholder page that fills its host and shows the given title in upper case above a muted
 * notice that the screen is still being built.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class ComingSoonPage : UserControl
{
    public string Title { get; }

    public ComingSoonPage(string title)
    {
        Title = title;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        // Both labels dock to the top, and the one added later is laid out above the earlier one,
        // so the title added second appears above this notice.
        Controls.Add(new Label
        {
            Text = "Em construção. Vamos definir juntos como esta tela funciona.",
            Dock = DockStyle.Top,
            Height = 32,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody,
        });

        Controls.Add(new Label
        {
            Text = title.ToUpperInvariant(),
            Dock = DockStyle.Top,
            Height = 44,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle,
        });
    }
}
