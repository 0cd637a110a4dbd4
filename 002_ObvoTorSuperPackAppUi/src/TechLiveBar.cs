/*
 * Shows live CPU, memory and GPU readings as three side-by-side blocks. Setting Summary swaps in
 * the new readings and repaints; a null value is replaced by an empty summary. Blocks turns the
 * summary into titled label/value strings, and OnPaint lays these out in width proportions of
 * 5:3:6, colouring hot temperatures.
 */
using System.Globalization;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// The Live bar: temperature, voltage, power, load and clock of the CPU,
/// memory and GPU.
/// </summary>
public sealed class TechLiveBar : DashControl
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Never null: the Summary setter replaces null with an empty summary.
    /// </summary>
    private TechSummary _sum = new();

    public TechLiveBar() => Height = 96;

    public TechSummary Summary
    {
        get => _sum;
        set { _sum = value ?? new TechSummary(); Invalidate(); }
    }

    /// <summary>The three blocks as (title, (label, value) readings).</summary>
    public IReadOnlyList<(string Title, (string Label, string Value)[] Items)> Blocks()
    {
        // A missing reading becomes an en dash. Others are formatted with pt-BR decimals plus the
        // unit, so 65.4 with "0.0" gives "65,4 °C".
        static string V(double? v, string f, string unit) =>
            v is null ? "–" : v.Value.ToString(f, Br) + " " + unit;

        TechSummary s = _sum;
        return new[]
        {
            ("CPU" + (s.CpuName.Length > 0 ? ": " + s.CpuName : ""),
                new[] { ("Temp.", V(s.CpuTemp, "0.0", "°C")),
                        ("Tensão", V(s.CpuVolt, "0.00", "V")),
                        ("Potência", V(s.CpuPower, "0.0", "W")),
                        ("Uso", V(s.CpuLoad, "0.0", "%")),
                        ("Clock", V(s.CpuClock, "0", "MHz")) }),
            ("Memória",
                new[] { ("Temp.", V(s.RamTemp, "0.0", "°C")),
                        ("Uso", V(s.RamLoad, "0.0", "%")),
                        ("Em uso", V(s.RamUsedMb, "0", "MB")) }),
            ("GPU" + (s.GpuName.Length > 0 ? ": " + s.GpuName : ""),
                new[] { ("Temp.", V(s.GpuTemp, "0.0", "°C")),
                        ("Tensão", V(s.GpuVolt, "0.000", "V")),
                        ("Potência", V(s.GpuPower, "0.0", "W")),
                        ("Uso", V(s.GpuLoad, "0.0", "%")),
                        ("Clock", V(s.GpuClock, "0", "MHz")),
                        ("VRAM", V(s.GpuMemoryMb, "0", "MB")) }),
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);

        IReadOnlyList<(string Title, (string Label, string Value)[] Items)> blocks = Blocks();
        float gap = P(10f);
        // Three blocks leave two gaps. At width 1000 with a 10 px gap, 980 px is shared out 5:3:6,
        // giving 350, 210 and 420 px.
        float total = Width - gap * (blocks.Count - 1);
        // These shares are indexed by block position, so they must stay in the same order and
        // number as the array returned by Blocks.
        float[] share = { 5f, 3f, 6f };
        float parts = share.Sum();
        float x = 0f;

        using Font titleFont = F(9.5f, FontStyle.Bold);
        using Font valueFont = F(11f, FontStyle.Bold);
        using Font labelFont = F(8f);

        for (int i = 0; i < blocks.Count; i++)
        {
            float w = total * share[i] / parts;
            // The half-pixel inset and 1 px shrink keep the 1 px border on whole pixels inside the
            // block.
            RectangleF block = new(x + 0.5f, 0.5f, w - 1f, Height - 1f);
            using (var path = Ui.UiDrawing.RoundedPath(block, P(12f)))
            {
                using Brush fill = Ui.UiDrawing.CardBrush(path);
                g.FillPath(fill, path);
                using var pen = new Pen(Theme.Border);
                g.DrawPath(pen, path);
            }

            Text(g, blocks[i].Title, titleFont, Theme.Text,
                new RectangleF(x + P(14f), P(10f), w - P(28f), P(20f)), h: StringAlignment.Center);

            (string Label, string Value)[] items = blocks[i].Items;
            // Each reading gets an equal cell across the block, after 14 px margins on each side.
            float cell = (w - P(28f)) / items.Length;
            for (int k = 0; k < items.Length; k++)
            {
                float cx = x + P(14f) + cell * k;
                string value = items[k].Value;
                // The temperature colour is recovered by parsing the number back out of the
                // formatted text with pt-BR rules, so "92,5 °C" parses to 92.5 and is drawn red.
                Color valueColor = Theme.Text;

                // A hot reading is the one worth reading, so it turns amber from 80 °C, red from 90 °C.
                if (items[k].Label == "Temp." && value != "–" &&
                    double.TryParse(value.Split(' ')[0], NumberStyles.Float, Br, out double hot))
                    valueColor = hot >= 90 ? Theme.StatusDanger : hot >= 80 ? Theme.StatusWarning : Theme.Text;

                // A missing reading shows its dash in the muted colour, whatever the label.
                Text(g, value, valueFont, value == "–" ? Theme.TextMuted : valueColor,
                    new RectangleF(cx, P(36f), cell, P(26f)), h: StringAlignment.Center);
                Text(g, items[k].Label, labelFont, Theme.TextMuted,
                    new RectangleF(cx, P(64f), cell, P(18f)), h: StringAlignment.Center);
            }
            // The next block starts after this block's width plus one gap.
            x += w + gap;
        }
    }
}
