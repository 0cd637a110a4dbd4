/*
 * A scrolling panel that lays out a top row of chips, an optional action button and a search box,
 * then a counter or empty-state label, then a grid of cards that can be split under group headers.
 * All child controls sit on an inner canvas panel, and Relayout sizes that canvas to the content
 * height so the outer panel's AutoScroll can scroll over it. SetItems replaces the cards and
 * headers and then calls Relayout, and Resize also triggers Relayout. Callers listen to
 * SearchChanged, which fires on each keystroke, and read Filter to decide what to pass back into
 * SetItems.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Layout no estilo da plataforma: busca + chips + grade de cards, com cabeçalhos
/// opcionais por grupo.
/// </summary>
public sealed class ItemListView : Panel
{
    /// <summary>
    /// Left and right inset for all content; it is also the vertical step between the counter row
    /// and the grid.
    /// </summary>
    private const int Margin = 32;
    /// <summary>
    /// Spacing between cards in both directions; it is also the height of each group header.
    /// </summary>
    private const int Gap = 20;
    public int CardHeight { get; set; } = 250;

    private readonly RoundedPanel _searchBox;
    private readonly Panel _canvas = new();
    private readonly List<Chip> _chips = [];
    private readonly TextBox _search = new();
    private readonly Label _counter;
    private readonly Label _empty;
    private readonly List<ItemCard> _cards = [];
    /// <summary>
    /// Parallel to _cards: _groups[i] is the group of _cards[i]. SetItems fills both lists together
    /// so Relayout can pair them by index.
    /// </summary>
    private readonly List<string> _groups = [];
    /// <summary>
    /// Each header stores its group key in Tag, and Relayout uses that key to find the header for a
    /// group.
    /// </summary>
    private readonly List<Label> _headers = [];
    private readonly ToolTip _tip = new() { AutoPopDelay = 30000, InitialDelay = 450, ReshowDelay = 150 };
    private readonly Font _headFont = new(Theme.Family, 8.5f, FontStyle.Bold);
    private ModernButton? _action;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    public event EventHandler? SearchChanged;

    public ItemListView(string searchPlaceholder)
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Theme.Background;
        Visible = false;
        // Scrollbar no tema ESCURO.
        HandleCreated += (_, _) =>
        {
            // If theming the scrollbar throws, the error is ignored and the scrollbar keeps its
            // default look.
            try { SetWindowTheme(Handle, "DarkMode_Explorer", null); } catch { }
        };

        _canvas.BackColor = Theme.Background;
        Controls.Add(_canvas);

        _search.BorderStyle = BorderStyle.None;
        _search.BackColor = Theme.Surface;
        _search.ForeColor = Theme.Text;
        _search.Font = new Font(Theme.Family, 9.5f);
        _search.PlaceholderText = searchPlaceholder;
        _search.Dock = DockStyle.Fill;
        _search.Name = "list-search";
        _search.TextChanged += (_, _) => SearchChanged?.Invoke(this, EventArgs.Empty);
        _searchBox = new RoundedPanel { Radius = 10, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Size = new Size(210, 34), Padding = new Padding(12, 8, 10, 4) };
        _searchBox.Controls.Add(_search);
        _canvas.Controls.Add(_searchBox);

        _counter = new Label { AutoSize = false, Height = 22, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold), BackColor = Theme.Background,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        _empty = new Label { AutoSize = false, Height = 26, ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 10f), BackColor = Theme.Background,
            TextAlign = ContentAlignment.MiddleLeft, Visible = false };
        _canvas.Controls.Add(_counter);
        _canvas.Controls.Add(_empty);

        Resize += (_, _) => Relayout();
    }

    public IReadOnlyList<ItemCard> Cards => _cards;
    public IReadOnlyList<Chip> Chips => _chips;
    public TextBox Search => _search;

    /// <summary>Texto da contagem, neutro (ex.: com "/página").</summary>
    public string CounterText
    {
        get => _counter.Text;
        set { _counter.Text = value; _counter.ForeColor = Theme.TextMuted; }
    }

    /// <summary>Contagem em amarelo, indicando carência na subscription.</summary>
    public void Warn(string text)
    {
        _counter.Text = text;
        _counter.ForeColor = Theme.StatusWarning;
    }
    public string EmptyText { get => _empty.Text; set => _empty.Text = value; }
    /// <summary>Acao fixada ao lado da busca, sempre visivel (ex.: "Atualizar selecionados").</summary>
    public ModernButton? ActionButton => _action;
    public string Filter => _search.Text.Trim();

    public Chip AddChip(string text, Action onClick)
    {
        var chip = new Chip(text) { Name = "chip-" + text };
        chip.Click += (_, _) => onClick();
        _chips.Add(chip);
        _canvas.Controls.Add(chip);
        return chip;
    }

    /// <summary>Botao de acao fixo no topo, a esquerda da busca.</summary>
    public ModernButton SetAction(string text, int width, string name, Action onClick)
    {
        // Calling SetAction again disposes the previous button, so only one action button is kept
        // at a time.
        _action?.Dispose();
        _action = new ModernButton
        {
            Text = text, Name = name, Radius = 10, Size = new Size(width, 34),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Background, HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border, ForeColor = Theme.Accent, BackColor = Theme.Background
        };
        _action.Click += (_, _) => onClick();
        _canvas.Controls.Add(_action);
        return _action;
    }

    /// <summary>Troca os itens da grade. Grupo "" = grade direta (sem cabeçalho).</summary>
    public void SetItems(IReadOnlyList<(ItemCard Card, string Group)> items)
    {
        // The view takes ownership of cards passed to SetItems. Old cards are removed from the
        // tooltip, taken off the canvas and disposed before the new list is added.
        foreach (var c in _cards)
        {
            _tip.SetToolTip(c, null);
            _canvas.Controls.Remove(c);
            c.Dispose();
        }
        foreach (var h in _headers) { _canvas.Controls.Remove(h); h.Dispose(); }
        _cards.Clear();
        _groups.Clear();
        _headers.Clear();

        // Creates one header per distinct non-empty group, in order of first appearance. Items in
        // the "" group get no header.
        foreach (var g in items.Select(i => i.Group).Where(g => g.Length > 0).Distinct())
        {
            _headers.Add(new Label
            {
                Text = g.ToUpperInvariant(), Tag = g, AutoSize = false, Height = Gap,
                ForeColor = Theme.TextMuted, Font = _headFont,
                BackColor = Theme.Background, TextAlign = ContentAlignment.BottomLeft
            });
        }
        foreach (var (card, group) in items)
        {
            _cards.Add(card);
            _groups.Add(group);
            _canvas.Controls.Add(card);
            _tip.SetToolTip(card, card.FullText);
        }
        // Headers are added after the cards, so they come later in the canvas's control order.
        foreach (var h in _headers) _canvas.Controls.Add(h);
        _empty.Visible = _cards.Count == 0;
        Relayout();
    }

    public void Relayout()
    {
        // Layout is skipped only when there is no handle and no width. Either one alone is enough
        // to proceed.
        if (!IsHandleCreated && ClientSize.Width <= 0) return;
        // Saves the current scroll offset so it can be restored after the canvas is resized.
        var scroll = -AutoScrollPosition.Y;
        // Layout is never computed narrower than 800px. Below that width the canvas is wider than
        // the view.
        var cw = Math.Max(ClientSize.Width, 800);
        int y = Gap, x = Margin;

        // The search box is pinned to the right edge, 2px above the first chip row.
        _searchBox.Location = new Point(cw - Margin - _searchBox.Width, y - 2);
        var chipRight = _searchBox.Left - 14;
        if (_action != null)
        {
            _action.Location = new Point(_searchBox.Left - 10 - _action.Width, y - 2);
            chipRight = _action.Left - 14;
        }
        foreach (var chip in _chips)
        {
            // A chip wraps to a new row 36px lower when it would cross chipRight. A chip at the
            // start of a row is always placed, even if it is too wide.
            if (x + chip.Width > chipRight && x > Margin) { x = Margin; y += 36; }
            chip.Location = new Point(x, y);
            x += chip.Width + 8;
        }

        y += 46;
        var innerW = cw - Margin * 2;
        _counter.SetBounds(Margin, y, Math.Max(200, innerW), 22);
        y += Margin;

        // Starts from about 470px per card, then drops columns while cards would be narrower than
        // 330px. Example: cw=1000 gives innerW=936, and ceil(956/490)=2 columns, each
        // (936-20)/2=458px wide.
        var cols = Math.Max(1, (int)Math.Ceiling((innerW + Gap) / (470.0 + Gap)));
        while (cols > 1 && (innerW - Gap * (cols - 1)) / cols < 330) cols--;
        var cardW = (innerW - Gap * (cols - 1)) / cols;

        if (_cards.Count == 0)
        {
            _empty.SetBounds(Margin, y, Math.Max(200, innerW), 26);
            y += 36;
        }
        // GroupBy keeps groups in order of first appearance. Cards with the same group are
        // gathered together even when they are not adjacent in the input.
        foreach (var grp in _cards.Select((c, i) => (Card: c, Group: _groups[i])).GroupBy(t => t.Group))
        {
            var header = grp.Key.Length > 0
                ? _headers.FirstOrDefault(h => (string)h.Tag! == grp.Key) : null;
            if (header != null)
            {
                // Headers start at x=36, 4px to the right of the card column.
                header.SetBounds(36, y, innerW, Gap);
                y += 30;
            }
            var k = 0;
            foreach (var (card, _) in grp)
            {
                card.SetBounds(Margin + (k % cols) * (cardW + Gap), y + (k / cols) * (CardHeight + Gap), cardW, CardHeight);
                k++;
            }
            // Advances by the number of rows the group used. Example: 5 cards in 2 columns gives
            // (5+1)/2=3 rows, so 3×(250+20)+6=816px.
            y += ((k + cols - 1) / cols) * (CardHeight + Gap) + 6;
        }
        var total = y + 24;
        _canvas.SetBounds(_canvas.Left, _canvas.Top, cw, total);
        ScrollExtent.Set(this, total);
        // The saved offset is re-applied only when the current position differs from it once
        // capped by the new scrollable range. This avoids needless scroll jumps.
        if (scroll > 0)
        {
            var max = Math.Max(0, total - ClientSize.Height);
            if (-AutoScrollPosition.Y != Math.Min(scroll, max))
                AutoScrollPosition = new Point(0, scroll);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the shared header font and the tooltip, which belong to this view.
            _headFont.Dispose();
            _tip.Dispose();
        }
        base.Dispose(disposing);
    }
}
