/*
 * Asks for a single line of text in a fixed-size themed modal form and returns it trimmed, or null
 * when it is not confirmed. When TestAnswer is set, it replaces the window.
 */
namespace ObvoTor.SuperPack.App.Ui.Dialogs;

/// <summary>
/// Diálogo de entrada de texto curto no visual do app, com botões ModernButton.
/// </summary>
public static class PromptDialog
{
    /// <summary>
    /// This test hook is called with the title and the initial value; the prompt text is not
    /// passed.
    /// </summary>
    public static Func<string, string, string?>? TestAnswer;

    public static string? Ask(IWin32Window? owner, string title, string text, string initial)
    {
        if (TestAnswer != null) return TestAnswer(title, initial);

        using var dlg = new Form
        {
            Text = title,
            ClientSize = new Size(520, 190),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.FontBody,
            Icon = AppResources.LoadIcon(),
        };
        dlg.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(24, 20),
            Size = new Size(472, 40),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f),
        });
        // The box is single-line, and input is limited to 80 characters.
        var box = new TextBox
        {
            Text = initial,
            Location = new Point(24, 70),
            Width = 472,
            MaxLength = 80,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font(Theme.Family, 10.5f),
        };
        dlg.Controls.Add(box);
        var ok = new ModernButton
        {
            Text = "Salvar",
            Radius = 10,
            Size = new Size(110, 40),
            Location = new Point(386, 128),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            DialogResult = DialogResult.OK,
        };
        var cancel = new ModernButton
        {
            Text = "Cancelar",
            Radius = 10,
            Size = new Size(110, 40),
            Location = new Point(266, 128),
            FillColor = Theme.Surface,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            DialogResult = DialogResult.Cancel,
        };
        dlg.Controls.Add(ok);
        dlg.Controls.Add(cancel);
        // Enter confirms with Salvar, and Esc cancels.
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // The initial value starts selected, so typing replaces it.
        box.SelectAll();

        // A confirmed but blank entry returns an empty string, while closing the window returns
        // null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
