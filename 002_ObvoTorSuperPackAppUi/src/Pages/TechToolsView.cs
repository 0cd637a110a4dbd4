/*
 * Shows one row per technician tool from TechTools.All, each with a checkbox, a status and an Open
 * button, plus buttons that put or remove the chosen tools' desktop shortcuts through
 * TechToolShortcuts. The _rows and _open dictionaries, keyed by tool Id, are the shared state that
 * every method reads. RefreshView re-reads whether each program is found and whether its shortcut
 * exists, then sets statuses and button states and calls LayoutAll. Put and RemoveSelected write a
 * result notice first and then call RefreshView, so the new statuses and the notice's height are
 * laid out together. The constructor builds every control and ends with that same refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui.Pages;

// Tab that hands a technician the diagnostic tools already on the machine as
// desktop shortcuts (TechToolShortcuts), so the client can use them without the
// SuperPack itself.
public sealed class TechToolsView : UserControl
{
    /// <summary>
    /// These fonts are shared by all instances. LayoutAll measures text with the same fonts the
    /// labels draw with, so the measured heights match what appears on screen.
    /// </summary>
    private static readonly Font HeadFont = new(Theme.Family, 14f, FontStyle.Bold);
    private static readonly Font BodyFont = new(Theme.Family, 9.5f);
    private static readonly Font CapFont = new(Theme.Family, 9.5f, FontStyle.Bold);

    /// <summary>
    /// _rows and _open are filled in the same loop with the same keys. The other methods index both
    /// by tool Id without checking that the key is present.
    /// </summary>
    private readonly Dictionary<string, UtilCheckRow> _rows = new();
    private readonly Dictionary<string, ModernButton> _open = new();
    private readonly RoundedPanel _head;
    private readonly RoundedPanel _card;
    /// <summary>
    /// The 20-second AutoPopDelay gives the user time to read the longer tool descriptions.
    /// </summary>
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 100 };
    private readonly Label _title;
    private readonly Label _desc;
    private readonly Label _notice;
    private readonly ModernButton _put;
    private readonly ModernButton _remove;

    public ModernButton PutButton => _put;
    public ModernButton RemoveButton => _remove;

    /// <summary>
    /// OpenButton, RowOf and TipOf throw KeyNotFoundException for an id that is not in
    /// TechTools.All.
    /// </summary>
    public ModernButton OpenButton(string id) => _open[id];
    public string NoticeText => _notice.Text;
    public UtilCheckRow RowOf(string id) => _rows[id];
    public IReadOnlyCollection<string> ToolIds => _rows.Keys;
    public string TipOf(string id) => _tip.GetToolTip(_rows[id]);
    public int CheckedCount => _rows.Values.Count(r => r.Checked);

    public TechToolsView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        _head = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "tech-tools-head" };
        _title = new Label
        {
            Text = "Ferramentas",
            AutoSize = true,
            ForeColor = Theme.Text,
            Font = HeadFont,
            BackColor = Theme.Surface,
            Location = new Point(24, 16),
        };
        _desc = new Label
        {
            Text = "Abra a ferramenta na hora com o botão Abrir, ou coloque na área de trabalho deste PC o atalho dela: o SOLRITRA Clean (limpeza), os programas de diagnóstico CrystalDiskMark, CPU-Z, HWiNFO, Autoruns e OCCT, e o NVCleanstall (driver da NVIDIA). O atalho fica para todos os usuários, então o cliente usa mesmo sem o SuperPack. O programa vem do pacote do SuperPack: se aparecer como \"não preparado\", abra Otimização e use \"Preparar\".",
            Location = new Point(24, 48),
            Size = new Size(900, 42),
            ForeColor = Theme.TextMuted,
            Font = BodyFont,
            BackColor = Theme.Surface,
        };
        _head.Controls.Add(_title);
        _head.Controls.Add(_desc);
        Controls.Add(_head);

        _card = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Name = "tech-tools-card" };

        // Each tool gets a check row and an Open button on the card. Only LayoutAll positions
        // them, so neither control has a location until the first layout runs.
        foreach (var tool in TechTools.All)
        {
            var row = new UtilCheckRow
            {
                Title = tool.Title,
                Checked = tool.DefaultOn,
                Name = "tech-tools-" + tool.Id,
                BackColor = Theme.Surface,
            };
            // Ticking a row only re-evaluates the Put and Remove buttons. It does not re-read the
            // statuses.
            row.CheckedChanged += (_, _) => UpdateButtons();
            _tip.SetToolTip(row, tool.Description);
            _rows[tool.Id] = row;
            _card.Controls.Add(row);

            var open = new ModernButton
            {
                Text = "Abrir",
                Name = "tech-tools-open-" + tool.Id,
                Radius = 10,
                Size = new Size(84, 30),
                Cursor = Cursors.Hand,
                Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
                FillColor = Theme.ButtonFill,
                HoverColor = Theme.ButtonHover,
                BorderColor = Theme.Border,
                ForeColor = Theme.Text,
            };
            var t = tool;
            // The handler captures t, the tool of this iteration, so each Open button opens its
            // own tool.
            open.Click += (_, _) => OpenTool(t);
            _tip.SetToolTip(open, "Abre " + tool.Title + " agora, sem precisar do atalho na área de trabalho.");
            _open[tool.Id] = open;
            _card.Controls.Add(open);
        }

        _put = new ModernButton
        {
            Text = "Colocar atalhos na área de trabalho",
            Name = "tech-tools-put",
            Radius = 12,
            Size = new Size(320, 44),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent,
        };
        _remove = new ModernButton
        {
            Text = "Remover atalhos",
            Name = "tech-tools-remove",
            Radius = 12,
            Size = new Size(190, 44),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };
        _notice = new Label { ForeColor = Theme.TextMuted, Font = CapFont, BackColor = Theme.Surface, Name = "tech-tools-notice", Text = "" };
        _put.Click += (_, _) => Put();
        _remove.Click += (_, _) => RemoveSelected();
        _card.Controls.Add(_put);
        _card.Controls.Add(_remove);
        _card.Controls.Add(_notice);
        Controls.Add(_card);

        Resize += (_, _) => LayoutAll();
        // Each time the tab becomes visible it re-reads program and shortcut state, so the
        // statuses are current.
        VisibleChanged += (_, _) => { if (Visible) RefreshView(); };

        // This first refresh also performs the first layout.
        RefreshView();
    }

    /// <summary>
    /// Status priority for each tool: if the program is not found, the status is "Não preparado"
    /// and Open is disabled. If the program is found and its shortcut exists, the status is "Atalho
    /// na área de trabalho". Otherwise the status is "Pronto".
    /// </summary>
    public void RefreshView()
    {
        var sc = new TechToolShortcuts();
        foreach (var tool in TechTools.All)
        {
            var row = _rows[tool.Id];
            bool available = TechToolShortcuts.FindProgram(tool).Length > 0;
            _open[tool.Id].Enabled = available;
            if (!available)
            {
                row.SetStatus("Não preparado", Theme.StatusWarning);
            }
            else if (sc.Exists(tool))
            {
                row.SetStatus("Atalho na área de trabalho", Theme.StatusOk);
            }
            else
            {
                row.SetStatus("Pronto", Theme.TextMuted);
            }
        }
        UpdateButtons();
        LayoutAll();
    }

    /// <summary>
    /// Put is enabled when at least one ticked tool's program is found. Remove is enabled when at
    /// least one ticked tool has a shortcut. With nothing ticked, both buttons are disabled.
    /// </summary>
    private void UpdateButtons()
    {
        var sc = new TechToolShortcuts();
        var chosen = TechTools.All.Where(t => _rows[t.Id].Checked).ToList();
        _put.Enabled = chosen.Any(t => TechToolShortcuts.FindProgram(t).Length > 0);
        _remove.Enabled = chosen.Any(t => sc.Exists(t));
    }

    /// <summary>
    /// Put tries Create on every ticked tool, collecting titles on success and the returned reason
    /// on failure. For example, if A succeeds and B fails, the notice reads "Colocados: A. "
    /// followed by B's reason, shown as a warning.
    /// </summary>
    private void Put()
    {
        var sc = new TechToolShortcuts();
        var made = new List<string>();
        var blocked = new List<string>();
        foreach (var t in TechTools.All.Where(t => _rows[t.Id].Checked))
        {
            if (sc.Create(t, out string b))
            {
                made.Add(t.Title);
            }
            else
            {
                blocked.Add(b);
            }
        }
        // Every ticked tool lands in one list or the other, so both lists are empty only when
        // nothing is ticked.
        if (made.Count == 0 && blocked.Count == 0)
        {
            SetNotice("Marque pelo menos uma ferramenta.", warn: true, success: false);
        }
        else if (blocked.Count == 0)
        {
            SetNotice("Pronto! Atalho na área de trabalho: " + string.Join(", ", made) + ".", warn: false, success: true);
        }
        else
        {
            SetNotice((made.Count > 0 ? "Colocados: " + string.Join(", ", made) + ". " : "") + string.Join(" ", blocked), warn: true, success: false);
        }
        // RefreshView updates the row statuses and button states, and its LayoutAll resizes the
        // notice to the text just set.
        RefreshView();
    }

    /// <summary>
    /// This reports its outcome only through the notice, using the reason from Open on failure.
    /// </summary>
    private void OpenTool(TechTool t)
    {
        var sc = new TechToolShortcuts();
        if (sc.Open(t, out string why))
        {
            SetNotice("Abri " + t.Title + ".", warn: false, success: true);
        }
        else
        {
            SetNotice(why, warn: true, success: false);
        }
    }

    private void RemoveSelected()
    {
        var sc = new TechToolShortcuts();
        var gone = new List<string>();
        var blocked = new List<string>();
        // Only ticked tools that already have a shortcut are attempted. A ticked tool with no
        // shortcut counts as neither removed nor blocked.
        foreach (var t in TechTools.All.Where(t => _rows[t.Id].Checked && sc.Exists(t)))
        {
            if (sc.Remove(t, out string b))
            {
                gone.Add(t.Title);
            }
            else
            {
                blocked.Add(b);
            }
        }
        if (gone.Count == 0 && blocked.Count == 0)
        {
            // This message uses the neutral colour because nothing failed.
            SetNotice("Nenhum dos atalhos marcados está na área de trabalho.", warn: false, success: false);
        }
        else if (blocked.Count == 0)
        {
            SetNotice("Atalhos removidos: " + string.Join(", ", gone) + ".", warn: false, success: true);
        }
        else
        {
            SetNotice("Não consegui remover: " + string.Join(" ", blocked), warn: true, success: false);
        }
        RefreshView();
    }

    /// <summary>
    /// Success takes precedence over warn. When neither is set, the notice uses the muted colour.
    /// </summary>
    private void SetNotice(string text, bool warn, bool success)
    {
        _notice.Text = text;
        _notice.ForeColor = success ? Theme.StatusOk : warn ? Theme.StatusWarning : Theme.TextMuted;
    }

    private static int TextHeight(string text, Font f, int width)
    {
        // An empty notice measures 0, which lets LayoutAll collapse its space.
        if (string.IsNullOrEmpty(text)) return 0;
        // A proposed height of 0 with WordBreak wraps the text to the given width and returns the
        // wrapped height. The width has a floor of 100.
        return TextRenderer.MeasureText(text, f, new Size(Math.Max(100, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
    }

    private void LayoutAll()
    {
        // The scrollbar's width is always reserved, and the result has a floor of 600. For
        // example, a client width of 1000 with 64 of horizontal padding and a 17-pixel scrollbar
        // gives 919.
        int width = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 600);
        // AutoScrollPosition is zero or negative, so adding it moves the controls to their
        // scrolled positions.
        var scroll = AutoScrollPosition;
        int left = Padding.Left + scroll.X;
        int top = Padding.Top + scroll.Y;

        _desc.Width = Math.Max(width - 48, 260);
        int dh = TextHeight(_desc.Text, BodyFont, _desc.Width);
        _desc.Height = dh + 2;
        // The header height is the description's top (48), plus its wrapped height, plus an
        // 18-pixel bottom margin.
        int headH = 48 + dh + 18;
        _head.SetBounds(left, top, width, headH);
        top += headH + 12;

        // The tools list, each with its Open button on the right.
        int y = 20;
        foreach (var kv in _rows)
        {
            // This leaves the 48-pixel inner margin and 96 pixels for the Open button (84 wide
            // plus a 12 gap), capped at 620. At width 919 the cap applies: 919 - 144 = 775, so
            // rows are 620 wide and Open sits at x = 656.
            int rowW = Math.Min(width - 48 - 96, 620);
            kv.Value.SetBounds(24, y, rowW, 32);
            _open[kv.Key].Location = new Point(24 + rowW + 12, y + 1);
            // The 36-pixel pitch is the 32-pixel row height plus a 4-pixel gap.
            y += 36;
        }
        y += 12;

        _put.Location = new Point(24, y);
        _remove.Location = new Point(24 + _put.Width + 12, y);
        y += _put.Height + 14;
        int noteH = TextHeight(_notice.Text, CapFont, width - 48);
        _notice.SetBounds(24, y, width - 48, noteH + 2);
        // Spacing below the notice is added only when it has text.
        y += noteH > 0 ? noteH + 10 : 0;

        int cardH = y + 8;
        _card.SetBounds(left, top, width, cardH);
        top += cardH + 12;
        top += Padding.Bottom;
        // Subtracting scroll.Y converts the scrolled top back into the total content height. A
        // width of 0 sets no horizontal scrolling minimum.
        AutoScrollMinSize = new Size(0, top - scroll.Y);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The ToolTip is a component and is not in Controls, so it is disposed here
            // explicitly.
            _tip.Dispose();
        }
        base.Dispose(disposing);
    }
}
