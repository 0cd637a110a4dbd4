/*
 * Shows total, truly free and standby RAM read from an IMemoryCleaner, and lets the user empty the
 * standby list. ReadNow fills the three value labels. Purge asks the cleaner to empty the list,
 * shows the outcome in the status line, then calls ReadNow so the figures show the state after the
 * purge. Both methods swallow exceptions from the cleaner, so a failing read or purge ends in
 * placeholder text or a warning and does not break the page.
 */
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// "ISLC — Memória": quanto da RAM o Windows guarda como memória em espera (standby) e o botão que
/// esvazia essa lista, como o Intelligent Standby List Cleaner, sem fechar nenhum programa.
/// </summary>
public sealed class StandbyMemoryPage : UserControl
{
    private readonly IMemoryCleaner _memory;
    private readonly Label _total, _free, _standby, _status;
    private readonly ModernButton _purge;

    public StandbyMemoryPage(IMemoryCleaner? memory = null)
    {
        // A null argument uses RealMemoryCleaner; passing another IMemoryCleaner swaps the source
        // of both readings and purges.
        _memory = memory ?? new RealMemoryCleaner();
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);
        Label Line(string text, Font font, Color color, int h) => new()
        {
            Text = text, Dock = DockStyle.Top, Height = h, ForeColor = color, Font = font, BackColor = Theme.Background,
        };
        var value = new Font(Theme.Family, 13f, FontStyle.Bold);
        _total = Line("", value, Theme.Text, 34);
        _free = Line("", value, Theme.Text, 34);
        _standby = Line("", value, Theme.Accent, 34);
        _status = Line("", Theme.FontBody, Theme.TextMuted, 30);
        _purge = new ModernButton
        {
            Text = "Esvaziar a memória em espera", Size = new Size(260, 40),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, ForeColor = Theme.OnAccent, BorderColor = Theme.Accent,
            Font = Theme.FontStrong, Cursor = Cursors.Hand,
        };
        _purge.Click += (_, _) => Purge();
        var refresh = new ModernButton
        {
            Text = "Atualizar", Size = new Size(140, 40), FillColor = Theme.Surface, ForeColor = Theme.Text,
            Font = Theme.FontStrong, Cursor = Cursors.Hand,
        };
        refresh.Click += (_, _) => ReadNow();
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Background };
        row.Controls.AddRange([_purge, refresh]);
        // Dock Top empilha do último para o primeiro: a ordem de adição é a inversa da tela.
        Controls.AddRange([_status, row, Line("", Theme.FontBody, Theme.TextMuted, 12), _standby, _free, _total,
            Line("A memória em espera é o cache que o Windows guarda de arquivos já lidos. Esvaziá-la devolve RAM livre na hora, sem fechar nada; o Modo de Jogo faz isso sozinho quando a RAM livre acaba.", Theme.FontBody, Theme.TextMuted, 48),
            Line("ISLC — MEMÓRIA EM ESPERA", Theme.FontTitle, Theme.Text, 44)]);
        // Filled once here so the labels are not empty on first display; after that, values change
        // only through the Atualizar button or a purge.
        ReadNow();
    }

    public string StatusText => _status.Text;

    /// <summary>
    /// Divides by 2^30, so 8589934592 bytes gives "8,0 GB", with a comma because the pt-BR culture
    /// is fixed rather than taken from the machine.
    /// </summary>
    private static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " GB";

    public void ReadNow()
    {
        MemoryState m;
        try { m = _memory.Read(); } catch { m = default; }
        // A TotalBytes above zero marks a usable reading; otherwise all three lines show
        // placeholders instead of figures, which also covers the default state used after a failed
        // Read.
        _total.Text = "RAM total: " + (m.TotalBytes > 0 ? Gb(m.TotalBytes) : "não informada");
        _free.Text = "Livre de verdade: " + (m.TotalBytes > 0 ? Gb(m.FreeBytes) : "—");
        _standby.Text = "Em espera (standby): " + (m.TotalBytes > 0 ? Gb(m.StandbyBytes) : "—");
    }

    public void Purge()
    {
        bool ok;
        // An exception counts as a refused purge and gets the same warning text and color as a
        // false result.
        try { ok = _memory.PurgeStandby(); } catch { ok = false; }
        _status.Text = ok ? "Memória em espera esvaziada." : "O Windows não deixou esvaziar (abra o SuperPack como administrador).";
        _status.ForeColor = ok ? Theme.StatusOk : Theme.StatusWarning;
        ReadNow();
    }
}
