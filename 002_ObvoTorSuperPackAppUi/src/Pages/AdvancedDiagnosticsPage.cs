/*
 * Shows disk SMART health and live hardware sensor readings side by side, with buttons to copy a
 * text report, rescan everything, launch Autoruns or move to other pages through the shell. The
 * first time the page becomes visible it starts a disk scan and sensor initialization, both run on
 * worker threads. After that, visibility only starts and stops a 2-second timer that drives
 * RefreshSensors. Busy flags keep scans and reads from overlapping, and _maxByKey keeps a running
 * peak per sensor that both the list and the report use. The sensor monitor is released on
 * disposal through the thread pool.
 */
using System.Diagnostics;
using System.Text;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class AdvancedDiagnosticsPage : UserControl
{
    /// <summary>
    /// Used only to navigate to other pages from the action buttons.
    /// </summary>
    private readonly AppShell _shell;
    private readonly DarkListView _diskList;
    private readonly DarkListView _sensorList;
    private readonly Label _diskStatus;
    private readonly Label _diskDetail;
    private readonly Label _sensorStatus;
    private readonly ModernButton _pauseButton;
    private readonly System.Windows.Forms.Timer _sensorTimer;
    /// <summary>
    /// Peak value per sensor key, kept for the life of the page. It is never cleared, so peaks
    /// survive pauses and "Atualizar tudo".
    /// </summary>
    private readonly Dictionary<string, float> _maxByKey = new();
    /// <summary>
    /// Null until StartSensorsAsync opens it and null again after DisposeMonitor. RefreshSensors
    /// treats null as "nothing to read".
    /// </summary>
    private SensorMonitor? _monitor;
    /// <summary>
    /// Latest scan and read results, shared by the list views and BuildReport. A failed scan or
    /// read keeps the previous list.
    /// </summary>
    private List<DiskHealthInfo> _disks = new();
    private List<SensorReading> _sensors = new();
    /// <summary>
    /// A timer tick can arrive while the previous awaited read is still running. This flag makes
    /// that tick return without starting a second read.
    /// </summary>
    private bool _sensorBusy;
    private bool _paused;
    private bool _diskBusy;
    /// <summary>
    /// Makes the disk scan and sensor initialization happen once. Later visibility changes only
    /// touch the timer.
    /// </summary>
    private bool _sensorStarted;

    public AdvancedDiagnosticsPage(AppShell shell)
    {
        _shell = shell;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label { Text = "DIAGNÓSTICO AVANÇADO", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Text, Font = Theme.FontTitle };
        var subtitle = new Label { Text = "A coleta não inicia testes, não grava nos discos e não altera os sensores.", Dock = DockStyle.Top, Height = 26, ForeColor = Theme.TextMuted, Font = Theme.FontBody };

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Background, Margin = new Padding(0, 12, 0, 12) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        _diskList = new DarkListView();
        _diskList.Columns.Add("Disco", 190);
        _diskList.Columns.Add("Estado", 90);
        _diskList.Columns.Add("Temp.", 64);
        _diskList.Columns.Add("Vida", 64);
        // Also fires when PopulateDisks selects the first row, which fills the detail label right
        // after a scan.
        _diskList.SelectedIndexChanged += (_, _) => ShowDiskDetail();
        _diskStatus = SmallLabel("Preparando análise SMART…", Theme.TextMuted);
        _diskDetail = SmallLabel("Selecione um disco para ver os detalhes.", Theme.TextMuted);
        _diskDetail.Height = 46;
        // The task is discarded because ScanDisksAsync catches its own exceptions and reports them
        // in _diskStatus.
        grid.Controls.Add(BuildCard("SAÚDE DOS DISCOS", _diskStatus, _diskList, _diskDetail,
            SmallButton("Analisar novamente", () => _ = ScanDisksAsync()), "smartmontools 7.5"), 0, 0);

        _sensorList = new DarkListView();
        _sensorList.Columns.Add("Sensor", 240);
        _sensorList.Columns.Add("Atual", 84);
        _sensorList.Columns.Add("Máximo", 80);
        _sensorStatus = SmallLabel("Inicializando sensores…", Theme.Accent);
        _pauseButton = SmallButton("Pausar", TogglePause);
        grid.Controls.Add(BuildCard("SENSORES EM TEMPO REAL", _sensorStatus, _sensorList, null, _pauseButton, "LibreHardwareMonitor 0.9.6"), 1, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Background };
        actions.Controls.Add(Button("Copiar relatório", true, CopyReport));
        // RefreshSensors returns at once when paused or when no monitor is open, so here only the
        // disk scan may do any work.
        actions.Controls.Add(Button("Atualizar tudo", false, () => { _ = ScanDisksAsync(); RefreshSensors(); }));
        actions.Controls.Add(Button("Abrir Autoruns", false, OpenAutoruns));
        actions.Controls.Add(Button("ISLC — Memória", false, () => _shell.NavigateTo("diagnostico.islc")));
        actions.Controls.Add(Button("MSI Mode", false, () => _shell.NavigateTo("diagnostico.msi")));

        // WinForms docks the last-added control first, so title takes the top edge, subtitle sits
        // under it, actions take the bottom and grid fills the rest.
        Controls.Add(grid);
        Controls.Add(actions);
        Controls.Add(subtitle);
        Controls.Add(title);

        // Created stopped; it starts only after a monitor opens, on resume, or when the page
        // becomes visible again.
        _sensorTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _sensorTimer.Tick += (_, _) => RefreshSensors();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            if (!_sensorStarted)
            {
                _sensorStarted = true;
                _ = ScanDisksAsync();
                _ = StartSensorsAsync();
            }
            else if (_monitor is not null && !_paused)
            {
                _sensorTimer.Start();
            }
        }
        else
        {
            // Hiding only stops polling; the monitor stays open for when the page returns.
            _sensorTimer.Stop();
        }
    }

    private async Task ScanDisksAsync()
    {
        // A second request during a scan is dropped, not queued.
        if (_diskBusy)
        {
            return;
        }

        // The lookup happens before _diskBusy is set, so a missing tool leaves only the warning
        // and a later click can retry.
        string? smartctl = ToolLocator.FindSmartctl();
        if (string.IsNullOrEmpty(smartctl))
        {
            _diskStatus.Text = "smartctl.exe não encontrado. Abra Otimização e use \"Preparar\".";
            _diskStatus.ForeColor = Theme.StatusWarning;
            return;
        }

        _diskBusy = true;
        _diskStatus.Text = "Lendo informações SMART…";
        _diskStatus.ForeColor = Theme.StatusRunning;
        try
        {
            // The scan runs on the thread pool and the await resumes on the UI thread, where
            // PopulateDisks updates controls. On an exception _disks keeps its old contents.
            _disks = await Task.Run(() => SmartDiskScanner.Scan(smartctl));
            PopulateDisks();
        }
        catch (Exception ex)
        {
            _diskStatus.Text = "Falha na leitura SMART: " + Short(ex.Message, 70);
            _diskStatus.ForeColor = Theme.StatusWarning;
        }
        finally
        {
            // Reset in finally so the rescan button works again after a failure.
            _diskBusy = false;
        }
    }

    private void PopulateDisks()
    {
        _diskList.BeginUpdate();
        _diskList.Items.Clear();
        foreach (DiskHealthInfo disk in _disks)
        {
            // Tag carries the disk object that ShowDiskDetail reads back.
            var item = new ListViewItem(disk.Model) { Tag = disk, ForeColor = HealthColor(disk.Health) };
            item.SubItems.Add(disk.Health);
            item.SubItems.Add(disk.Temperature);
            item.SubItems.Add(disk.Life);
            _diskList.Items.Add(item);
        }
        _diskList.EndUpdate();

        if (_disks.Count == 0)
        {
            _diskStatus.Text = "Nenhum disco compatível foi encontrado.";
            _diskStatus.ForeColor = Theme.StatusWarning;
            _diskDetail.Text = "Alguns controladores RAID ou USB não expõem SMART.";
            return;
        }

        // Any Health other than exactly "SAUDÁVEL" counts, including unrecognized values. For
        // example, three disks with one "ATENÇÃO" give "3 discos analisados — 1 requer atenção".
        int alerts = 0;
        foreach (DiskHealthInfo disk in _disks)
        {
            if (disk.Health != "SAUDÁVEL")
            {
                alerts++;
            }
        }
        _diskStatus.Text = _disks.Count + (_disks.Count == 1 ? " disco analisado" : " discos analisados") + (alerts == 0 ? " — nenhum alerta relevante" : " — " + alerts + " requer atenção");
        _diskStatus.ForeColor = alerts == 0 ? Theme.StatusOk : Theme.StatusWarning;
        // Reached only when at least one item exists, so index 0 is valid. Selecting it raises
        // SelectedIndexChanged.
        _diskList.Items[0].Selected = true;
    }

    private void ShowDiskDetail()
    {
        // SelectedIndexChanged also fires when the selection is cleared, for example by
        // Items.Clear. In that case the previous detail text stays.
        if (_diskList.SelectedItems.Count == 0)
        {
            return;
        }
        if (_diskList.SelectedItems[0].Tag is DiskHealthInfo disk)
        {
            _diskDetail.Text = disk.Details + Environment.NewLine + disk.AlertSummary;
        }
    }

    /// <summary>
    /// Health strings not listed here fall back to the muted text color.
    /// </summary>
    private static Color HealthColor(string health) => health switch
    {
        "SAUDÁVEL" => Theme.StatusOk,
        "ATENÇÃO" => Theme.StatusWarning,
        "CRÍTICO" => Color.FromArgb(255, 105, 105),
        _ => Theme.TextMuted
    };

    private async Task StartSensorsAsync()
    {
        string? library = ToolLocator.FindLibreHardwareMonitorLibrary();
        if (string.IsNullOrEmpty(library))
        {
            _sensorStatus.Text = "Biblioteca de sensores não encontrada. Abra Otimização e use \"Preparar\".";
            _sensorStatus.ForeColor = Theme.StatusWarning;
            _pauseButton.Enabled = false;
            return;
        }

        _sensorStatus.Text = "Inicializando CPU, GPU e placa-mãe…";
        _sensorStatus.ForeColor = Theme.Accent;
        try
        {
            // Open runs on a worker thread. If it throws, the half-opened monitor is disposed
            // there before the exception is rethrown into the catch below, so _monitor stays null.
            _monitor = await Task.Run(() =>
            {
                var monitor = new SensorMonitor(library);
                try
                {
                    monitor.Open();
                    return monitor;
                }
                catch
                {
                    monitor.Dispose();
                    throw;
                }
            });
        }
        catch (Exception ex)
        {
            _sensorStatus.Text = "Sensores indisponíveis: " + Short(ex.Message, 65);
            _sensorStatus.ForeColor = Theme.StatusWarning;
            _pauseButton.Enabled = false;
            return;
        }

        // The page can be disposed during the await. Dispose(bool) then ran while _monitor was
        // still null, so the monitor opened afterwards must be released here.
        if (IsDisposed)
        {
            DisposeMonitor();
            return;
        }

        _pauseButton.Enabled = true;
        _sensorStatus.Text = "Sensores ativos — primeira leitura em andamento";
        _sensorStatus.ForeColor = Theme.Accent;
        _sensorTimer.Start();
        // Gives a first reading now instead of waiting for the first 2-second tick.
        RefreshSensors();
    }

    /// <summary>
    /// async void because it is called straight from the timer Tick and button handlers. Every
    /// exception is caught inside, so none escapes to the message loop.
    /// </summary>
    private async void RefreshSensors()
    {
        if (_paused || _monitor is null || _sensorBusy || IsDisposed)
        {
            return;
        }
        _sensorBusy = true;
        try
        {
            List<SensorReading> readings = await Task.Run(() => _monitor.Read());
            // Results that arrive after disposal are discarded, so no disposed control is touched.
            if (IsDisposed)
            {
                return;
            }
            _sensors = readings;
            PopulateSensors();
        }
        catch (Exception ex)
        {
            _sensorStatus.Text = "Falha na leitura: " + Short(ex.Message, 70);
            _sensorStatus.ForeColor = Theme.StatusWarning;
        }
        finally
        {
            // Cleared even after a failed read, so later ticks keep trying.
            _sensorBusy = false;
        }
    }

    private void PopulateSensors()
    {
        _sensorList.BeginUpdate();
        _sensorList.Items.Clear();
        foreach (SensorReading reading in _sensors)
        {
            // The kept peak is the larger of the stored peak and the current value, then the
            // sensor's own Maximum if that is higher. For example, stored 70, Value 65 and Maximum
            // 72 give 72. A key seen for the first time starts from its current value.
            if (!_maxByKey.TryGetValue(reading.Key, out float max) || reading.Value > max)
            {
                max = reading.Value;
            }
            if (reading.Maximum > max)
            {
                max = reading.Maximum;
            }
            _maxByKey[reading.Key] = max;

            // The Value column shows the raw reading, while the Máximo column shows the peak
            // tracked on this page.
            var item = new ListViewItem(reading.DisplayName) { ForeColor = reading.IsHot ? Theme.StatusWarning : Theme.Text };
            item.SubItems.Add(reading.Format(reading.Value));
            item.SubItems.Add(reading.Format(max));
            _sensorList.Items.Add(item);
        }
        _sensorList.EndUpdate();

        // The timestamp uses local time, so the user can see whether polling is still advancing.
        _sensorStatus.Text = _sensors.Count == 0
            ? "Nenhum sensor compatível retornou valores"
            : _sensors.Count + " sensores — atualizado às " + DateTime.Now.ToString("HH:mm:ss");
        _sensorStatus.ForeColor = _sensors.Count == 0 ? Theme.StatusWarning : Theme.Accent;
    }

    private void TogglePause()
    {
        // Pausing stops only future ticks, and a read already in flight still completes. Resuming
        // triggers an immediate read as well as restarting the timer.
        _paused = !_paused;
        _pauseButton.Text = _paused ? "Retomar" : "Pausar";
        _sensorStatus.Text = _paused ? "Leitura pausada" : "Sensores ativos";
        _sensorStatus.ForeColor = _paused ? Theme.StatusWarning : Theme.Accent;
        if (_paused)
        {
            _sensorTimer.Stop();
        }
        else
        {
            _sensorTimer.Start();
            RefreshSensors();
        }
    }

    private void CopyReport()
    {
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard.
            // The catch turns that into a warning dialog.
            Clipboard.SetText(BuildReport());
            AppDialog.Show(this, "Relatório de diagnóstico copiado.", "SuperPack Ultimate", icon: MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível copiar.\n" + ex.Message, "SuperPack Ultimate", icon: MessageBoxIcon.Warning);
        }
    }

    private string BuildReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("SUPERPACK ULTIMATE — DIAGNÓSTICO AVANÇADO");
        sb.AppendLine("Computador: " + Environment.MachineName);
        sb.AppendLine("Gerado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
        sb.AppendLine();
        sb.AppendLine("SAÚDE DOS DISCOS");
        if (_disks.Count == 0)
        {
            sb.AppendLine("Nenhuma informação SMART disponível.");
        }
        foreach (DiskHealthInfo disk in _disks)
        {
            sb.AppendLine("• " + disk.Model + " — " + disk.Health);
            sb.AppendLine("  Temperatura: " + disk.Temperature + " | Vida: " + disk.Life);
            sb.AppendLine("  " + disk.Details);
            sb.AppendLine("  " + disk.AlertSummary);
        }
        sb.AppendLine();
        sb.AppendLine("SENSORES — INSTANTÂNEO");
        if (_sensors.Count == 0)
        {
            sb.AppendLine("Nenhuma leitura de sensor disponível.");
        }
        foreach (SensorReading reading in _sensors)
        {
            // Uses the page-tracked peak when one exists, otherwise the sensor's reported Maximum.
            float max = _maxByKey.TryGetValue(reading.Key, out float observed) ? observed : reading.Maximum;
            sb.AppendLine("• " + reading.DisplayName + ": " + reading.Format(reading.Value) + " (máximo " + reading.Format(max) + ")");
        }
        sb.AppendLine();
        sb.AppendLine("Leitura somente para diagnóstico. Nenhum teste SMART foi iniciado.");
        // TrimEnd drops the final newline added by AppendLine.
        return sb.ToString().TrimEnd();
    }

    private void OpenAutoruns()
    {
        string? path = ToolLocator.FindAutoruns();
        if (string.IsNullOrEmpty(path))
        {
            AppDialog.Show(this, "Autoruns não encontrado. Abra Otimização e use \"Preparar\".", "Autoruns", icon: MessageBoxIcon.Information);
            return;
        }
        try
        {
            // UseShellExecute lets the shell start the executable, and the working directory is
            // set to the tool's own folder.
            Process.Start(new ProcessStartInfo(path)
            {
                WorkingDirectory = Path.GetDirectoryName(path)!,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível abrir o Autoruns.\n" + ex.Message, "Autoruns", icon: MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Collapses line breaks into spaces so the message fits a one-line status label. A
    /// 100-character message with max 70 becomes its first 67 characters plus "…".
    /// </summary>
    private static string Short(string? message, int max)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "erro não identificado";
        }
        string value = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return value.Length <= max ? value : value[..(max - 3)] + "…";
    }

    /// <summary>
    /// Docking follows reverse add order: caption at the top, status under it, detail at the very
    /// bottom, the action row above detail, and the list filling what remains. The card with no
    /// detail has only the action row at the bottom.
    /// </summary>
    private RoundedPanel BuildCard(string caption, Label status, DarkListView list, Label? detail, ModernButton action, string source)
    {
        var card = new RoundedPanel
        {
            Radius = 14,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 12, 0),
            Padding = new Padding(16, 14, 16, 14)
        };

        var label = new Label { Text = caption, Dock = DockStyle.Top, Height = 22, ForeColor = Theme.Accent, Font = new Font(Theme.Family, 8f, FontStyle.Bold) };
        status.Dock = DockStyle.Top;

        var actionRow = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = Theme.Surface };
        // The button is placed by coordinates inside the row, while the source label docks to the
        // right edge.
        action.Location = new Point(0, 2);
        action.Size = new Size(150, 30);
        var sourceLabel = new Label { Text = source, Dock = DockStyle.Right, Width = 200, TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8f) };
        actionRow.Controls.Add(action);
        actionRow.Controls.Add(sourceLabel);

        list.Dock = DockStyle.Fill;
        card.Controls.Add(list);
        card.Controls.Add(actionRow);
        if (detail is not null)
        {
            detail.Dock = DockStyle.Bottom;
            card.Controls.Add(detail);
        }
        card.Controls.Add(status);
        card.Controls.Add(label);
        return card;
    }

    private Label SmallLabel(string text, Color color)
    {
        return new Label { Text = text, Height = 22, ForeColor = color, Font = new Font(Theme.Family, 8.5f) };
    }

    private ModernButton SmallButton(string text, Action onClick)
    {
        var btn = new ModernButton
        {
            Text = text,
            Radius = 8,
            Size = new Size(150, 30),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            FillColor = Color.FromArgb(18, 18, 22),
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private ModernButton Button(string text, bool primary, Action onClick)
    {
        var btn = new ModernButton
        {
            Text = text,
            Radius = 10,
            Size = new Size(160, 42),
            Margin = new Padding(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            FillColor = primary ? Theme.Accent : Theme.SurfaceHover,
            HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
            BorderColor = primary ? Theme.Accent : Theme.Border,
            ForeColor = primary ? Theme.OnAccent : Theme.Text
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// The field is cleared first so RefreshSensors sees null and stops reading. Dispose runs on
    /// the thread pool so the UI thread does not wait on it.
    /// </summary>
    private void DisposeMonitor()
    {
        SensorMonitor? monitor = _monitor;
        _monitor = null;
        if (monitor is not null)
        {
            ThreadPool.QueueUserWorkItem(_ => monitor.Dispose());
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so no tick can start a read during teardown.
            _sensorTimer.Stop();
            _sensorTimer.Dispose();
            DisposeMonitor();
        }
        base.Dispose(disposing);
    }
}
