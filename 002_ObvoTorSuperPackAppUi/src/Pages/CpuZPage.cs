/*
 * Builds a page that finds an external hardware-report executable through ToolLocator.FindCpuZ,
 * shows whether it was found, and offers four buttons: launch it, generate a report, open the
 * reports folder, and open a web page. RefreshToolStatus runs once in the constructor and again
 * each time the page becomes visible, and it turns the report button on or off depending on the
 * result. Each action looks up the executable again rather than keeping a path. Report generation
 * runs CpuZReport.Generate on a worker thread, and the _busy flag together with the button's
 * Enabled state stops a second run from starting while one is in progress.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Entrada do CPU-Z portátil. Mostra se a ferramenta está pronta e gera o
/// relatório detalhado com um clique. Não dispara benchmark.
/// </summary>
public sealed class CpuZPage : UserControl
{
    private readonly AppShell _shell;
    private readonly Label _toolStatus;
    private readonly Label _toolPath;
    private readonly Label _reportStatus;
    private readonly ModernButton _reportButton;
    /// <summary>
    /// True only while GenerateAsync is waiting on a report; it is set and cleared on the UI
    /// thread.
    /// </summary>
    private bool _busy;

    public CpuZPage(AppShell shell)
    {
        _shell = shell;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label
        {
            Text = "CPU-Z — HARDWARE DETALHADO",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle,
        };

        var subtitle = new Label
        {
            Text = "Somente informativo — não inicia benchmark nem teste de carga.",
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody,
        };

        // Status da ferramenta
        var statusCard = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 96,
            Radius = 14,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Padding = new Padding(18, 14, 18, 14),
            Margin = new Padding(0, 12, 0, 12),
        };

        statusCard.Controls.Add(new Label
        {
            Text = "CPU-Z DETECTADO",
            Dock = DockStyle.Top,
            Height = 20,
            ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold),
        });

        _toolStatus = new Label
        {
            Text = "Procurando o executável…",
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 10.5F, FontStyle.Bold),
        };

        _toolPath = new Label
        {
            Dock = DockStyle.Top,
            Height = 20,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8F),
        };

        statusCard.Controls.Add(_toolPath);
        statusCard.Controls.Add(_toolStatus);

        // O que o relatório cobre
        var featureCard = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 128,
            Radius = 14,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Padding = new Padding(18, 14, 18, 14),
            Margin = new Padding(0, 0, 0, 12),
        };

        featureCard.Controls.Add(new Label
        {
            Text = "ITENS PARA CONFERÊNCIA",
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = Theme.Accent,
            Font = new Font(Theme.Family, 8F, FontStyle.Bold),
        });

        featureCard.Controls.Add(new Label
        {
            Text =
                "•  Processador: clocks, multiplicador, caches e revisão\n" +
                "•  Placa-mãe: chipset, modelo e versão da BIOS\n" +
                "•  Memória: frequência, canais e timings atuais\n" +
                "•  SPD / EXPO: fabricante e perfis de cada módulo",
            Dock = DockStyle.Fill,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 9F),
        });
        // A Fill-docked child takes whatever space is left after the other docked children, so it
        // must be docked last, which means it has to sit at index 0. Moving the list label to
        // index 0 lets the Top-docked heading claim its 22 pixels first.
        featureCard.Controls.SetChildIndex(featureCard.Controls[1], 0);

        _reportStatus = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5F),
            Text = "Os relatórios são salvos em " + CpuZReport.ReportsFolder + ".",
        };

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Theme.Background,
        };

        actions.Controls.Add(Button("Abrir CPU-Z", false, () => OpenCpuZ()));
        // The lambda discards the Task returned by GenerateAsync, which is why GenerateAsync
        // catches its own exceptions.
        _reportButton = Button("Gerar relatório", true, () => GenerateAsync());
        actions.Controls.Add(_reportButton);
        actions.Controls.Add(Button("Abrir relatórios", false, () => OpenReportsFolder()));
        actions.Controls.Add(Button("Site oficial", false, () => Open("https://www.cpuid.com/softwares/cpu-z.html")));

        // WinForms docks children from the highest collection index down, so the control added
        // last claims its edge first. Adding them in reverse puts the title at the very top, then
        // the subtitle, with the actions row on the bottom, and leaves _reportStatus to take the
        // next top slot after the two cards.
        Controls.Add(_reportStatus);
        Controls.Add(featureCard);
        Controls.Add(statusCard);
        Controls.Add(actions);
        Controls.Add(subtitle);
        Controls.Add(title);

        // This must come after _reportButton has been created, because RefreshToolStatus sets its
        // Enabled property.
        RefreshToolStatus();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);

        // Após extrair as ferramentas em outra tela, esta aqui pode reaparecer atualizada.
        if (Visible) RefreshToolStatus();
    }

    private void RefreshToolStatus()
    {
        string? cpuZ = ToolLocator.FindCpuZ();

        // A null or empty path counts as not found. The report button is disabled and the path
        // label holds a hint instead of a path.
        if (string.IsNullOrEmpty(cpuZ))
        {
            _toolStatus.Text = "CPU-Z não encontrado";
            _toolStatus.ForeColor = Theme.StatusWarning;
            _toolPath.Text = "Abra Otimização e use \"Preparar\" para extrair as ferramentas.";
            _reportButton.Enabled = false;

            return;
        }

        string version = "";

        // Any failure while reading the version info is ignored, which leaves version empty so the
        // status text still reports the tool as found.
        try
        {
            version = CpuZReport.FormatVersion(FileVersionInfo.GetVersionInfo(cpuZ).FileVersion ?? "");
        }
        catch
        {
        }

        // With an empty version the text falls back to the word "encontrado"; otherwise the
        // formatted version is placed in the same spot.
        _toolStatus.Text = "CPU-Z " + (string.IsNullOrEmpty(version) ? "encontrado" : version) + " — pronto para uso";
        _toolStatus.ForeColor = Theme.Accent;
        _toolPath.Text = cpuZ;
        _reportButton.Enabled = true;
    }

    private void OpenCpuZ()
    {
        string? cpuZ = ToolLocator.FindCpuZ();

        // If the executable has disappeared since the page was shown, the refresh updates the
        // labels and disables the report button instead of attempting a launch.
        if (string.IsNullOrEmpty(cpuZ))
        {
            RefreshToolStatus();
            return;
        }

        try
        {
            // The working directory is set to the executable's own folder, and shell execution
            // lets the OS handle the launch.
            Process.Start(new ProcessStartInfo(cpuZ)
            {
                WorkingDirectory = Path.GetDirectoryName(cpuZ),
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível abrir o CPU-Z.\n" + ex.Message, "CPU-Z",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task GenerateAsync()
    {
        // This guard is a second barrier against re-entry alongside the disabled button.
        if (_busy) return;

        string? cpuZ = ToolLocator.FindCpuZ();

        if (string.IsNullOrEmpty(cpuZ))
        {
            RefreshToolStatus();
            return;
        }

        _busy = true;
        _reportButton.Enabled = false;
        _reportStatus.Text = "Gerando relatório detalhado com o CPU-Z…";
        _reportStatus.ForeColor = Theme.Accent;

        try
        {
            // O CPU-Z leva alguns segundos para enumerar o hardware — não trava a tela.
            CpuZReportResult result = await Task.Run(() => CpuZReport.Generate(cpuZ));

            // A non-empty Error marks a failed run, and in that case FilePath is not used.
            if (!string.IsNullOrEmpty(result.Error))
            {
                _reportStatus.Text = "Não foi possível gerar o relatório.";
                _reportStatus.ForeColor = Theme.StatusWarning;
                AppDialog.Show(this, result.Error, "Relatório CPU-Z", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return;
            }

            _reportStatus.Text = "Relatório criado: " + Path.GetFileName(result.FilePath);
            _reportStatus.ForeColor = Theme.Accent;

            if (AppDialog.Show(
                    this,
                    "Relatório criado com sucesso.\n\n" + result.FilePath + "\n\nAbrir agora?",
                    "Relatório CPU-Z",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // Open ignores any failures, so a report that cannot be opened produces no
                // message.
                Open(result.FilePath);
            }
        }
        catch (Exception ex)
        {
            _reportStatus.Text = "Falhou: " + ex.Message;
            _reportStatus.ForeColor = Theme.StatusWarning;
        }
        finally
        {
            _busy = false;
            _reportButton.Enabled = true;
        }
    }

    private void OpenReportsFolder()
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, and it guarantees that
            // the shell has a real folder to open. Any exception, including one from an invalid
            // path, is swallowed.
            Directory.CreateDirectory(CpuZReport.ReportsFolder);
            Open(CpuZReport.ReportsFolder);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shell execution passes files, folders and web addresses to their default handlers. Failures
    /// are dropped silently, and callers rely on that.
    /// </summary>
    private static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private ModernButton Button(string text, bool primary, Action onClick)
    {
        var button = new ModernButton
        {
            Text = text,
            Radius = 10,
            Size = new Size(160, 42),
            Margin = new Padding(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9F, FontStyle.Bold),
        };

        // Primary buttons use the accent colours, while secondary ones use surface colours with a
        // neutral border.
        button.FillColor = primary ? Theme.Accent : Theme.SurfaceHover;
        button.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
        button.BorderColor = primary ? Theme.Accent : Theme.Border;
        button.ForeColor = primary ? Theme.OnAccent : Theme.Text;
        // The supplied action is wrapped so that the button's sender and event arguments are
        // ignored.
        button.Click += (_, _) => onClick();

        return button;
    }
}
