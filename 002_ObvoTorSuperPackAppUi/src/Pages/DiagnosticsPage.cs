/*
 * Page that collects a HardwareSnapshot in the background and shows it as six cards in a
 * two-column grid, with buttons to copy the data, refresh it and launch external tools found by
 * ToolLocator. The constructor builds the cards from Captions and then starts CollectAsync.
 * CollectAsync resets every card to a placeholder, runs HardwareSnapshot.Collect on a worker
 * thread and writes the results back into the cards in the same order as Captions. The last
 * successful snapshot is kept in _snapshot for CopyToClipboard, and _busy keeps two collections
 * from overlapping.
 */
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class DiagnosticsPage : UserControl
{
    /// <summary>
    /// The order matters. Index i pairs with index i of the values and details arrays in
    /// CollectAsync, and it also decides the card's grid cell.
    /// </summary>
    private static readonly string[] Captions =
    {
        "PROCESSADOR",
        "PLACA-MÃE E BIOS",
        "PLACA DE VÍDEO",
        "MEMÓRIA RAM",
        "ARMAZENAMENTO",
        "WINDOWS E FIRMWARE",
    };

    /// <summary>
    /// Holds the value and detail labels of each card, under the same index as Captions.
    /// </summary>
    private readonly Card[] _cards;
    private readonly Label _status;
    private readonly ModernButton _copyButton;
    /// <summary>
    /// Replaced only by a successful collection. Until the first one it stays null, and copying
    /// does nothing.
    /// </summary>
    private HardwareSnapshot? _snapshot;
    private bool _busy;

    public DiagnosticsPage(AppShell shell)
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label
        {
            Text = "DIAGNÓSTICO",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle,
        };

        var subtitle = new Label
        {
            Text = "Visão geral do computador. Nada aqui altera o Windows.",
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody,
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 396,
            ColumnCount = 2,
            RowCount = 3,
            BackColor = Theme.Background,
            Margin = new Padding(0, 12, 0, 12),
        };

        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        for (int i = 0; i < 3; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 128F));

        _cards = new Card[6];

        for (int i = 0; i < 6; i++)
        {
            var (panel, card) = BuildCard(Captions[i]);
            _cards[i] = card;
            // Index i maps to column i % 2 and row i / 2, filling left to right. For example, i =
            // 3 (memory) goes to column 1, row 1, and i = 4 (storage) goes to column 0, row 2.
            grid.Controls.Add(panel, i % 2, i / 2);
        }

        _status = new Label
        {
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5F),
            Text = "Pronto para analisar.",
        };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 106,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Theme.Background,
        };

        // Disabled until CollectAsync succeeds, because before then there is no snapshot to copy.
        _copyButton = MakeButton("Copiar informações", true, () => CopyToClipboard(), 160);
        _copyButton.Enabled = false;

        actions.Controls.Add(_copyButton);
        actions.Controls.Add(MakeButton("Atualizar", false, () => CollectAsync(), 100));
        // Each tool button looks up its executable when clicked and passes the possibly null path,
        // plus a display name, to ToolLauncher.Open.
        actions.Controls.Add(MakeButton("Abrir CPU-Z", false, () =>
            ToolLauncher.Open(this, ToolLocator.FindCpuZ(), "CPU-Z"), 130));
        actions.Controls.Add(MakeButton("Abrir HWiNFO", false, () =>
            ToolLauncher.Open(this, ToolLocator.FindHwInfo(), "HWiNFO"), 130));
        actions.Controls.Add(MakeButton("Abrir OCCT", false, () =>
            ToolLauncher.Open(this, ToolLocator.FindOcct(), "OCCT"), 130));
        actions.Controls.Add(MakeButton("Testar SSD", false, () =>
            ToolLauncher.Open(this, ToolLocator.FindCrystalDiskMark(), "CrystalDiskMark"), 120));

        Controls.Add(_status);
        Controls.Add(grid);
        Controls.Add(actions);
        Controls.Add(subtitle);
        Controls.Add(title);

        // Started without await and its Task discarded. It runs synchronously up to its first
        // await, so the placeholders and the status text are set during construction and the rest
        // completes later.
        CollectAsync();
    }

    /// <summary>
    /// Returns the panel for the grid together with the value and detail labels that CollectAsync
    /// writes into.
    /// </summary>
    private (RoundedPanel panel, Card card) BuildCard(string caption)
    {
        var panel = new RoundedPanel
        {
            Radius = 12,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 12, 12),
        };

        panel.Controls.Add(new Label
        {
            Text = caption,
            Location = new Point(18, 12),
            AutoSize = true,
            ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold),
        });

        var value = new Label
        {
            Text = "Coletando…",
            Location = new Point(18, 34),
            Size = new Size(360, 42),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 11F, FontStyle.Bold),
        };

        // AutoEllipsis cuts long detail text with an ellipsis instead of spilling past the
        // 38-pixel-high box.
        var detail = new Label
        {
            Text = "Aguarde um instante",
            Location = new Point(18, 78),
            Size = new Size(360, 38),
            AutoEllipsis = true,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5F),
        };

        panel.Controls.Add(value);
        panel.Controls.Add(detail);

        // Acompanha a largura do cartão conforme o grid é redimensionado.
        panel.Resize += (_, _) =>
        {
            // 36 is the 18-pixel left offset plus an equal margin on the right. For example, a
            // 400-pixel card gives 364-pixel labels.
            value.Width = panel.Width - 36;
            detail.Width = panel.Width - 36;
        };

        return (panel, new Card { Value = value, Detail = detail });
    }

    private async Task CollectAsync()
    {
        // Re-entry guard: clicking Atualizar again during a run returns immediately.
        if (_busy) return;

        _busy = true;
        _copyButton.Enabled = false;
        _status.Text = "Analisando o computador…";
        _status.ForeColor = Theme.StatusRunning;

        // Every card is reset first, so values from a previous run aren't shown while collecting.
        foreach (Card card in _cards)
        {
            card.Value.Text = "Coletando…";
            card.Detail.Text = "Aguarde um instante";
        }

        try
        {
            // Rodar fora da thread de UI evita que a tela congele.
            HardwareSnapshot snapshot = await Task.Run(HardwareSnapshot.Collect);
            // Stored before the cards are filled, so CopyToClipboard copies the same snapshot that
            // is displayed.
            _snapshot = snapshot;

            // Both arrays follow the order of Captions, because the loop below writes entry i into
            // card i.
            string[] values =
            {
                snapshot.Processor, snapshot.Motherboard, snapshot.Graphics,
                snapshot.Memory, snapshot.Storage, snapshot.System,
            };

            string[] details =
            {
                snapshot.ProcessorDetails, snapshot.MotherboardDetails, snapshot.GraphicsDetails,
                snapshot.MemoryDetails, snapshot.StorageDetails, snapshot.SystemDetails,
            };

            for (int i = 0; i < 6; i++)
            {
                _cards[i].Value.Text = values[i];
                _cards[i].Detail.Text = details[i];
            }

            // Copy is enabled only on success. After a failure it stays disabled from the start of
            // the run, and the cards keep their placeholder text.
            _copyButton.Enabled = true;
            // Shows the local time as 24-hour hours and minutes.
            _status.Text = "Análise concluída às " + DateTime.Now.ToString("HH:mm") + ".";
            _status.ForeColor = Theme.TextMuted;
        }
        catch (Exception ex)
        {
            _status.Text = "Não foi possível concluir a análise: " + ex.Message;
            _status.ForeColor = Theme.StatusWarning;
        }
        finally
        {
            // Cleared on every exit path so that the next refresh can run.
            _busy = false;
        }
    }

    private void CopyToClipboard()
    {
        // Does nothing before the first successful collection.
        if (_snapshot is null) return;

        try
        {
            // The text comes from HardwareSnapshot.ToText. A clipboard error is shown in a warning
            // dialog instead of propagating.
            Clipboard.SetText(_snapshot.ToText());
            _status.Text = "Informações copiadas.";
            _status.ForeColor = Theme.Accent;
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível copiar.\n" + ex.Message, "SuperPack Ultimate",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Primary buttons use the accent colors and the rest use surface colors. The width varies per
    /// label and defaults to 170 when no width is passed.
    /// </summary>
    private ModernButton MakeButton(string text, bool primary, Action onClick, int width = 170)
    {
        var button = new ModernButton
        {
            Text = text,
            Radius = 10,
            Size = new Size(width, 44),
            Margin = new Padding(0, 0, 8, 8),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9F, FontStyle.Bold),
        };

        button.FillColor = primary ? Theme.Accent : Theme.SurfaceHover;
        button.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
        button.BorderColor = primary ? Theme.Accent : Theme.Border;
        button.ForeColor = primary ? Theme.OnAccent : Theme.Text;
        button.Click += (_, _) => onClick();

        return button;
    }

    /// <summary>
    /// Pairs the two labels of one card. The required modifier forces BuildCard's initializer to
    /// set both.
    /// </summary>
    private sealed class Card
    {
        public required Label Value;
        public required Label Detail;
    }
}
