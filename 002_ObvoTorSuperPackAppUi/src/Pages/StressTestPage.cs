/*
 * Builds a page that times a stability test the user runs by hand in an external load-test tool,
 * while a second tool shows sensor readings. The constructor lays out two tool cards, a countdown
 * card, a checklist and report buttons, then looks for both executables in a fixed list of
 * folders. While the page is visible, a 2-second timer refreshes the tool cards. StartTimer fixes
 * a deadline and a 250 ms timer drives CountdownTick until expiry or StopTimer. The flags _running
 * and _completed and the start and finish times are shared by UpdateConclusion and by the report
 * text that is saved to a file or copied.
 */
using System.Diagnostics;
using System.Text;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Diagnostics;
using Timer = System.Windows.Forms.Timer;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Teste de estabilidade. Usa OCCT e HWiNFO: o usuário configura e inicia
/// o teste no OCCT, nós cronometramos.
/// </summary>
public sealed class StressTestPage : UserControl
{
    /// <summary>
    /// Minute values matched by position to the four combo box items added below; SelectedMinutes
    /// reads this array by the selected index, so a new item needs a matching entry in the same
    /// position.
    /// </summary>
    private static readonly int[] DurationsMin = { 10, 15, 30, 60 };

    /// <summary>
    /// The card labels and buttons are assigned through the out parameters of BuildToolCard, which
    /// the constructor may do with readonly fields.
    /// </summary>
    private readonly Label _occtStatus, _occtPath, _hwStatus, _hwPath;
    private readonly ModernButton _occtOpen, _hwOpen;
    private readonly ComboBox _duration;
    private readonly Label _countdown, _timerStatus, _result;
    private readonly ModernProgressBar _progress;
    private readonly CheckBox _noErrors, _temps, _stability, _visuals;
    /// <summary>
    /// _countdownTimer runs CountdownTick every 250 ms during a run. _processTimer refreshes the
    /// tool cards every 2 s, but only while the page is visible. Both are WinForms timers, so their
    /// ticks run on the UI thread.
    /// </summary>
    private readonly Timer _countdownTimer, _processTimer;

    /// <summary>
    /// _total is the programmed duration and _endsAt the wall-clock deadline; remaining time and
    /// progress are derived from both.
    /// </summary>
    private TimeSpan _total;
    private DateTime _endsAt;
    /// <summary>
    /// _startedAt stays null until the first StartTimer, and the report then prints "não iniciado".
    /// Each start resets _finishedAt to null.
    /// </summary>
    private DateTime? _startedAt, _finishedAt;
    /// <summary>
    /// _running is true only between StartTimer and a stop or expiry. _completed is set only when
    /// the countdown reaches zero, and StopTimer clears it.
    /// </summary>
    private bool _running, _completed;

    /// <summary>
    /// An empty string means "not found". FindTool returns "" on a miss, and every reader checks
    /// IsNullOrEmpty before using the path.
    /// </summary>
    private string _occt = "", _hwinfo = "";

    public StressTestPage(AppShell shell)
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label
        {
            Text = "TESTE DE ESTABILIDADE",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle
        };
        var subtitle = new Label
        {
            Text = "O início e a parada da carga continuam sob seu controle dentro do OCCT.",
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody
        };

