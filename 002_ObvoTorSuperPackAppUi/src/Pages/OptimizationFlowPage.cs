using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.History;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class OptimizationFlowPage : UserControl
{
    private static readonly (string Title, string Description, string Button)[] Cards =
    [
        ("01  PREPARAR O WINDOWS", "Abra o WinUtil e aplique os ajustes escolhidos manualmente.", "Abrir WinUtil"),
        ("02  INICIAR OTIMIZAÇÃO", "Execute programas, componentes, energia, drivers e ajustes SOLRITRA.", "Iniciar otimização"),
        ("03  CONFIGURAR BIOS", "Reinicie no firmware e realize os ajustes necessários.", "Reiniciar na BIOS")
    ];
    private readonly AppShell _shell;
    private readonly Label _summary;
    private ModernButton _prepButton = null!;
    private readonly Label[] _status = new Label[3];
    private readonly Label _cleanStatus = new();
    private readonly Label _prepStatus = new();

    public OptimizationFlowPage(AppShell shell)
    {
        _shell = shell;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label { Text = "ASSISTENTE DE OTIMIZAÇÃO", Dock = DockStyle.Top, Height = 34, ForeColor = Theme.Text, Font = Theme.FontStrong };
        _summary = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = Theme.TextMuted, Font = Theme.FontStrong };
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Background };
        row.Controls.Add(BuildPrepareCard());
        for (var i = 0; i < Cards.Length; i++)
            row.Controls.Add(BuildCard(i));
        row.Controls.Add(BuildCleanCard());
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Background };
        footer.Controls.Add(MakeButton("Criar ponto de restauração", false, () => _ = CreateRestorePointAsync()));
        footer.Controls.Add(MakeButton("Ferramentas extras", false, () => _shell.NavigateTo("ferramentas")));
        footer.Controls.Add(MakeButton("Novo processo", false, () =>
        {
            if (!Confirm("Isso limpará somente o andamento deste fluxo.\n\nContinuar?"))
                return;
            WorkflowProgress.Reset();
            RefreshView();
        }));
        Controls.Add(row);
        Controls.Add(footer);
        Controls.Add(_summary);
        Controls.Add(title);
        RefreshView();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
            RefreshView();
    }

    private RoundedPanel BuildCleanCard()
    {
        var card = new RoundedPanel { Radius = 15, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(820, 84), Margin = new Padding(0, 0, 0, 12) };
        card.Controls.Add(new Label { Text = "LIMPEZA FINAL  ·  SOLRITRA CLEAN", AutoSize = true, Location = new Point(18, 14), ForeColor = Theme.Text, Font = Theme.FontStrong });
        card.Controls.Add(new Label { Text = "Limpa arquivos temporários, Lixeira, cache DNS e memória. Use depois de otimizar.", Size = new Size(396, 34), Location = new Point(18, 40), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5F) });
        _cleanStatus.Size = new Size(210, 20);
        _cleanStatus.Location = new Point(426, 32);
        _cleanStatus.TextAlign = ContentAlignment.MiddleRight;
        _cleanStatus.Text = "VERIFICANDO";
        _cleanStatus.ForeColor = Theme.StatusPending;
        _cleanStatus.Font = new Font(Theme.Family, 7.5F, FontStyle.Bold);
        card.Controls.Add(_cleanStatus);
        var open = new ModernButton { Text = "Abrir SOLRITRA Clean", Radius = 10, Location = new Point(650, 19), Size = new Size(150, 46), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 8.5F, FontStyle.Bold), FillColor = Theme.SurfaceHover, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border, ForeColor = Theme.Accent };
        open.Click += (_, _) => OpenClean();
        card.Controls.Add(open);
        return card;
    }

    private void RefreshClean()
    {
        var exe = ToolLocator.FindCleaningSolritra();
        var found = !string.IsNullOrEmpty(exe);
        _cleanStatus.Text = found ? "PRONTO" : "NÃO ENCONTRADO";
        _cleanStatus.ForeColor = found ? Theme.StatusOk : Theme.StatusWarning;
    }

    private void OpenClean()
    {
        var exe = ToolLocator.FindCleaningSolritra();
        if (string.IsNullOrEmpty(exe))
        {
            Warn("SOLRITRA Clean não encontrado. Use o cartão \"Preparar os arquivos\" no topo desta tela.");
            return;
        }
        try { SystemActions.OpenExternal(exe); }
        catch (Exception ex) { Warn("Não foi possível abrir o SOLRITRA Clean.\n" + ex.Message); }
    }

    private RoundedPanel BuildPrepareCard()
    {
        var card = new RoundedPanel { Radius = 15, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(820, 84), Margin = new Padding(0, 0, 0, 12) };
        card.Controls.Add(new Label { Text = "PREPARAR OS ARQUIVOS", AutoSize = true, Location = new Point(18, 14), ForeColor = Theme.Text, Font = Theme.FontStrong });
        card.Controls.Add(new Label { Text = "Extrai e confere os arquivos auxiliares do SuperPack. Faça antes das etapas.", Size = new Size(396, 34), Location = new Point(18, 40), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5F) });
        _prepStatus.Size = new Size(210, 20);
        _prepStatus.Location = new Point(426, 32);
        _prepStatus.TextAlign = ContentAlignment.MiddleRight;
        _prepStatus.Text = "VERIFICANDO";
        _prepStatus.ForeColor = Theme.StatusPending;
        _prepStatus.Font = new Font(Theme.Family, 7.5F, FontStyle.Bold);
        card.Controls.Add(_prepStatus);
        _prepButton = new ModernButton { Text = "Preparar", Radius = 10, Location = new Point(650, 19), Size = new Size(150, 46), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 8.5F, FontStyle.Bold), FillColor = Theme.SurfaceHover, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border, ForeColor = Theme.Accent };
        _prepButton.Click += (_, _) => _shell.NavigateTo("otimizacao.preparar");
        card.Controls.Add(_prepButton);
        return card;
    }

    private void RefreshPrepare()
    {
        try
        {
            var installer = new Core.Payload.PayloadInstaller(null, null);
            var pack = Core.Payload.PayloadInstaller.LocatePack();
            var extractedOk = installer.CheckState() == Core.Payload.PayloadState.Ok;

            if (extractedOk && (pack == null || installer.MatchesPack(pack)))
            {
                _prepStatus.Text = "PRONTO";
                _prepStatus.ForeColor = Theme.StatusOk;
                _prepButton.Text = "Ver arquivos";
            }
            else if (extractedOk)
            {
                _prepStatus.Text = "TEM ARQUIVOS NOVOS";
                _prepStatus.ForeColor = Theme.StatusWarning;
                _prepButton.Text = "Preparar";
            }
            else if (pack != null)
            {
                _prepStatus.Text = "PREPARAR AGORA";
                _prepStatus.ForeColor = Theme.StatusWarning;
                _prepButton.Text = "Preparar";
            }
            else
            {
                _prepStatus.Text = "PACOTE NÃO ENCONTRADO";
                _prepStatus.ForeColor = Theme.StatusPending;
                _prepButton.Text = "Ver detalhes";
            }
        }
        catch
        {
            _prepStatus.Text = "NÃO FOI POSSÍVEL CONFERIR";
            _prepStatus.ForeColor = Theme.StatusPending;
        }
    }

    private RoundedPanel BuildCard(int index)
    {
        var (title, description, buttonText) = Cards[index];
        var card = new RoundedPanel { Radius = 15, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(820, 84), Margin = new Padding(0, 0, 0, 12) };
        var step = new Label { Text = title, AutoSize = true, Location = new Point(18, 14), ForeColor = Theme.Text, Font = Theme.FontStrong };
        var body = new Label { Text = description, Size = new Size(396, 34), Location = new Point(18, 40), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5F) };
        var status = new Label { Size = new Size(210, 20), Location = new Point(426, 32), TextAlign = ContentAlignment.MiddleRight, Text = "PENDENTE", ForeColor = Theme.StatusPending, Font = new Font(Theme.Family, 7.5F, FontStyle.Bold) };
        _status[index] = status;
        var button = new ModernButton { Text = buttonText, Radius = 10, Location = new Point(650, 19), Size = new Size(150, 46), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 8.5F, FontStyle.Bold), FillColor = Theme.SurfaceHover, HoverColor = Theme.SurfaceHover, BorderColor = Theme.Border, ForeColor = Theme.Accent };
        button.Click += (_, _) => RunStep(index);
        card.Controls.Add(step);
        card.Controls.Add(body);
        card.Controls.Add(status);
        card.Controls.Add(button);
        return card;
    }

    private void RunStep(int index)
    {
        switch (index)
        {
            case 0: OpenWinUtil(); break;
            case 1: _shell.NavigateTo("otimizacao.run"); break;
            case 2: RebootToBios(); break;
        }
    }

    private void OpenWinUtil()
    {
        if (!Confirm("O WinUtil oficial será aberto para uso manual. Nenhum preset é aplicado automaticamente.\n\nPrecisa de internet e permissão de administrador.\n\nContinuar?"))
            return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"irm 'https://christitus.com/win' | iex\"") { UseShellExecute = false, CreateNoWindow = true });
            WorkflowProgress.SaveStep(0, "WINUTIL ABERTO");
            RefreshView();
        }
        catch (Exception ex) { Warn("Não foi possível abrir o WinUtil.\n" + ex.Message); }
    }

    private void RebootToBios()
    {
        if (!Confirm("Salve todo o trabalho aberto.\n\nO computador será reiniciado e tentará entrar no firmware UEFI/BIOS.\n\nContinuar?"))
            return;
        try
        {
            WorkflowProgress.SaveStep(2, "BIOS SOLICITADA");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /fw /t 0") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex) { Warn("Não foi possível reiniciar na BIOS.\n" + ex.Message); }
    }

    private async Task CreateRestorePointAsync()
    {
        if (!Confirm("Será criado o ponto de restauração 'SOLRITRA - Antes das alteracoes'.\n\nContinuar?"))
            return;
        if (await SystemActions.CreateRestorePointAsync("SOLRITRA - Antes das alteracoes"))
            AppDialog.Show(this, "Ponto de restauração criado com sucesso.", "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            Warn("O Windows não criou o ponto. Verifique a Proteção do Sistema.");
    }

    private void RefreshView()
    {
        RefreshPrepare();
        RefreshClean();
        var pending = WorkflowProgress.FirstPendingIndex();
        for (var i = 0; i < _status.Length; i++)
        {
            if (_status[i] is null) continue;
            if (WorkflowProgress.IsStepDone(i))
            {
                _status[i].Text = WorkflowProgress.GetStep(i); _status[i].ForeColor = Theme.StatusOk;
            }
            else if (i == pending)
            {
                _status[i].Text = "PRÓXIMA ETAPA"; _status[i].ForeColor = Theme.StatusWarning;
            }
            else
            {
                _status[i].Text = "PENDENTE"; _status[i].ForeColor = Theme.StatusPending;
            }
        }
        if (pending >= 0)
        {
            _summary.Text = WorkflowProgress.CompletedCount() + " de " + 3 + " etapas concluídas  •  Agora: " + WorkflowProgress.StepNames[pending];
            _summary.ForeColor = Theme.TextMuted;
        }
        else
        {
            _summary.Text = "Processo finalizado";
            _summary.ForeColor = Theme.StatusOk;
        }
    }

    private ModernButton MakeButton(string text, bool primary, Action onClick)
    {
        var button = new ModernButton { Text = text, Radius = 10, Size = new Size(180, 44), Margin = new Padding(0, 0, 12, 0), Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9F, FontStyle.Bold) };
        button.FillColor = primary ? Theme.Accent : Theme.SurfaceHover;
        button.HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover;
        button.BorderColor = primary ? Theme.Accent : Theme.Border;
        button.ForeColor = primary ? Theme.OnAccent : Theme.Text;
        button.Click += (_, _) => onClick();
        return button;
    }

    private bool Confirm(string msg) => AppDialog.Show(this, msg, "SuperPack Ultimate", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    private void Warn(string msg) => AppDialog.Show(this, msg, "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
