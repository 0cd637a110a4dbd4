using System.Drawing;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Página ainda não migrada — mostra o título e ocupa o espaço da página futura.</summary>
public sealed class PlaceholderPage : UserControl
{
    public PlaceholderPage(string title)
    {
        BackColor = Theme.Background;
        Padding = new Padding(32);
        var header = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 48,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle
        };
        var note = new Label
        {
            Text = "Página em migração — ver src/ARQUITETURA.md, seção 2.",
            Dock = DockStyle.Top,
            Height = 28,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody
        };
        // Top-docked controls are laid out in reverse of the order they were added, so adding the
        // header last puts it above the note.
        Controls.Add(note);
        Controls.Add(header);
    }
}
