/*
 * One row in the restore point list: the point's description in bold, a line with its display
 * date, age and type, and a Restaurar button docked to the right. Clicking the button only raises
 * RestoreRequested with the row as sender. The handler reads Point and does the work, and it can
 * set Busy to lock the button meanwhile.
 */
using ObvoTor.SuperPack.Core.Restore;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Uma linha da lista de pontos de restauração: nome, quando foi criado e o botão Restaurar.</summary>
public sealed class RestoreRow : Panel
{
    private readonly ModernButton _restore;

    public RestorePoint Point { get; }

    /// <summary>Data como a lista mostra ("Hoje, 14:05").</summary>
    public string DateText { get; }

    public event EventHandler? RestoreRequested;

    /// <summary>
    /// Write-only; true disables the Restaurar button.
    /// </summary>
    public bool Busy { set => _restore.Enabled = !value; }

    public RestoreRow(RestorePoint point, DateTime now)
    {
        Point = point;
        // Computed once with the now passed in, so the text does not change as time passes.
        DateText = RestorePointService.DisplayDate(point.CreatedLocal, now);
        Height = 64;
        Margin = new Padding(0, 0, 0, 8);
        BackColor = Theme.Surface;

        _restore = new ModernButton
        {
            Text = "Restaurar", Radius = 10, Dock = DockStyle.Right, Width = 130, Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold), FillColor = Theme.SurfaceHover,
            HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border, ForeColor = Theme.Accent,
        };
        _restore.Click += (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty);

        Controls.Add(new Label
        {
            Text = DateText + "  ·  " + RestorePointService.Age(point.CreatedLocal, now) + "  ·  " + point.TypeName,
            Location = new Point(16, 36), AutoSize = true, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f),
        });
        // Empty descriptions show a placeholder, and points created by SuperPack are shown in the
        // accent color.
        Controls.Add(new Label
        {
            Text = point.Description.Length > 0 ? point.Description : "(sem nome)",
            Location = new Point(16, 12), AutoSize = true, ForeColor = point.FromSuperPack ? Theme.Accent : Theme.Text,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
        });
        Controls.Add(_restore);
    }
}
