/*
 * Shows a six-cell summary of the machine's hardware and a list of disk health rows. RefreshAsync,
 * which runs when the handle is created if AutoLoad is set, awaits SnapshotSource, fills the
 * cells, then awaits DiskSource and rebuilds the disk rows through ShowDisks. Both sources are
 * settable delegates whose defaults run their work in Task.Run. The _loading flag drops any
 * refresh that starts while another is still running. A failed snapshot marks every cell
 * unavailable and skips the disk read, while a failed disk read only changes the disk status line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.UiTokens;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// A aba "Meu PC" em meio escudo: a ficha do aparelho (DNA da máquina) e a
/// saúde dos discos, lidas pelo smartctl. Os dois são estáticos — coleta uma
/// vez, mostra, e RefreshAsync re-lê.
/// </summary>
public sealed class MonitorMyPcView : UserControl
{
    /// <summary>
    /// The index order matches both the titles and keys arrays in the constructor and the texts
    /// array in RefreshAsync.
    /// </summary>
    private readonly InfoCell[] _cells = new InfoCell[6];
    private readonly FlowLayoutPanel _disks;
    private readonly Label _diskStatus;
    private readonly Label _status;
    /// <summary>
    /// Set for the whole refresh and cleared in finally, including on the early returns after
    /// failures.
    /// </summary>
    private bool _loading;

    /// <summary>Texto da célula no índice (0 = Processador … 5 = Sistema).</summary>
    public string CellText(int i) => _cells[i].Value;
    /// <summary>Discos desenhados — testes conferem o que apareceu.</summary>
    public IReadOnlyList<DiskHealthRow> DiskRows =>
        _disks.Controls.OfType<DiskHealthRow>().ToList();
    public string DiskStatusText => _diskStatus.Text;
    public string StatusText => _status.Text;

    /// <summary>Fonte da ficha — trocável nos testes, sem WMI nem painel de vídeo.</summary>
    public System.Func<Task<HardwareSnapshot>> SnapshotSource { get; set; } =
        () => Task.Run(() =>
        {
            var s = HardwareSnapshot.Collect();
            // The graphics text is passed through CleanGpu before it reaches the cell.
            s.Graphics = WindowsBenchProbe.CleanGpu(s.Graphics);
            return s;
        });

    /// <summary>Fonte dos discos — trocável nos testes, sem smartctl nem administrador.</summary>
    public System.Func<Task<List<DiskHealthInfo>?>> DiskSource { get; set; } =
        () => Task.Run(() =>
        {
            var smartctl = ToolLocator.FindSmartctl();
            // Returns null when smartctl cannot be located, which ShowDisks reports as the tool
            // being absent rather than as zero disks.
            return string.IsNullOrEmpty(smartctl) ? null : SmartDiskScanner.Scan(smartctl);
        });

    public MonitorMyPcView()
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 12, 32, 16);
        AutoScroll = true;

        var titles = new[]
        {
            "PROCESSADOR", "PLACA DE VÍDEO", "MEMÓRIA",
            "ARMAZENAMENTO", "PLACA-MÃE", "SISTEMA",
        };
        var keys = new[] { "cpu", "gpu", "ram", "disk", "extras", "home" };

        // A ficha: 6 células, duas por linha.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 188,
            ColumnCount = 2,
            RowCount = 3,
            BackColor = Theme.Surface,
            Padding = new Padding(22, 10, 22, 10),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Three rows of roughly a third of the height each, holding two cells apiece.
        for (int r = 0; r < 3; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
        for (int i = 0; i < 6; i++)
        {
            _cells[i] = new InfoCell
            {
                Caption = titles[i],
                IconKey = keys[i],
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface,
                Margin = new Padding(0, 2, 12, 2),
            };
            // Column is i % 2 and row is i / 2, so i = 3 lands in column 1, row 1 and i = 4 in
            // column 0, row 2.
            grid.Controls.Add(_cells[i], i % 2, i / 2);
        }

        var ficha = new RoundedPanel
        {
            Radius = 16,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Dock = DockStyle.Top,
            Height = grid.Height,
            Padding = new Padding(0),
        };
        ficha.Controls.Add(grid);

        _status = new Label
        {
            Dock = DockStyle.Top, Height = 40,
            ForeColor = Theme.TextMuted,
            Font = new System.Drawing.Font(Theme.Family, 8.5f, System.Drawing.FontStyle.Bold),
            TextAlign = ContentAlignment.BottomLeft,
            Text = "SEU PC",
        };

        // Saúde dos discos, embaixo da ficha.
        _diskStatus = new Label
        {
            Dock = DockStyle.Top, Height = 40,
            ForeColor = Theme.TextMuted,
            Font = new System.Drawing.Font(Theme.Family, 8.5f, System.Drawing.FontStyle.Bold),
            TextAlign = ContentAlignment.BottomLeft,
            Text = "SAÚDE DOS DISCOS",
        };
        _disks = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Background,
            Padding = new Padding(0, 6, 0, 0),
        };
        // Keeps each row as wide as the panel, but never narrower than 300 px: a client width of
        // 800 gives 794, while 250 gives 300.
        _disks.Resize += (_, _) =>
        {
            foreach (Control c in _disks.Controls)
                c.Width = Math.Max(300, _disks.ClientSize.Width - 6);
        };

        // Top-docked controls added later are placed above those added earlier, so the visual
        // order is _status, the summary card, _diskStatus, then the disk list.
        Controls.Add(_disks);
        Controls.Add(_diskStatus);
        Controls.Add(ficha);
        Controls.Add(_status);

        // Já abre populado.
        HandleCreated += async (_, _) => { if (AutoLoad) await RefreshAsync(); };
    }

    public async Task RefreshAsync()
    {
        // Coleta lenta: uma atualização por vez.
        if (_loading) return;
        _loading = true;
        try
        {
            // Placeholder text is set on every cell first, and Invalidate requests a repaint of
            // each one.
            foreach (var c in _cells) { c.Value = "Coletando…"; c.Invalidate(); }
            HardwareSnapshot snap;
            // The await resumes on the UI thread through the WinForms synchronization context, so
            // the labels below can be updated directly.
            try { snap = await SnapshotSource(); }
            catch (Exception ex)
            {
                foreach (var c in _cells) { c.Value = "Indisponível"; c.Invalidate(); }
                _status.Text = "NÃO FOI POSSÍVEL LER O PC: " + ex.Message;
                // Leaves before the disk read; the finally block still clears _loading.
                return;
            }
            var texts = new[]
            {
                snap.Processor, snap.Graphics, snap.Memory,
                snap.Storage, snap.Motherboard, snap.System,
            };
            for (int i = 0; i < 6; i++)
            {
                // Empty or whitespace-only values are shown as "Não identificado".
                _cells[i].Value = string.IsNullOrWhiteSpace(texts[i]) ? "Não identificado" : texts[i];
                _cells[i].Invalidate();
            }
            _status.Text = "SEU PC";

            _diskStatus.Text = "SAÚDE DOS DISCOS  ·  lendo…";
            List<DiskHealthInfo>? disks;
            try { disks = await DiskSource(); }
            catch (Exception ex)
            {
                _diskStatus.Text = "SAÚDE DOS DISCOS  ·  falha na leitura: " + ex.Message;
                // A disk failure leaves the already-filled cells as they are.
                return;
            }
            ShowDisks(disks);
        }
        finally { _loading = false; }
    }

    private void ShowDisks(List<DiskHealthInfo>? disks)
    {
        // Copied to a list first so that removing controls does not alter the collection being
        // enumerated; each removed row is disposed.
        foreach (var c in _disks.Controls.OfType<Control>().ToList())
        {
            _disks.Controls.Remove(c);
            c.Dispose();
        }
        // null means the tool is missing, while an empty list means it ran and found no compatible
        // disk.
        if (disks == null)
        {
            _diskStatus.Text = "SAÚDE DOS DISCOS  ·  a ferramenta de leitura não está no PC (use \"Preparar os arquivos\")";
            return;
        }
        if (disks.Count == 0)
        {
            _diskStatus.Text = "SAÚDE DOS DISCOS  ·  nenhum disco compatível encontrado";
            return;
        }

        // Any Health value other than exactly "SAUDÁVEL" counts, including an empty one. Three
        // disks with one of them flagged give "3 discos, 1 pede atenção".
        var atencao = disks.Count(d => d.Health != "SAUDÁVEL");
        _diskStatus.Text = $"SAÚDE DOS DISCOS  ·  {disks.Count} "
            + (disks.Count == 1 ? "disco" : "discos")
            + (atencao == 0 ? ", nenhum alerta" : $", {atencao} pede atenção");
        foreach (var d in disks)
        {
            var extras = new List<string>();
            // Only real values go into the details line: the placeholders "—" and "Não informado"
            // are skipped, just like blank ones.
            if (!string.IsNullOrWhiteSpace(d.Temperature) && d.Temperature != "—")
                extras.Add($"Temperatura {d.Temperature}");
            if (!string.IsNullOrWhiteSpace(d.Hours) && d.Hours != "Não informado")
                extras.Add($"{d.Hours} ligado");
            if (!string.IsNullOrWhiteSpace(d.Life) && d.Life != "—")
                extras.Add($"Vida útil {d.Life}");
            // An empty Health is shown as "NÃO INFORMADO", and Healthy is true only on an exact
            // "SAUDÁVEL"; when no details are left, the row shows "Sem detalhes do disco".
            _disks.Controls.Add(new DiskHealthRow
            {
                Model = d.Model,
                Health = d.Health.Length > 0 ? d.Health : "NÃO INFORMADO",
                Healthy = d.Health == "SAUDÁVEL",
                Details = extras.Count == 0 ? "Sem detalhes do disco" : string.Join("  ·  ", extras),
                Height = 68,
                Width = Math.Max(300, _disks.ClientSize.Width - 6),
                Margin = new Padding(0, 0, 0, 8),
            });
        }
    }

    /// <summary>Desliga a coleta automática — só em testes (WMI e painel de vídeo).</summary>
    public static bool AutoLoad = true;
}
