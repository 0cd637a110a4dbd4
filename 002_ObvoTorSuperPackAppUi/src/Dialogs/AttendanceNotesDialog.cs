/*
 * Opens a fixed-size modal form with a multiline box for the technician's account of the visit. It
 * returns the edited text, or null when the text is not confirmed with Salvar. When TestAnswer is
 * set, it answers instead and no window opens. Line endings are turned into CRLF for display and
 * back into LF, trimmed, on return.
 */
namespace ObvoTor.SuperPack.App.Ui.Dialogs;

/// <summary>
/// Diálogo do relato do técnico sobre o atendimento, no visual do app.
/// </summary>
public static class AttendanceNotesDialog
{
    /// <summary>Entrada automatizada para testes: (título, atual) → resposta sem abrir janela.</summary>
    public static Func<string, string, string?>? TestAnswer;

    /// <summary>Retorna o texto editado, ou null se o técnico cancelou.</summary>
    public static string? Edit(IWin32Window? owner, string title, string current)
    {
        // Tests receive the title and the current text, and their answer is returned unchanged.
        if (TestAnswer != null) return TestAnswer(title, current);

        using var dlg = new Form
        {
            Text = title,
            ClientSize = new Size(560, 320),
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
            Text = "O que foi feito neste atendimento (problema, o que você mexeu, o que ficou pendente):",
            Location = new Point(24, 18),
            Size = new Size(512, 40),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f),
        });
        // current must not be null. CRLF is first collapsed to LF so the LF-to-CRLF pass does not
        // double breaks, since the multiline TextBox needs CRLF to show line breaks.
        var box = new TextBox
        {
            Text = current.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Location = new Point(24, 62),
            Size = new Size(512, 180),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            MaxLength = 4000,
            BackColor = Theme.Background,
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font(Theme.Family, 10.5f),
        };
        dlg.Controls.Add(box);
        var save = new ModernButton
        {
            Text = "Salvar",
            Radius = 10,
            Size = new Size(110, 40),
            Location = new Point(426, 260),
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
            Location = new Point(306, 260),
            FillColor = Theme.Surface,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            DialogResult = DialogResult.Cancel,
        };
        dlg.Controls.Add(save);
        dlg.Controls.Add(cancel);
        // No AcceptButton is set, so Enter inserts a new line in the box through AcceptsReturn and
        // only a click on Salvar confirms; Esc or Cancelar gives Cancel.
        dlg.CancelButton = cancel;

        // Closing the window also yields Cancel and so null. Confirming an empty box returns an
        // empty string, not null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text.Replace("\r\n", "\n").Trim() : null;
    }
}
