/*
 * Shows whether the auxiliary data pack is installed in the work folder, lists the pack's
 * components as cards, and runs the extract-and-verify install with live progress. RefreshState
 * builds the whole view from scratch each time. It asks PayloadInstaller for the current state and
 * for the pack next to the executable, and it runs when the page is created, whenever it becomes
 * visible, and after every install attempt. PrepareAsync drives one install at a time through the
 * shared _running flag. It reports progress on the UI thread and leaves the final status to
 * RefreshState. Disposing the page cancels an install that is still running.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Payload;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Preparar os Arquivos. Extrai o pacote de dados para o workdir e confere cada arquivo pelo hash.
/// Acompanha o assistente de otimização.
/// </summary>
public sealed class PreparePage : UserControl
{
    /// <summary>
    /// Used only to navigate back to the optimization wizard.
    /// </summary>
    private readonly AppShell _shell;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly FlowLayoutPanel _components;
    private readonly ModernProgressBar _bar;
    private readonly Label _progressText;
    private readonly ModernButton _prepareButton;
    /// <summary>
    /// A new source is created for each install run, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while PrepareAsync is installing. It blocks a second run and stops OnVisibleChanged
    /// from rebuilding the view mid-install.
    /// </summary>
    private bool _running;

    public PreparePage(AppShell shell)
    {
        _shell = shell;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label { Text = "PREPARAR OS ARQUIVOS", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Text, Font = Theme.FontTitle };
        var subtitle = new Label
        {
            Text = $"Extrai os arquivos auxiliares (instaladores, DirectX, perfil NVIDIA, ferramentas) para {SolritraInfo.WorkDir} e confere cada um por hash.",
            Dock = DockStyle.Top, Height = 40, ForeColor = Theme.TextMuted, Font = Theme.FontBody
        };
        _status = new Label { Dock = DockStyle.Top, Height = 28, Font = Theme.FontStrong, ForeColor = Theme.TextMuted };
        _detail = new Label { Dock = DockStyle.Top, Height = 24, Font = new Font(Theme.Family, 8.5f), ForeColor = Theme.TextMuted };

        // Lista rolável de componentes de dados presentes no pacote (cards)
        _components = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Theme.Background, Padding = new Padding(0, 12, 0, 12)
        };

        // Barra de progresso + texto; botões no rodapé
        var barRow = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.Background };
        // The bar works in whole percent, 0 to 100, as computed in the progress callback.
        _bar = new ModernProgressBar { Location = new Point(0, 12), Size = new Size(640, 12), TrackColor = Color.FromArgb(31, 43, 51), ProgressColor = Theme.Accent, Minimum = 0, Maximum = 100 };
        _progressText = new Label { Location = new Point(0, 26), Size = new Size(760, 18), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8f) };
        barRow.Controls.Add(_bar);
        barRow.Controls.Add(_progressText);
        // The bar follows the row width minus 40 px, but never drops below 240 px; for example, an
        // 800 px row gives a 760 px bar.
        barRow.Resize += (_, _) => _bar.Width = Math.Max(240, barRow.Width - 40);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Background };
        _prepareButton = new ModernButton
        {
            Text = "Preparar", Radius = 12, Size = new Size(180, 46),
            Margin = new Padding(0, 0, 12, 0), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent, ForeColor = Theme.OnAccent
        };
        // The async handler awaits PrepareAsync, which catches its own failures and shows them in
        // the status label.
        _prepareButton.Click += async (_, _) => await PrepareAsync();
        buttons.Controls.Add(_prepareButton);

        var back = new ModernButton
        {
            Text = "Voltar para Otimização", Radius = 12, Size = new Size(210, 46),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.SurfaceHover, HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border, ForeColor = Theme.Text
        };
        // The page key must match the key the shell uses to register the wizard page.
        back.Click += (_, _) => _shell.NavigateTo("otimizacao.assistente");
        buttons.Controls.Add(back);

        // Docking runs in reverse of add order: title, subtitle, status, detail and bar stack at
        // the top, buttons go to the bottom, and the component list, added first, fills whatever
        // is left.
        Controls.Add(_components);
        Controls.Add(barRow);
        Controls.Add(_detail);
        Controls.Add(_status);
        Controls.Add(buttons);
        Controls.Add(subtitle);
        Controls.Add(title);

        RefreshState();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // While an install runs, refreshing would overwrite the live progress status, so it is
        // skipped.
        if (Visible && !_running)
        {
            RefreshState();
        }
    }

    private void RefreshState()
    {
        // The state is queried fresh each time, so changes made on disk outside the page show up
        // on the next refresh.
        var installer = new PayloadInstaller();
        // Null when no pack file is found; every branch below uses this to decide whether Preparar
        // can be enabled.
        var pack = PayloadInstaller.LocatePack();
        PayloadState state = installer.CheckState();

        _components.Controls.Clear();
        switch (state)
        {
            case PayloadState.Installed:
                // The installed files are complete but differ from the pack beside the executable,
                // so the page offers an update instead of reporting ready.
                if (pack != null && !installer.MatchesPack(pack))
                {
                    // A cópia instalada está completa, mas o pacote ao lado do executável traz arquivos
                    // novos / diferentes — nesse caso a página prepara de novo (atualiza), em vez de
                    // dizer que já está pronta e não oferecer nada.
                    _status.Text = "O pacote tem arquivos novos ou diferentes — clique em Preparar para atualizar.";
                    _status.ForeColor = Theme.StatusWarning;
                    _detail.Text = pack;
                    _prepareButton.Text = "Preparar";
                    _prepareButton.Enabled = true;
                }
                else
                {
                    _status.Text = "Pronto para uso.";
                    _status.ForeColor = Theme.StatusOk;
                    PayloadManifest? installed = installer.TryLoadInstalledManifest();
                    if (installed != null)
                    {
                        FillComponents(installed);
                    }
                    _detail.Text = SolritraInfo.WorkDir;
                    _prepareButton.Text = "Preparar de novo";
                    // Preparing again needs a pack to extract from; without one, the installed
                    // copy is only displayed.
                    _prepareButton.Enabled = pack != null;
                }
                break;
            case PayloadState.Missing:
                _status.Text = "Arquivos incompletos ou alterados — preparar de novo.";
                _status.ForeColor = Theme.StatusWarning;
                _detail.Text = pack ?? "Pacote não encontrado ao lado do executável.";
                _prepareButton.Text = "Preparar";
                _prepareButton.Enabled = pack != null;
                break;
            // This branch handles NotInstalled and any other state value not matched above.
            default: // NotInstalled
                _status.Text = pack != null ? "Ainda não preparado." : "Pacote de dados não encontrado.";
                _status.ForeColor = pack != null ? Theme.StatusWarning : Theme.StatusPending;
                _detail.Text = pack ?? "Coloque SuperPack-Payload.rmspack na mesma pasta do executável.";
                _prepareButton.Enabled = pack != null;
                break;
        }

        // Se ainda não há lista (preparar feito, ou pacote presente mas não preparado), mostra o que o
        // pacote traz — pelo manifest dele, que está embutido, dentro da janela (sem abrir o Bloco de notas).
        if (pack != null && _components.Controls.Count == 0)
        {
            // Reached when no installed manifest was shown. The cards then come from the manifest
            // embedded in the pack, and a read error replaces the detail path with the message
            // instead of propagating.
            try
            {
                FillComponents(PayloadInstaller.ReadPackManifest(pack));
            }
            catch (Exception ex)
            {
                _detail.Text = "Pacote ilegível: " + ex.Message;
            }
        }
    }

    /// <summary>Cards com os componentes presentes no pacote de dados (nome + nº de arquivos + tamanho).</summary>
    private void FillComponents(PayloadManifest manifest)
    {
        _components.Controls.Clear();
        // Each summarized component becomes one fixed-size card; an empty summary leaves the list
        // blank.
        foreach (ComponentInfo c in PayloadComponents.Summarize(manifest.Entries))
        {
            var card = new RoundedPanel { Radius = 10, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(760, 46), Margin = new Padding(0, 0, 0, 8) };
            card.Controls.Add(new Label { Text = c.Name, Location = new Point(16, 13), AutoSize = true, ForeColor = Theme.Text, Font = Theme.FontBody });
            // The right-aligned label spans x 560 to 744, leaving 16 px inside the 760 px card to
            // mirror the name's left offset.
            card.Controls.Add(new Label
            {
                Text = $"{c.Files} arq. · {PayloadComponents.FormatBytes(c.Bytes)}", Location = new Point(560, 13), Size = new Size(184, 20),
                TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.5f)
            });
            _components.Controls.Add(card);
        }
    }

    private async Task PrepareAsync()
    {
        // This guard covers clicks that arrive before the button is disabled below.
        if (_running)
        {
            return;
        }
        string? pack = PayloadInstaller.LocatePack();
        // The pack vanished since the last refresh, so RefreshState shows the not-found message
        // and disables the button.
        if (pack == null)
        {
            RefreshState();
            return;
        }

        _running = true;
        _prepareButton.Enabled = false;
        _bar.Value = 0;
        _progressText.Text = "";
        _cts = new CancellationTokenSource();
        string? failure = null;
        var installer = new PayloadInstaller();
        // Progress<T> posts its callback to the context captured here, the UI thread. UiPost also
        // drops updates once the page is disposed.
        var progress = new Progress<PayloadProgress>(p => UiPost(() =>
        {
            // Any phase other than Extracting or Verifying is shown as finished.
            _status.Text = p.Phase == PayloadPhase.Extracting ? "Extraindo…" : p.Phase == PayloadPhase.Verifying ? "Verificando…" : "Concluído.";
            _status.ForeColor = Theme.StatusRunning;
            if (p.Total > 0)
            {
                // For example, Current 37 of Total 120 gives 30.83, which rounds to 31; Min caps
                // at 100 if Current overruns Total. A Total of 0 skips this block, which avoids
                // dividing by zero.
                _bar.Value = Math.Min(100, (int)Math.Round(100.0 * p.Current / p.Total));
                _progressText.Text = $"{p.Current}/{p.Total}  {p.CurrentFile}";
            }
        }));
        try
        {
            // After the await, execution resumes on the UI thread's context, so the controls below
            // are updated directly.
            await installer.InstallAsync(pack, progress, _cts.Token);
            _status.Text = "Pronto para uso.";
            _status.ForeColor = Theme.StatusOk;
            _bar.Value = 100;
            _progressText.Text = "";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Cancelado.";
            _status.ForeColor = Theme.StatusWarning;
        }
        catch (Exception ex)
        {
            // The message is held until after RefreshState, which rewrites the status label.
            failure = "Falhou: " + ex.Message;
        }
        finally
        {
            // RefreshState rebuilds the status, detail and cards from the real on-disk state. It
            // may disable the button again if the pack is gone.
            _running = false;
            _prepareButton.Enabled = true;
            RefreshState();
            // The failure text is re-applied after the refresh so the error stays visible.
            if (failure != null)
            {
                _status.Text = failure;
                _status.ForeColor = Theme.StatusWarning;
            }
        }
    }

    private void UiPost(Action action)
    {
        // Late progress callbacks after disposal are ignored.
        if (IsDisposed)
        {
            return;
        }
        // Calls from another thread are queued onto the control's UI thread; calls already on it
        // run at once.
        if (InvokeRequired)
        {
            BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops an install still in progress when the page goes away; nothing happens if no
            // run has started.
            _cts?.Cancel();
        }
        base.Dispose(disposing);
    }
}
