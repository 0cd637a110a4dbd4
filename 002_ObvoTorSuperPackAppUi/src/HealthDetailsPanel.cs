/*
 * Full-screen overlay that shows a health report's score, its categories and each category's
 * measurements, with items needing attention first. Fill rebuilds one list of section headers and
 * detail rows in display order, and DoLayout stacks that list vertically inside a scrollable
 * panel. Open calls Fill, shows the panel and focuses it. The Close button and the Escape key both
 * raise CloseRequested, and ClosePanel only hides the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Health;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Janela de tudo que compõe a nota: as categorias e, dentro de cada uma, cada medição,
/// com o que pede atenção primeiro. Abre por cima do conteúdo e fecha com o botão Fechar ou o Esc.</summary>
public sealed class HealthDetailsPanel : UserControl
{
    /// <summary>
    /// Left inset for the title, subtitle and rows. It is doubled when computing available widths.
    /// </summary>
    const int Margin = 28;

    readonly Panel _scroll = new() { AutoScroll = true, BackColor = Theme.Background };
    readonly Label _title, _sub;
    readonly ModernButton _close;
    /// <summary>
    /// Headers and detail rows in the order they are shown. DoLayout depends on this order, and
    /// Fill disposes these controls before rebuilding.
    /// </summary>
    readonly List<Control> _rows = new();
    HealthReport? _report;

    /// <summary>Barra de rolagem no tema escuro.</summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(nint hWnd, string subApp, string subIdList);

    public event Action? CloseRequested;
    /// <summary>Abrir o componente de uma medição destacada.</summary>
    public event Action<string>? Navigate;

    public ModernButton CloseButton => _close;
    public string SubText => _sub.Text;
    /// <summary>
    /// Rows and Sections each build a new filtered list on every call.
    /// </summary>
    public IReadOnlyList<HealthDetailRow> Rows => _rows.OfType<HealthDetailRow>().ToList();
    public IReadOnlyList<HealthSectionHeader> Sections => _rows.OfType<HealthSectionHeader>().ToList();

    public HealthDetailsPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Background;
        Visible = false;

        _title = new Label { Text = "Tudo que compõe a nota", AutoSize = true, ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 17f, FontStyle.Bold), BackColor = Theme.Background };
        _sub = new Label { AutoSize = false, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5f),
            BackColor = Theme.Background, Height = 40 };
        _close = new ModernButton { Text = "Fechar", Name = "health-close", Radius = 10,
            Size = new Size(110, 38), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border,
            ForeColor = Theme.Text, BackColor = Theme.Background };
        _close.Click += (_, _) => CloseRequested?.Invoke();

        Controls.Add(_scroll);
        Controls.AddRange(new Control[] { _title, _sub, _close });
        // If the theming call fails, the exception is swallowed and the scroll bar keeps its
        // default look.
        _scroll.HandleCreated += (_, _) => { try { SetWindowTheme(_scroll.Handle, "DarkMode_Explorer", null); } catch { } };
        Resize += (_, _) => DoLayout();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is handled only while the panel is visible. Returning true stops the key from
        // reaching other handlers.
        if (keyData == Keys.Escape && Visible) { CloseRequested?.Invoke(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Monta a conta: o cabeçalho de cada categoria e, dentro dela, as medições, as que
    /// falharam primeiro e na ordem dos pontos perdidos.</summary>
    public void Fill(HealthReport r)
    {
        _report = r;
        // Old controls are removed and disposed so that repeated fills don't pile up controls.
        foreach (var c in _rows) { _scroll.Controls.Remove(c); c.Dispose(); }
        _rows.Clear();

        // An item is an alert only if it is not Ok and has data. For example, 3 Ok and 1 alert
        // give "Nota 80 de 100. 3 itens estão certos, 1 falta resolver. Cada…".
        var alerts = r.Items.Count(i => !i.Ok && !i.NoData);
        var oks = r.Items.Count(i => i.Ok);
        var blanks = r.Items.Count(i => i.NoData);
        _sub.Text = $"Nota {r.Score} de 100. {oks} {(oks == 1 ? "item está certo" : "itens estão certos")}"
            + (alerts > 0 ? $", {alerts} {(alerts == 1 ? "falta resolver" : "faltam resolver")}" : "")
            + (blanks > 0 ? $" e {blanks} {(blanks == 1 ? "parte ainda não foi medida" : "partes ainda não foram medidas")}" : "")
            + ". Cada categoria vale uma parte da nota; resolver um item devolve os pontos dele.";

        foreach (var a in r.Areas)
        {
            var head = new HealthSectionHeader(a);
            _rows.Add(head);
            _scroll.Controls.Add(head);

            // Sorting by the Ok flag puts failed items first, because false sorts before true.
            // Within each group, larger losses come first.
            foreach (var it in r.Items.Where(i => i.Area == a.Area)
                         .OrderBy(i => i.Ok).ThenByDescending(i => i.Loss))
            {
                var row = new HealthDetailRow(it);
                // Only rows that report an action react to clicks. Each click handler captures its
                // own item's Target.
                if (row.HasAction)
                {
                    row.Click += (_, _) => Navigate?.Invoke(it.Target);
                }
                _rows.Add(row);
                _scroll.Controls.Add(row);
            }
        }
        DoLayout();
    }

    void DoLayout()
    {
        // Skips layout while the control has no width yet.
        if (Width <= 0) return;
        _title.Location = new Point(Margin, 24);
        _close.Location = new Point(Width - Margin - _close.Width, 22);
        _sub.SetBounds(Margin, 62, Math.Max(200, Width - Margin * 2 - 8), 40);
        _scroll.SetBounds(0, 108, Width, Math.Max(0, Height - 108));

        // Rows are capped at 1000 px wide and leave room for the scroll bar. With a width of 800
        // and a 17-pixel bar, the rows are 800-56-17=727 px wide.
        var contentWidth = Math.Min(Width - Margin * 2 - SystemInformation.VerticalScrollBarWidth, 1000);
        var y = 4;
        foreach (var c in _rows)
        {
            // Adds a 14 px gap before every header except the first, while y is still 4.
            if (c is HealthSectionHeader) y += y > 4 ? 14 : 0;
            // AutoScrollPosition.Y is zero or negative. Adding it places each row correctly when
            // the panel is already scrolled.
            c.SetBounds(Margin, y + _scroll.AutoScrollPosition.Y, contentWidth, c.Height);
            y += c.Height + 6;
        }
        // This height sets the scroll range, with 20 px of padding below the last row.
        _scroll.AutoScrollMinSize = new Size(0, y + 20);
    }

    public void Open(HealthReport r)
    {
        Fill(r);
        Visible = true;
        BringToFront();
        DoLayout();
        Focus();
    }

    /// <summary>
    /// Hiding keeps the rows in place until the next Fill.
    /// </summary>
    public void ClosePanel() => Visible = false;
}
