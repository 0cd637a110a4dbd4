/*
 * Shows a read-only view of the interrupt settings of PCI devices, and offers backup, restore and
 * a launcher for an external utility. The constructor builds the layout and starts RefreshAsync.
 * RefreshAsync runs the scanner on a worker thread, stores the result in _devices and calls
 * Populate, which fills the list, the three counters and the tool status. The _devices list is the
 * shared state: CreateBackup writes it out, and each list item's Tag lets ShowDetail recover its
 * device. RestoreBackup applies a chosen backup after confirmation and then starts a fresh
 * refresh.
 */
using System.Drawing;
using System.Globalization;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Tools;
using WinFormsDirection = System.Windows.Forms.FlowDirection;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class MsiModePage : UserControl
{
    private const string TopicUrl = "https://forums.guru3d.com/threads/windows-line-based-vs-message-signaled-based-interrupts-msi-tool.378044/";

    private readonly DarkListView _list;
    private readonly Label _total;
    private readonly Label _enabled;
    private readonly Label _defaults;
    private readonly Label _toolStatus;
    private readonly Label _detail;
    /// <summary>
    /// Replaced as a whole on each successful scan, never changed in place. It starts empty, so
    /// CreateBackup reports that nothing is loaded until the first scan completes.
    /// </summary>
    private List<MsiDeviceInfo> _devices = [];
    /// <summary>
    /// Read and written only on the UI thread, around the awaited scan. A refresh requested while a
    /// scan is running returns at once instead of starting a second scan.
    /// </summary>
    private bool _busy;

    public MsiModePage(AppShell shell)
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label { Text = "MSI MODE — INTERRUPÇÕES", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Text, Font = Theme.FontTitle };
        var subtitle = new Label { Text = "A consulta não altera o Registro. Faça alterações só depois de criar um backup.", Dock = DockStyle.Top, Height = 26, ForeColor = Theme.TextMuted, Font = Theme.FontBody };

        var summary = new RoundedPanel { Dock = DockStyle.Top, Height = 90, Radius = 14, BackColor = Theme.Surface, BorderColor = Theme.Border, Padding = new Padding(18, 12, 18, 12), Margin = new Padding(0, 12, 0, 12) };
        _total = Metric(summary, "DISPOSITIVOS PCI", 0);
        _enabled = Metric(summary, "MSI CONFIGURADO", 200);
        _defaults = Metric(summary, "PADRÃO DO DRIVER", 400);
        summary.Controls.Add(new Label { Text = "MSI UTILITY V3", Location = new Point(600, 4), AutoSize = true, ForeColor = Theme.Accent, Font = new Font(Theme.Family, 8f, FontStyle.Bold) });
        _toolStatus = new Label { Text = "Procurando a ferramenta externa…", Location = new Point(600, 26), Size = new Size(300, 40), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f) };
        summary.Controls.Add(_toolStatus);

        _list = new DarkListView { Dock = DockStyle.Fill };
        _list.Columns.Add("Dispositivo", 320);
        _list.Columns.Add("Classe", 120);
        _list.Columns.Add("MSI", 130);
        _list.Columns.Add("Prioridade", 110);
        _list.Columns.Add("Estado", 100);
        // This also fires when a row is deselected; ShowDetail ignores the case where nothing is
        // selected.
        _list.SelectedIndexChanged += (_, _) => ShowDetail();

        _detail = new Label { Dock = DockStyle.Bottom, Height = 42, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f), Text = "Selecione um dispositivo para conferir o identificador." };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = WinFormsDirection.LeftToRight, BackColor = Theme.Background };
        actions.Controls.Add(Button("Atualizar", false, () => _ = RefreshAsync()));
        actions.Controls.Add(Button("Criar backup", true, CreateBackup));
        actions.Controls.Add(Button("Abrir MSI Utility", false, OpenUtility));
        actions.Controls.Add(Button("Restaurar", false, RestoreBackup));
        actions.Controls.Add(Button("Tópico original", false, () => SystemActions.OpenUrl(TopicUrl)));

        // The Fill control is added first and the title last. Docking is laid out from the
        // last-added control inward, so title, subtitle and summary stack from the top and the
        // list takes the remaining space.
        Controls.Add(_list);
        Controls.Add(_detail);
        Controls.Add(actions);
        Controls.Add(summary);
        Controls.Add(subtitle);
        Controls.Add(title);

        // The task is discarded on purpose. RefreshAsync catches every exception from the scan and
        // from Populate, so the task does not end faulted.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _detail.Text = "Consultando dispositivos PCI e configurações de interrupção…";
        try
        {
            // The scan runs on the thread pool so the UI stays responsive. The await resumes on
            // the UI context, which lets Populate touch controls directly.
            var devices = await Task.Run(MsiDeviceScanner.Scan);
            _devices = devices;
            Populate();
        }
        catch (Exception ex)
        {
            _detail.Text = "Não foi possível consultar os dispositivos: " + ex.Message;
            // The red error colour stays until the next successful Populate resets it to muted.
            _detail.ForeColor = Color.FromArgb(255, 105, 105);
        }
        finally
        {
            _busy = false;
        }
    }

    private void Populate()
    {
        // enabled counts devices whose MSI value exists and equals 1, and defaults counts devices
        // with no value. A device whose value exists but is not 1 counts in neither. For example,
        // two devices with 1, one with 0 and two with no value give total 5, enabled 2 and
        // defaults 2.
        var enabled = 0;
        var defaults = 0;
        // BeginUpdate and EndUpdate suppress redrawing while the list is rebuilt.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var device in _devices)
        {
            if (device.MsiExists && device.MsiValue == 1)
            {
                enabled++;
            }

            if (!device.MsiExists)
            {
                defaults++;
            }

            // Tag carries the device for ShowDetail. UseItemStyleForSubItems must be false, or the
            // per-subitem colours set below would be ignored.
            var item = new ListViewItem(device.Name) { Tag = device, UseItemStyleForSubItems = false };
            item.SubItems.Add(device.ClassName);
            item.SubItems.Add(device.MsiDisplay);
            item.SubItems.Add(device.PriorityDisplay);
            item.SubItems.Add(device.Status);
            // Subitem 2 is the MSI column, because index 0 is the name. It uses the accent colour
            // for value 1, the warning colour for any other stored value, and muted text when no
            // value exists.
            item.SubItems[2].ForeColor = device.MsiExists && device.MsiValue == 1 ? Theme.Accent : device.MsiExists ? Theme.StatusWarning : Theme.TextMuted;
            // Subitem 3 is the priority column; a priority value of 3 is shown in the warning
            // colour.
            item.SubItems[3].ForeColor = device.PriorityValue == 3 ? Theme.StatusWarning : Theme.TextMuted;
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        _total.Text = _devices.Count.ToString(CultureInfo.InvariantCulture);
        _enabled.Text = enabled.ToString(CultureInfo.InvariantCulture);
        _defaults.Text = defaults.ToString(CultureInfo.InvariantCulture);
        // The utility is looked up again on every populate, so the status reflects what is on disk
        // at refresh time.
        var tool = ToolLocator.FindMsiUtility();
        if (string.IsNullOrEmpty(tool))
        {
            _toolStatus.Text = "Não encontrado — abra Otimização e use \"Preparar\".";
            _toolStatus.ForeColor = Theme.StatusWarning;
        }
        else
        {
            _toolStatus.Text = "Encontrado: " + Path.GetFileName(tool);
            _toolStatus.ForeColor = Theme.Accent;
        }

        _detail.Text = _devices.Count == 0 ? "Nenhum dispositivo PCI foi retornado pelo Windows." : "Selecione um dispositivo. O estado 'Padrão' é controlado pelo driver.";
        _detail.ForeColor = Theme.TextMuted;
        if (_list.Items.Count > 0)
        {
            // Selecting the first row fires ShowDetail, which replaces the hint text set just
            // above with that device's details.
            _list.Items[0].Selected = true;
        }
    }

    private void ShowDetail()
    {
        if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not MsiDeviceInfo device)
        {
            return;
        }
        // The identifier and manufacturer take two lines, which the label's 42-pixel height is
        // sized to hold.
        _detail.Text = device.PnpId + "\nFabricante: " + device.Manufacturer;
        _detail.ForeColor = Theme.TextMuted;
    }

    private void CreateBackup()
    {
        if (_devices.Count == 0)
        {
            AppDialog.Show(this, "Não há dispositivos carregados para incluir no backup.", "Backup MSI Mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The backup uses the list from the last scan, not a new scan, so it reflects the
            // state at that refresh.
            var path = MsiBackupStore.Create(_devices);
            AppDialog.Show(this, "Backup criado com sucesso.\n\n" + path + "\n\nAgora você pode abrir o MSI Utility e fazer alterações manuais.", "Backup MSI Mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível criar o backup.\n" + ex.Message, "Backup MSI Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RestoreBackup()
    {
        using var dialog = new OpenFileDialog { Title = "Selecionar backup do MSI Mode", Filter = "Backup SOLRITRA MSI Mode (*.rmsbackup)|*.rmsbackup" };
        // The initial directory is set only when the backup folder exists; otherwise the dialog
        // opens at its default location.
        if (Directory.Exists(MsiBackupStore.BackupFolder))
        {
            dialog.InitialDirectory = MsiBackupStore.BackupFolder;
        }
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        List<MsiBackupRecord> records;
        try
        {
            // Any read failure is reported as an invalid backup, and the method returns before any
            // confirmation or change.
            records = MsiBackupStore.Read(dialog.FileName);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "O arquivo selecionado não é um backup válido.\n" + ex.Message, "Restaurar MSI Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (AppDialog.Show(this, "Serão restauradas as configurações MSI e de prioridade de " + records.Count + " dispositivos.\n\nSerá necessário reiniciar depois. Continuar?", "Restaurar MSI Mode", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // The refresh starts before the result dialog, so the list can update while the modal
        // dialog is open.
        var (restored, skipped) = MsiBackupStore.Restore(records);
        _ = RefreshAsync();
        // The warning icon is used when at least one record was skipped.
        AppDialog.Show(this,
            $"Restauração concluída.\n\nRestaurados: {restored}\nIgnorados: {skipped}\n\n" +
            "Reinicie o computador para aplicar.",
            "Restaurar MSI Mode", MessageBoxButtons.OK, skipped == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void OpenUtility()
    {
        // The utility is looked up again at click time rather than reusing the path found by the
        // last Populate.
        var path = ToolLocator.FindMsiUtility();
        if (string.IsNullOrEmpty(path))
        {
            var result = AppDialog.Show(this, "O MSI Utility V3 não foi encontrado (abra Otimização e use \"Preparar\").\n\nAbrir o tópico original do desenvolvedor?", "MSI Utility V3", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (result == DialogResult.Yes) SystemActions.OpenUrl(TopicUrl);
            return;
        }
        try
        {
            SystemActions.OpenExternal(path);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível abrir o MSI Utility.\n" + ex.Message, "MSI Utility V3", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Adds a caption label and a large value label at horizontal offset x, and returns the value
    /// label so Populate can update it. Offsets of 0, 200 and 400 with 180-pixel-wide values leave
    /// 20-pixel gaps before the tool status at 600.
    /// </summary>
    private Label Metric(Control parent, string caption, int x)
    {
        parent.Controls.Add(new Label { Text = caption, Location = new Point(x, 4), AutoSize = true, ForeColor = Theme.Accent, Font = new Font(Theme.Family, 8f, FontStyle.Bold) });
        var value = new Label { Text = "—", Location = new Point(x, 26), Size = new Size(180, 34), ForeColor = Theme.Text, Font = new Font(Theme.Family, 16f, FontStyle.Bold) };
        parent.Controls.Add(value);
        return value;
    }

    /// <summary>
    /// The primary flag selects the accent colours. For non-primary buttons the hover colour equals
    /// the fill colour, so hovering produces no visible change.
    /// </summary>
    private ModernButton Button(string text, bool primary, Action onClick)
    {
        var button = new ModernButton
        {
            Text = text,
            Radius = 10,
            Size = new Size(150, 42),
            Margin = new Padding(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.SurfaceHover,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text
        };
        // The click handler ignores the event arguments and just invokes the supplied action.
        button.Click += (_, _) => onClick();
        return button;
    }
}
