/*
 * Builds a page with a title, a subtitle and a top-down column of three cards, each pairing a
 * heading and description with one button. The cleaning card looks up the cleaning tool's path and
 * opens it externally. The two restart cards go through ConfirmAndRun, which runs the given system
 * action only after a Yes answer. Every failure is reported in a dialog rather than thrown.
 */
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui.Pages;

public sealed class FinalizationPage : UserControl
{
    public FinalizationPage(AppShell shell)
    {
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 24, 32, 24);

        var title = new Label
        {
            Text = "FINALIZAÇÃO E REINÍCIO",
            Dock = DockStyle.Top,
            Height = 40,
            ForeColor = Theme.Text,
            Font = Theme.FontTitle
        };

        var subtitle = new Label
        {
            Text = "Revise o computador e escolha quando reiniciar.",
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Theme.TextMuted,
            Font = Theme.FontBody
        };

        // WrapContents off keeps the cards in a single vertical column instead of flowing into a
        // second one.
        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Theme.Background,
            Margin = new Padding(0, 12, 0, 0)
        };

        content.Controls.Add(BuildCard(
            "LIMPEZA SOLRITRA",
            "Abra a rotina de limpeza antes de finalizar ou use-a depois.",
            "Abrir limpeza",
            OpenCleaning));

        content.Controls.Add(BuildCard(
            "REINICIAR O WINDOWS",
            "Salve todo o trabalho. A reinicialização só acontece após confirmação.",
            "Reiniciar agora",
            () => ConfirmAndRun("O computador será reiniciado imediatamente. Salve tudo antes.\n\nReiniciar agora?", "Reiniciar o Windows", SystemActions.Restart)));

        content.Controls.Add(BuildCard(
            "FIRMWARE UEFI / BIOS",
            "Use somente quando precisar revisar configurações de firmware.",
            "Reiniciar na BIOS",
            () => ConfirmAndRun("O computador será reiniciado e tentará abrir o firmware UEFI/BIOS.\n\nContinuar?", "Reiniciar na BIOS", SystemActions.RestartToFirmware)));

        // Docking is laid out from the last-added control back to the first. Adding the Fill panel
        // first and the title last puts the title at the top, the subtitle under it, and the cards
        // in the remaining space.
        Controls.Add(content);
        Controls.Add(subtitle);
        Controls.Add(title);
    }

    private void OpenCleaning()
    {
        string? path = ToolLocator.FindCleaningSolritra();
        // A null and an empty result both count as not found, and the user is sent to the
        // preparation step instead of the launch.
        if (string.IsNullOrEmpty(path))
        {
            AppDialog.Show(this, "SOLRITRA Clean não encontrado. Abra Otimização e use \"Preparar\".", "SOLRITRA Clean", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            SystemActions.OpenExternal(path);
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "Não foi possível abrir o SOLRITRA Clean.\n" + ex.Message, "SOLRITRA Clean", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ConfirmAndRun(string message, string title, Action action)
    {
        // Button2 makes No the default, so pressing Enter cancels. Any answer other than Yes,
        // including closing the dialog, returns without running the action.
        if (AppDialog.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The same failure text serves both restart cards; only the title passed in tells them
            // apart.
            AppDialog.Show(this, "Não foi possível reiniciar.\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Each card is a fixed 720 by 102. The description spans x 20 to 450, and the button spans x
    /// 490 to 700, leaving a 20-pixel right margin. The button is 44 high at y 30, so it is
    /// vertically centred, since 30 + 44 + 28 = 102.
    /// </summary>
    private RoundedPanel BuildCard(string title, string description, string buttonText, Action onClick)
    {
        var card = new RoundedPanel
        {
            Radius = 16,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Size = new Size(720, 102),
            Margin = new Padding(0, 0, 0, 12)
        };

        var left = new Label
        {
            Text = title,
            Location = new Point(20, 16),
            AutoSize = true,
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10.0f, FontStyle.Bold)
        };

        var desc = new Label
        {
            Text = description,
            Location = new Point(20, 46),
            Size = new Size(430, 44),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5f)
        };

        var action = new ModernButton
        {
            Text = buttonText,
            Radius = 10,
            Location = new Point(490, 30),
            Size = new Size(210, 44),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.0f, FontStyle.Bold),
            FillColor = Theme.SurfaceHover,
            HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text
        };
        // The sender and event arguments are discarded, so any parameterless action can drive a
        // card's button.
        action.Click += (_, _) => onClick();

        card.Controls.Add(left);
        card.Controls.Add(desc);
        card.Controls.Add(action);
        return card;
    }
}
