using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Engine;
using ObvoTor.SuperPack.Core.History;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.App.Ui.Dialogs;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class OptimizationRunPage : UserControl
{
    private readonly AppShell _shell;
    private readonly ModernProgressBar _bar;
    private readonly Label _percent;
    private readonly RichTextBox _log;
    private readonly ModernButton _startButton;
    private readonly ModernButton _backButton;
    private CancellationTokenSource? _cts;
    private bool _running;

    public OptimizationRunPage(AppShell shell)
    {
        _shell = shell;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label { Text = "OTIMIZAÇÃO DO WINDOWS", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Text, Font = Theme.FontTitle };
        var sub = new Label { Text = "Executa os componentes, drivers, programas e ajustes do padrão SOLRITRA. O Explorer é reiniciado durante o processo.", Dock = DockStyle.Top, Height = 34, ForeColor = Theme.TextMuted, Font = Theme.FontBody };
        var barRow = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Background };
        _bar = new ModernProgressBar { Location = new Point(0, 12), Size = new Size(680, 14), TrackColor = Color.FromArgb(31, 43, 51), ProgressColor = Theme.Accent, Minimum = 0, Maximum = 100 };
        _percent = new Label { Location = new Point(692, 4), Size = new Size(120, 26), ForeColor = Theme.TextMuted, Font = Theme.FontStrong, Text = "0%" };
        barRow.Controls.Add(_bar);
        barRow.Controls.Add(_percent);
        barRow.Resize += (_, _) => _bar.Width = Math.Max(240, barRow.Width - 130);
        _log = new RichTextBox { Dock = DockStyle.Fill, BackColor = Theme.Surface, ForeColor = Theme.TextMuted, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Consolas", 9F), Margin = new Padding(0, 12, 0, 12) };

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Background };
        _startButton = new ModernButton { Text = "Iniciar otimização", Radius = 12, Size = new Size(200, 46), Margin = new Padding(0, 0, 12, 0), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 10F, FontStyle.Bold), FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent, ForeColor = Theme.OnAccent };
        _startButton.Click += async (_, _) => await StartAsync();
        _backButton = new ModernButton { Text = "Voltar ao fluxo", Radius = 12, Size = new Size(160, 46), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9F, FontStyle.Bold), FillColor = Theme.SurfaceHover, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border, ForeColor = Theme.Text };
        _backButton.Click += (_, _) => { if (!_running) _shell.NavigateTo("otimizacao.assistente"); };
        footer.Controls.Add(_startButton);
        footer.Controls.Add(_backButton);

        Controls.Add(_log);
        Controls.Add(barRow);
        Controls.Add(footer);
        Controls.Add(sub);
        Controls.Add(title);
    }

    private async Task StartAsync()
    {
        if (_running)
            return;
        var root = SolritraInfo.WorkDir;
        if (new Core.Payload.PayloadInstaller(null, null).CheckState() != Core.Payload.PayloadState.Ok
            && AppDialog.Show(this, "Os arquivos auxiliares ainda não foram preparados.\n\nIr para o Preparar (em Otimização) agora?", "Otimização do Windows", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
            _shell.NavigateTo("otimizacao.preparar");
            return;
        }
        if (AppDialog.Show(this, "A otimização vai alterar energia, rede, Registro e inicialização, reiniciar o Explorer e remover C:\\Windows.old.\n\nUm ponto de restauração será criado automaticamente antes de começar.\n\nIniciar agora?", "Otimização do Windows", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        _running = true;
        _startButton.Enabled = false;
        _backButton.Enabled = false;
        _log.Clear();
        _bar.Value = 0;
        _percent.Text = "0%";

        Append("» Criando ponto de restauração…");
        var restore = await SystemActions.CreateRestorePointAsync("SOLRITRA - Antes da otimizacao completa");
        Append(restore ? "✓ Ponto de restauração criado." : "! Não foi possível criar o ponto de restauração (verifique a Proteção do Sistema). Continuando mesmo assim.");

        _cts = new CancellationTokenSource();
        var engine = new SolritraEngine();
        engine.StepChanged += (_, s) => UiPost(() => OnStep(s));
        engine.OutputReceived += (_, line) => UiPost(() => Append(line));
        int exit;
        try
        {
            exit = await engine.RunAsync(root, true, _cts.Token, null);
        }
        catch (OperationCanceledException)
        {
            SystemActions.RestartExplorer();
            Append("— cancelado —");
            exit = -1;
        }
        catch (Exception ex)
        {
            Append("ERRO: " + ex.Message);
            exit = -1;
        }
        _running = false;
        _startButton.Enabled = true;
        _backButton.Enabled = true;
        if (exit == 0)
        {
            WorkflowProgress.SaveStep(1, "OTIMIZAÇÃO CONCLUÍDA");
            Append("");
            Append("Concluído. Etapa 2 registrada no fluxo.");
        }
        else
        {
            Append("");
            Append("Finalizado com código " + exit + ".");
        }
    }

    private void OnStep(SolritraStepEventArgs s)
    {
        if (s.Total > 0 && s.Index >= 0)
        {
            var percent = (int)Math.Round(100.0 * s.Index / s.Total);
            _bar.Value = Math.Min(100, Math.Max(0, percent));
            _percent.Text = _bar.Value + "%";
        }
        var marker = s.State switch
        {
            SolritraStepState.Running => "»",
            SolritraStepState.Done => "✓",
            SolritraStepState.Error => "!",
            SolritraStepState.Skip => "✓",
            _ => " "
        };
        Append(marker + " " + s.Text);
    }

    private void Append(string line)
    {
        _log.AppendText(line + Environment.NewLine);
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    private void UiPost(Action action)
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(action);
            return;
        }
        action();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _cts?.Cancel();
        base.Dispose(disposing);
    }
}
