/*
 * Builds a page with three driver cards, each with a status label and a button that opens a
 * vendor's driver tool or support page. The constructor lays out the cards, then starts hardware
 * detection without waiting. Detection runs off the UI thread and then sets the GPU label. It also
 * marks the card whose vendor name appears in the detected text as recommended.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.App.Ui.Dialogs;

namespace ObvoTor.SuperPack.App.Ui.Pages
{
    public sealed class DriversPage : UserControl
    {
        private readonly Label _gpu;
        /// <summary>
        /// These readonly status labels are assigned through BuildCard's out parameters, which is
        /// allowed only because BuildCard is called from the constructor.
        /// </summary>
        private readonly Label _nvStatus, _amdStatus, _intelStatus;

        public DriversPage(AppShell shell)
        {
            BackColor = Theme.Background;
            Dock = DockStyle.Fill;
            Padding = new Padding(32, 24, 32, 24);

            var title = new Label { Text = "DRIVERS DE VÍDEO", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Text, Font = Theme.FontTitle };
            _gpu = new Label { Text = "Detectando placa de vídeo…", Dock = DockStyle.Top, Height = 26, ForeColor = Theme.TextMuted, Font = Theme.FontBody };

            var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Background, Margin = new Padding(0, 12, 0, 0) };
            list.Controls.Add(BuildCard("NVIDIA", "Abra o NVCleanstall para preparar uma instalação personalizada do driver.", "Abrir NVCleanstall", OpenNvidia, out _nvStatus));
            list.Controls.Add(BuildCard("AMD RADEON", "Abra a página oficial da AMD para identificar e baixar o driver correto.", "Abrir drivers AMD", () => SystemActions.OpenUrl("https://www.amd.com/pt/support/download/drivers.html"), out _amdStatus));
            list.Controls.Add(BuildCard("INTEL GRAPHICS", "Abra o suporte oficial da Intel para detectar e instalar o driver correto.", "Abrir suporte Intel", () => SystemActions.OpenUrl("https://www.intel.com.br/content/www/br/pt/support/detect.html"), out _intelStatus));
            // Docked controls are laid out from the last added to the first, so the title takes
            // the top edge, the GPU label sits under it, and the list fills the rest.
            Controls.Add(list);
            Controls.Add(_gpu);
            Controls.Add(title);
            // The task is discarded so the constructor returns at once. The await inside resumes
            // on the captured UI synchronization context, so the label updates after it need no
            // Invoke.
            _ = DetectAsync();
        }

        private async System.Threading.Tasks.Task DetectAsync()
        {
            // This fallback text stays if collection throws or returns blank or placeholder text.
            // Every vendor check below then fails on it.
            var gpu = "Placa de vídeo não identificada";
            try
            {
                var snap = await System.Threading.Tasks.Task.Run(HardwareSnapshot.Collect);
                if (!string.IsNullOrWhiteSpace(snap.Graphics) && snap.Graphics != "Não identificada")
                    gpu = snap.Graphics;
            }
            catch { }
            _gpu.Text = gpu;

            // These are plain substring checks, so more than one flag can be true. For example,
            // text naming both an Intel and an NVIDIA adapter recommends both cards.
            bool isNvidia = gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
            bool isAmd = gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || gpu.Contains("RADEON", StringComparison.OrdinalIgnoreCase);
            bool isIntel = gpu.Contains("INTEL", StringComparison.OrdinalIgnoreCase);

            // Only the first card reflects whether its tool exists on disk. The other two show
            // DISPONÍVEL whenever they are not recommended.
            SetStatus(_nvStatus, isNvidia ? "RECOMENDADO" : (ToolLocator.FindNvCleanstall() != null ? "DISPONÍVEL" : "NÃO ENCONTRADO"), isNvidia);
            SetStatus(_amdStatus, isAmd ? "RECOMENDADO" : "DISPONÍVEL", isAmd);
            SetStatus(_intelStatus, isIntel ? "RECOMENDADO" : "DISPONÍVEL", isIntel);
        }

        /// <summary>
        /// The accent colour marks a recommended card, and muted text marks every other status.
        /// </summary>
        private static void SetStatus(Label label, string text, bool recommended)
        {
            label.Text = text;
            label.ForeColor = recommended ? Theme.Accent : Theme.TextMuted;
        }

        /// <summary>
        /// The tool is looked up again on each click, so it can be found even if it was installed
        /// after detection ran.
        /// </summary>
        private void OpenNvidia()
        {
            var exe = ToolLocator.FindNvCleanstall();
            if (string.IsNullOrEmpty(exe))
            {
                AppDialog.Show(this, "NVCleanstall não encontrado. Abra Otimização e use \"Preparar\".", "NVCleanstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try { SystemActions.OpenExternal(exe); }
            catch (Exception ex) { AppDialog.Show(this, "Não foi possível abrir o NVCleanstall.\n" + ex.Message, "NVCleanstall", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Each card uses fixed absolute positions inside a 720×104 panel. The status label starts
        /// as DISPONÍVEL until DetectAsync overwrites it.
        /// </summary>
        private RoundedPanel BuildCard(string title, string description, string buttonText, Action onClick, out Label status)
        {
            var card = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(720, 104), Margin = new Padding(0, 0, 0, 12) };
            card.Controls.Add(new Label { Text = title, Location = new Point(20, 16), AutoSize = true, ForeColor = Theme.Text, Font = new Font(Theme.Family, 11f, System.Drawing.FontStyle.Bold) });
            card.Controls.Add(new Label { Text = description, Location = new Point(20, 48), Size = new Size(430, 44), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8.8f) });
            status = new Label { Location = new Point(490, 14), Size = new Size(210, 20), TextAlign = ContentAlignment.MiddleRight, Text = "DISPONÍVEL", ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 8f, System.Drawing.FontStyle.Bold) };
            card.Controls.Add(status);
            var button = new ModernButton
            {
                Text = buttonText,
                Radius = 10,
                Location = new Point(490, 46),
                Size = new Size(210, 44),
                Cursor = Cursors.Hand,
                Font = new Font(Theme.Family, 9f, System.Drawing.FontStyle.Bold),
                FillColor = Theme.SurfaceHover,
                HoverColor = Theme.SurfaceHover,
                BorderColor = Theme.Border,
                ForeColor = Theme.Text
            };
            // This wraps the parameterless Action and ignores the sender and event arguments.
            button.Click += (_, _) => onClick();
            card.Controls.Add(button);
            return card;
        }
    }
}