        // Ferramentas
        var tools = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 150,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Background,
            Margin = new Padding(0, 12, 0, 12)
        };
        tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        // The locate lambda passes the field by ref, so a path picked in the dialog is written
        // straight into _occt. The open lambda reads the field at click time, so it always uses
        // the latest path.
        tools.Controls.Add(BuildToolCard("OCCT", "Teste de carga e detecção de erros",
            out _occtStatus, out _occtPath, out _occtOpen,
            () => OpenTool(_occt, "OCCT"),
            () => Locate(ref _occt, "OCCT.exe")), 0, 0);

        tools.Controls.Add(BuildToolCard("HWiNFO", "Sensores, temperaturas e clocks",
            out _hwStatus, out _hwPath, out _hwOpen,
            () => OpenTool(_hwinfo, "HWiNFO"),
            () => Locate(ref _hwinfo, "HWiNFO64.exe")), 1, 0);

        // Cronômetro
        var timerCard = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 170,
            Radius = 12,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Padding = new Padding(18, 12, 18, 12),
            Margin = new Padding(0, 0, 0, 12)
        };
        timerCard.Controls.Add(new Label
        {
            Text = "CRONÔMETRO SOLRITRA",
            Location = new Point(0, 0),
            AutoSize = true,
            ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold)
        });
        timerCard.Controls.Add(new Label
        {
            Text = "1. Abra os dois programas.  2. Inicie o teste no OCCT.  " +
                   "3. Clique em Iniciar cronômetro.",
            Location = new Point(0, 24),
            Size = new Size(460, 40),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9F)
        });

        timerCard.Controls.Add(new Label
        {
            Text = "DURAÇÃO",
            Location = new Point(470, 6),
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold)
        });
        _duration = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.SurfaceHover,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 9F),
            Location = new Point(470, 28),
            Size = new Size(120, 27)
        };
        // The order must match DurationsMin. Index 1 is 15 minutes, which matches the initial
        // "00:15:00" countdown text.
        _duration.Items.AddRange(new object[] { "10 minutos", "15 minutos", "30 minutos", "60 minutos" });
        _duration.SelectedIndex = 1;
        // During a run the countdown is left alone. The combo box is also disabled then, from
        // StartTimer until a stop or expiry.
        _duration.SelectedIndexChanged += (_, _) => { if (!_running) ResetCountdown(); };
        timerCard.Controls.Add(_duration);

        _countdown = new Label
        {
            Text = "00:15:00",
            Location = new Point(600, 6),
            Size = new Size(220, 50),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 24F, FontStyle.Bold)
        };
        timerCard.Controls.Add(_countdown);

        _progress = new ModernProgressBar
        {
            Location = new Point(0, 74),
            Size = new Size(824, 9),
            TrackColor = Color.FromArgb(31, 43, 51),
            ProgressColor = Theme.Accent,
            Minimum = 0,
            Maximum = 100
        };
        timerCard.Controls.Add(_progress);

        timerCard.Controls.Add(SmallButton("Iniciar cronômetro", true, new Point(0, 96), StartTimer));
        timerCard.Controls.Add(SmallButton("Parar cronômetro", false, new Point(190, 96), StopTimer));
        _timerStatus = new Label
        {
            Text = "Aguardando o início do teste",
            Location = new Point(370, 96),
            Size = new Size(450, 38),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5F)
        };
        timerCard.Controls.Add(_timerStatus);
        // Keeps the bar 36 px narrower than the card, matching the card's 18 px left and right
        // padding.
        timerCard.Resize += (_, _) => _progress.Width = timerCard.Width - 36;

        // Checklist
        var result = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 120,
            Radius = 12,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Padding = new Padding(18, 12, 18, 12)
        };
        result.Controls.Add(new Label
        {
            Text = "CHECKLIST DO RESULTADO",
            Location = new Point(0, 0),
            AutoSize = true,
            ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold)
        });
        _noErrors = Check("OCCT sem erros", new Point(0, 28));
        _temps = Check("Temperaturas dentro do esperado", new Point(230, 28));
        _stability = Check("Sem travamentos ou reinicializações", new Point(0, 56));
        _visuals = Check("Sem artefatos visuais", new Point(330, 56));
        // Every checkbox toggle recomputes the result label, so the verdict always follows the
        // current checklist.
        foreach (var check in new[] { _noErrors, _temps, _stability, _visuals })
            check.CheckedChanged += (_, _) => UpdateConclusion();
        result.Controls.AddRange(new Control[] { _noErrors, _temps, _stability, _visuals });

        _result = new Label
        {
            Text = "RESULTADO PENDENTE",
            Location = new Point(560, 24),
            Size = new Size(250, 56),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.StatusWarning,
            BackColor = Color.FromArgb(8, 13, 18),
            Font = new Font(Theme.Family, 10F, FontStyle.Bold)
        };
        result.Controls.Add(_result);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Theme.Background
        };
        actions.Controls.Add(Wide("Salvar relatório", true, () => _ = SaveReportAsync()));
        actions.Controls.Add(Wide("Copiar relatório", false, () => _ = CopyReportAsync()));

        // WinForms docks the last-added control first, so title ends up topmost, then subtitle,
        // tools, timerCard and result, while actions sits at the bottom.
        Controls.Add(result);
        Controls.Add(timerCard);
        Controls.Add(tools);
        Controls.Add(actions);
        Controls.Add(subtitle);
        Controls.Add(title);

        _countdownTimer = new Timer { Interval = 250 };
        _countdownTimer.Tick += (_, _) => CountdownTick();

        _processTimer = new Timer { Interval = 2000 };
        _processTimer.Tick += (_, _) => UpdateToolCards();

        // The folder search runs only here. Later refreshes recheck the stored paths and do not
        // search again.
        DetectTools();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Showing the page refreshes the cards at once instead of waiting up to 2 s for the first
        // tick. Hiding it stops the polling.
        if (Visible) { _processTimer.Start(); UpdateToolCards(); }
        else _processTimer.Stop();
    }

    // ------------------------------------------------------------------
    // Ferramentas
    // ------------------------------------------------------------------

    private void DetectTools()
    {
        _occt = FindTool("OCCT.exe");
        _hwinfo = FindTool("HWiNFO64.exe");
        UpdateToolCards();
    }

    /// <summary>
    /// Tries a fixed list of candidate paths in order and returns the first that exists, or "" if
    /// none does. For "OCCT.exe" the name without extension is "OCCT", so the Program Files
    /// candidates become ProgramFiles\OCCT\OCCT.exe and the same under the x86 folder.
    /// </summary>
    private static string FindTool(string name)
    {
        var newUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "NewUser");
        var baseDir = AppContext.BaseDirectory;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var plain = Path.GetFileNameWithoutExtension(name);

        foreach (var path in new[]
        {
            Path.Combine(SolritraInfo.WorkDir, name),
            Path.Combine(newUser, name),
            Path.Combine(baseDir, name),
            Path.Combine(baseDir, "Ferramentas", name),
            Path.Combine(programFiles, plain, name),
            Path.Combine(programFilesX86, plain, name)
        })
        {
            if (File.Exists(path)) return path;
        }
        return "";
    }

    private void UpdateToolCards()
    {
        UpdateCard(_occt, "OCCT", _occtStatus, _occtPath, _occtOpen);
        UpdateCard(_hwinfo, "HWiNFO", _hwStatus, _hwPath, _hwOpen);
    }

    private void UpdateCard(string path, string name, Label status, Label pathLabel, ModernButton open)
    {
        // File.Exists is checked on every refresh, so an executable that was moved or deleted
        // turns its card back to the warning state and disables its open button.
        var found = !string.IsNullOrEmpty(path) && File.Exists(path);
        open.Enabled = found;

        if (!found)
        {
            status.Text = $"{name} não localizado";
            status.ForeColor = Theme.StatusWarning;
            pathLabel.Text = "Use \"Localizar…\" para selecionar o executável.";
            return;
        }

        var version = FileVersion(path);
        var running = ProcessRunning(path);
        // A running tool with version 1.2 shows "Em execução • v1.2". A tool that is found but
        // idle and has no version shows only "Localizado".
        status.Text = (running ? "Em execução" : "Localizado") + (version == "" ? "" : $" • v{version}");
        status.ForeColor = running ? Theme.Accent : Theme.Text;
        pathLabel.Text = path;
    }

    private static string FileVersion(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // Uses FileVersion when present, falls back to ProductVersion, and otherwise returns
            // "". Any exception while reading the version also gives "".
            return string.IsNullOrEmpty(info.FileVersion) ? info.ProductVersion ?? "" : info.FileVersion;
        }
        catch { return ""; }
    }

    private static bool ProcessRunning(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // Matches by process name only (the file name without extension), so any process with
            // that name counts, wherever it was started from. Each returned Process is disposed to
            // release its handle.
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
            var any = procs.Length > 0;
            foreach (var p in procs) p.Dispose();
            return any;
        }
        catch { return false; }
    }

    private void OpenTool(string path, string name)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            AppDialog.Show(this, $"{name} não foi localizado. Use \"Localizar…\".",
                "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // Starts the program through the shell, with its own folder as the working directory.
            Process.Start(new ProcessStartInfo(path)
            {
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = true
            });
            _timerStatus.Text = $"{name} aberto. Configure o teste no programa.";
            _timerStatus.ForeColor = Theme.Accent;
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, $"Não foi possível abrir {name}.\n{ex.Message}",
                "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Locate(ref string target, string expectedName)
    {
        // The first filter entry accepts only the exact expected file name, and the second allows
        // any .exe. The dialog opens in the current target's folder, or else in
        // SolritraInfo.WorkDir if that exists. On cancel the target is left unchanged, but the
        // cards are still refreshed.
        using var dialog = new OpenFileDialog
        {
            Title = "Localizar " + expectedName,
            Filter = expectedName + "|" + expectedName + "|Aplicativos (*.exe)|*.exe",
            CheckFileExists = true
        };
        if (!string.IsNullOrEmpty(target) && File.Exists(target))
            dialog.InitialDirectory = Path.GetDirectoryName(target);
        else if (Directory.Exists(SolritraInfo.WorkDir))
            dialog.InitialDirectory = SolritraInfo.WorkDir;

        if (dialog.ShowDialog(this) == DialogResult.OK)
            target = dialog.FileName;
        UpdateToolCards();
    }

    // ------------------------------------------------------------------
    // Cronômetro
    // ------------------------------------------------------------------

    private int SelectedMinutes()
    {
        var index = _duration.SelectedIndex;
        // An index outside the array, such as -1 when nothing is selected, falls back to 15
        // minutes.
        return index >= 0 && index < DurationsMin.Length ? DurationsMin[index] : 15;
    }

    private void ResetCountdown()
    {
        // Called only when the duration changes outside a run. It resets the display to the full
        // duration with an empty bar.
        _total = TimeSpan.FromMinutes(SelectedMinutes());
        _countdown.Text = FormatTime(_total);
        _progress.Value = 0;
    }

    private void StartTimer()
    {
        // A second click during a run is ignored, so the deadline is not reset.
        if (_running) return;

        // The confirmation dialog appears only when no load-test process is found. Its default
        // button is No, and any answer other than Yes cancels the start.
        if (!ProcessRunning(_occt) && AppDialog.Show(this,
                "O OCCT não parece estar em execução. Abra e inicie o teste antes.\n\n" +
                "Iniciar o cronômetro mesmo assim?", "Teste de estabilidade",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        _total = TimeSpan.FromMinutes(SelectedMinutes());
        // The deadline is fixed once from the wall clock. Each tick measures against it, so late
        // or skipped ticks do not add drift.
        _endsAt = DateTime.Now + _total;
        _startedAt = DateTime.Now;
        _finishedAt = null;
        _running = true;
        _completed = false;
        _duration.Enabled = false;
        _progress.Value = 0;
        _countdown.Text = FormatTime(_total);
        _timerStatus.Text = "Teste em andamento — observe o HWiNFO";
        _timerStatus.ForeColor = Theme.Accent;
        _result.Text = "TESTE EM ANDAMENTO";
        _result.ForeColor = Theme.Accent;
        _countdownTimer.Start();
    }

    private void StopTimer()
    {
        // Stopping with nothing running only updates the status text and leaves the times and the
        // verdict as they were.
        if (!_running)
        {
            _timerStatus.Text = "Nenhum cronômetro em andamento";
            return;
        }
        _countdownTimer.Stop();
        _running = false;
        // Clearing _completed makes later checklist changes report "TESTE INTERROMPIDO" unless all
        // four boxes are ticked. The verdict label is set here directly instead of through
        // UpdateConclusion.
        _completed = false;
        _finishedAt = DateTime.Now;
        _duration.Enabled = true;
        _timerStatus.Text = "Cronômetro interrompido — o OCCT não foi fechado";
        _timerStatus.ForeColor = Theme.StatusWarning;
        _result.Text = "TESTE INTERROMPIDO";
        _result.ForeColor = Theme.StatusWarning;
    }

    private void CountdownTick()
    {
        var remaining = _endsAt - DateTime.Now;
        // The timer is stopped before the modal dialog, because a modal dialog keeps processing
        // messages and ticks would keep firing behind it. UpdateConclusion runs after _running is
        // cleared, so it gives either an approval or "REVISÃO PENDENTE".
        if (remaining <= TimeSpan.Zero)
        {
            _countdown.Text = "00:00:00";
            _progress.Value = 100;
            _countdownTimer.Stop();
            _running = false;
            _completed = true;
            _finishedAt = DateTime.Now;
            _duration.Enabled = true;
            _timerStatus.Text = "Tempo concluído — pare o teste no OCCT e confira os sensores";
            _timerStatus.ForeColor = Theme.Accent;
            UpdateConclusion();
            // A failure to play the sound is ignored, so the completion dialog still appears.
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            AppDialog.Show(this,
                "O tempo programado terminou.\n\nPare o teste no OCCT e preencha o checklist.",
                "Teste de estabilidade", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _countdown.Text = FormatTime(remaining);
        // Example: with _total 900 s and 600 s remaining, elapsed is 300 and 300*100/900 = 33.3
        // rounds to 33. The result is clamped to 0–100 for the bar.
        var elapsed = (_total - remaining).TotalSeconds;
        var percent = _total.TotalSeconds <= 0 ? 0 : (int)Math.Round(elapsed * 100 / _total.TotalSeconds);
        _progress.Value = Math.Max(0, Math.Min(100, percent));
    }

    // ------------------------------------------------------------------
    // Resultado e relatório
    // ------------------------------------------------------------------

    private void UpdateConclusion()
    {
        // Checks in priority order: a running test; all four boxes ticked (approved, even if the
        // timer was never started or was interrupted); started but not completed (interrupted);
        // then completed for "REVISÃO PENDENTE" or never started for "RESULTADO PENDENTE".
        if (_running) { _result.Text = "TESTE EM ANDAMENTO"; _result.ForeColor = Theme.Accent; return; }
        if (_noErrors.Checked && _temps.Checked && _stability.Checked && _visuals.Checked)
        {
            _result.Text = "APROVADO NO CHECKLIST";
            _result.ForeColor = Theme.Accent;
        }
        else if (_startedAt != null && !_completed)
        {
            _result.Text = "TESTE INTERROMPIDO";
            _result.ForeColor = Theme.StatusWarning;
        }
        else
        {
            _result.Text = _completed ? "REVISÃO PENDENTE" : "RESULTADO PENDENTE";
            _result.ForeColor = Theme.StatusWarning;
        }
    }

    private async Task SaveReportAsync()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The default folder is Documents\SOLRITRA\Relatorios.
        var initial = Path.Combine(documents, "SOLRITRA", "Relatorios");
        // If the SOLRITRA\Relatorios folder cannot be created, the dialog opens in Documents instead.
        try { Directory.CreateDirectory(initial); } catch { initial = documents; }

        using var dialog = new SaveFileDialog
        {
            Title = "Salvar relatório do teste SOLRITRA",
            Filter = "Arquivo de texto (*.txt)|*.txt",
            InitialDirectory = initial,
            FileName = $"Teste SOLRITRA - {Environment.MachineName} - {DateTime.Now:yyyy-MM-dd HH-mm}.txt"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The report is built only after the user confirms a file name, so cancelling skips
            // the hardware collection.
            var report = await BuildReportAsync();
            // UTF8Encoding(true) writes a byte-order mark, which helps Windows text editors detect
            // UTF-8 and show the accented text correctly.
            File.WriteAllText(dialog.FileName, report, new UTF8Encoding(true));
            _timerStatus.Text = "Relatório salvo com sucesso";
            _timerStatus.ForeColor = Theme.Accent;
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível salvar.\n" + ex.Message,
                "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task CopyReportAsync()
    {
        try
        {
            // The continuation after await resumes on the UI synchronization context, so the
            // clipboard and labels are touched from the UI thread. Any failure, including a busy
            // clipboard, shows a warning dialog.
            Clipboard.SetText(await BuildReportAsync());
            _timerStatus.Text = "Relatório copiado!";
            _timerStatus.ForeColor = Theme.Accent;
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível copiar.\n" + ex.Message,
                "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task<string> BuildReportAsync()
    {
        HardwareSnapshot? hw = null;
        // Hardware collection runs on a thread-pool task. If it fails, hw stays null and the
        // hardware section is left out of the report.
        try { hw = await Task.Run(HardwareSnapshot.Collect); } catch { }

        var text = new StringBuilder();
        text.AppendLine("SUPERPACK ULTIMATE — TESTE DE ESTABILIDADE");
        text.AppendLine("Computador: " + Environment.MachineName);
        text.AppendLine("Relatório gerado em: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        text.AppendLine();
        text.AppendLine("EXECUÇÃO");
        // Reads the combo box selection at the time the report is built.
        text.AppendLine("Duração programada: " + SelectedMinutes() + " minutos");
        text.AppendLine("Início: " + Fmt(_startedAt));
        text.AppendLine("Término: " + Fmt(_finishedAt));
        // Copies the verdict label as it is shown, whichever of StartTimer, StopTimer,
        // CountdownTick or UpdateConclusion set it last.
        text.AppendLine("Situação: " + _result.Text);
        text.AppendLine();
        text.AppendLine("FERRAMENTAS");
        text.AppendLine("OCCT: " + Describe(_occt));
        text.AppendLine("HWiNFO: " + Describe(_hwinfo));
        text.AppendLine();
        text.AppendLine("CHECKLIST");
        text.AppendLine(Mark(_noErrors.Checked) + " OCCT sem erros");
        text.AppendLine(Mark(_temps.Checked) + " Temperaturas dentro do esperado");
        text.AppendLine(Mark(_stability.Checked) + " Sem travamentos ou reinicializações");
        text.AppendLine(Mark(_visuals.Checked) + " Sem artefatos visuais");
        text.AppendLine();

        if (hw != null)
        {
            text.AppendLine(hw.ToText());
            text.AppendLine();
        }

        text.AppendLine("Observação: o início, a configuração e a parada da carga " +
            "foram controlados manualmente no OCCT.");
        // TrimEnd removes the trailing newline that the last AppendLine adds.
        return text.ToString().TrimEnd();
    }

    private static string Describe(string path)
    {
        // Gives "v1.2 — <path>" when a version is found, only the path when it is not, and "não
        // localizado" for an empty or missing path.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "não localizado";
        var version = FileVersion(path);
        return (version == "" ? "" : $"v{version} — ") + path;
    }

    /// <summary>
    /// Produces a fixed-width mark, so the checklist lines in the report stay aligned.
    /// </summary>
    private static string Mark(bool value) => value ? "[OK]" : "[  ]";

    private static string Fmt(DateTime? value) =>
        value == null ? "não iniciado" : value.Value.ToString("dd/MM/yyyy HH:mm:ss");

    private static string FormatTime(TimeSpan value)
    {
        // Hours come from the floored TotalHours, so a 60-minute duration shows "01:00:00" and
        // values over 24 hours do not wrap. Zero and negative values are handled in CountdownTick
        // before this is called.
        var hours = (int)Math.Floor(value.TotalHours);
        return $"{hours:00}:{value.Minutes:00}:{value.Seconds:00}";
    }

    // ------------------------------------------------------------------
    // Componentes
    // ------------------------------------------------------------------

    private RoundedPanel BuildToolCard(string name, string description, out Label status,
        out Label pathLabel, out ModernButton open, Action onOpen, Action onLocate)
    {
        // Returns the card and hands the status label, path label and open button back through out
        // parameters so UpdateCard can change them later. The locate button is not returned
        // because it stays enabled. The status shows "Procurando…" until the first refresh
        // replaces it.
        var card = new RoundedPanel
        {
            Radius = 12,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 12, 0),
            Padding = new Padding(16, 12, 16, 12)
        };
        card.Controls.Add(new Label
        {
            Text = name, Location = new Point(16, 12), AutoSize = true,
            ForeColor = Theme.Accent, Font = new Font(Theme.Family, 8F, FontStyle.Bold)
        });
        card.Controls.Add(new Label
        {
            Text = description, Location = new Point(16, 32), AutoSize = true,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8F)
        });
        status = new Label
        {
            Text = "Procurando…", Location = new Point(16, 52), Size = new Size(360, 24),
            ForeColor = Theme.Text, Font = new Font(Theme.Family, 10.5F, FontStyle.Bold)
        };
        card.Controls.Add(status);
        pathLabel = new Label
        {
            Location = new Point(16, 76), Size = new Size(360, 20), AutoEllipsis = true,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 7.5F)
        };
        card.Controls.Add(pathLabel);
        // UpdateCard enables this button only when the stored path exists.
        open = SmallButton("Abrir", false, new Point(16, 100), onOpen);
        open.Size = new Size(100, 30);
        card.Controls.Add(open);
        var locate = SmallButton("Localizar…", false, new Point(126, 100), onLocate);
        locate.Size = new Size(110, 30);
        card.Controls.Add(locate);
        return card;
    }

    /// <summary>
    /// Builds the checklist boxes with a Surface background so they blend into the rounded panel.
    /// </summary>
    private CheckBox Check(string text, Point location) => new()
    {
        Text = text, AutoSize = true, Location = location,
        ForeColor = Theme.Text, BackColor = Theme.Surface,
        Font = new Font(Theme.Family, 8.5F)
    };

    /// <summary>
    /// The primary flag chooses accent colors. A secondary button uses the same color for fill and
    /// hover, so it does not change on hover. The Click handler forwards to the given action.
    /// </summary>
    private ModernButton SmallButton(string text, bool primary, Point location, Action onClick)
    {
        var button = new ModernButton
        {
            Text = text, Radius = 9, Location = location,
            Size = new Size(175, 36), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9F, FontStyle.Bold)
        };
        button.FillColor = primary ? Theme.Accent : Theme.SurfaceHover;
        button.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
        button.BorderColor = primary ? Theme.Accent : Theme.Border;
        button.ForeColor = primary ? Theme.OnAccent : Theme.Text;
        button.Click += (_, _) => onClick();
        return button;
    }

    private ModernButton Wide(string text, bool primary, Action onClick)
    {
        // The location is Point.Empty because the FlowLayoutPanel places these buttons. Only the
        // size and right margin are changed here.
        var button = SmallButton(text, primary, Point.Empty, onClick);
        button.Size = new Size(170, 42);
        button.Margin = new Padding(0, 0, 8, 0);
        return button;
    }

    protected override void Dispose(bool disposing)
    {
        // Both timers are stopped and disposed so no tick can reach controls that are being
        // disposed.
        if (disposing)
        {
            _countdownTimer.Stop();
            _countdownTimer.Dispose();
            _processTimer.Stop();
            _processTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
