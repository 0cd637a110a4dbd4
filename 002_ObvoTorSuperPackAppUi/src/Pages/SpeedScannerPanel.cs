/*
 * Embeds a connection speed test as a page. The header button starts or cancels a SpeedTest run,
 * progress reports drive the status line and the two gauges, and the finished result fills the
 * info, speed, activity, latency and bufferbloat cards. That result is then added to the history
 * at the path given to the constructor. ShowResult and ClearResult are the two ways the cards get
 * filled, and both end with LayoutAll, which places every card from the scroll panel's width. The
 * card area and the history list share the Fill area, and ToggleHistory flips which one is
 * visible, while the _disposed flag set in Dispose stops pending continuations and progress
 * callbacks from touching controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Network;

namespace ObvoTor.SuperPack.App.Ui.Pages
{
    /// <summary>
    /// Scanner de velocidade embutido como página: executa o teste de conexão, mostra o resultado (medidores de
    /// download/upload, latência, atividades e bufferbloat) e o histórico salvo, cujo caminho chega por parâmetro.
    /// </summary>
    public sealed class SpeedScannerPanel : UserControl
    {
        /// <summary>Monta a página e já mostra o último resultado do histórico, se houver.</summary>
        public SpeedScannerPanel(string? historyPath = null)
        {
            _historyPath = historyPath;
            BackColor = Theme.Background;
            Dock = DockStyle.Fill;

            // The Build calls must run before anything below, because ClearResult and ShowResult
            // touch _copyButton and the card labels, and LayoutAll reads _actHeadIdeal, which
            // stays null until BuildBottom runs.
            BuildHeader();
            BuildInfo();
            BuildSpeedCards();
            BuildBottom();
            BuildHistory();

            // Tema escuro nas barras de rolagem nativas, aplicado quando o handle de cada controle é criado.
            _scroll.HandleCreated += (_, _) => DarkScrollbar(_scroll);
            _historyList.HandleCreated += (_, _) => DarkScrollbar(_historyList);
            // O cabeçalho fica em cima (Dock Top, adicionado por último); o conteúdo rola na área Fill por baixo.
            Controls.Add(_scroll); // Dock Fill
            // Only one of the two Fill controls is visible at a time (ToggleHistory swaps them),
            // so they never split the area between them.
            Controls.Add(_historyList); // Dock Fill (mesma regra)
            // Spacer that docks between the header and the content, so the first card does not
            // touch the header card.
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Theme.Background }); // respiro
            Controls.Add(_head); // Dock Top

            // Cards are placed by hand rather than docked, so every width change of the scroll
            // area recomputes all positions.
            _scroll.Resize += (_, _) => LayoutAll();
            // O último resultado do histórico já aparece ao abrir a página; sem histórico, tudo fica zerado.
            var firstHistory = SpeedHistory.Load(_historyPath);
            // The first entry returned by the history load is the one shown as the last result; an
            // empty history falls through to the dashed, zeroed state.
            if (firstHistory.Count > 0) ShowResult(firstHistory[0], previous: true);
            else ClearResult();
        }

        /// <summary>Aplica o tema escuro às barras de rolagem nativas do controle; onde falha, o controle segue como está.</summary>
        private static void DarkScrollbar(Control control)
        {
            // The theme call needs a real window handle, which is why it is hooked to
            // HandleCreated instead of running in the constructor.
            try { SetWindowTheme(control.Handle, "DarkMode_Explorer", null); } catch { /* o controle continua utilizável */ }
        }
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetWindowTheme(nint hWnd, string? pszSubAppName, string? pszSubIdList);

        /// <summary>
        /// Cards are children of this panel, so they scroll with it while the header, docked
        /// outside it, stays fixed.
        /// </summary>
        private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background }; // a área que rola (o cabeçalho fica de fora)
        private readonly RoundedPanel _head = new();
        private readonly Label _status = new();
        /// <summary>
        /// Assigned in BuildHeader, which the constructor calls before any code reads it.
        /// </summary>
        private ModernButton _runButton;
        private ModernButton _copyButton;
        private ModernButton _historyButton;
        private readonly DarkListView _historyList = new() { Dock = DockStyle.Fill, Visible = false };
        private readonly string? _historyPath;

        private readonly RoundedPanel _info = new();
        private readonly Label _infoTitle = new();
        private readonly Label _infoDate = new();
        /// <summary>
        /// Four slots, one per caption in BuildInfo (interface, provider, IP, location), in the
        /// same order ShowResult fills them.
        /// </summary>
        private readonly Label[] _infoValues = new Label[4];
        private readonly Label[] _infoCaptions = new Label[4];

        private readonly RoundedPanel _downCard = new();
        private readonly RoundedPanel _upCard = new();
        private readonly SpeedGauge _downGauge = new();
        private readonly SpeedGauge _upGauge = new();
        /// <summary>
        /// Index 0 is data used, 1 is average ping and 2 is variation, for both the download and
        /// the upload card.
        /// </summary>
        private readonly Label[] _downStats = new Label[3];
        private readonly Label[] _upStats = new Label[3];
        private readonly Label[] _downCaps = new Label[3];
        private readonly Label[] _upCaps = new Label[3];

        private readonly RoundedPanel _activityCard = new();
        private readonly RoundedPanel _latencyCard = new();
        private readonly RoundedPanel _bloatCard = new();
        /// <summary>
        /// One tuple per activity name in BuildBottom; ShowResult pairs row i with the result's
        /// activity i by position.
        /// </summary>
        private readonly List<(Label Name, Label Ideal, Label Loaded)> _activityRows = [];
        private Label _actHeadIdeal = null!, _actHeadLoaded = null!;
        /// <summary>
        /// Index 0 is idle latency, 1 is latency under download load and 2 is latency under upload
        /// load.
        /// </summary>
        private readonly Label[] _latencyValues = new Label[3];
        private readonly GradeBadge _badge = new();

        private readonly Font _small = new(Theme.Family, 8.5f);
        private readonly Font _bold = new(Theme.Family, 10.5f, FontStyle.Bold);

        /// <summary>
        /// Exists only while a run is in progress; the finally block disposes it and sets it back
        /// to null.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// _running makes the run button act as a cancel button; _disposed guards the code that
        /// resumes after awaits once the control has been torn down.
        /// </summary>
        private bool _running, _showingHistory, _disposed;
        /// <summary>
        /// The result currently shown on the cards; CopyResult copies it, and the copy button is
        /// enabled only while it is set.
        /// </summary>
        private SpeedTestResult? _result;

        /// <summary>
        /// Applies the shared card style and returns the same panel, so a call can be nested inside
        /// another call, as in BuildSpeedCards.
        /// </summary>
        private static RoundedPanel Card(RoundedPanel p)
        {
            p.Radius = 12;
            p.BackColor = Theme.Surface;
            p.BorderColor = Theme.Border;
            return p;
        }

        private Label AddLabel(Control parent, string text, int x, int y, Font font, Color color, int w = 0, int h = 0,
            ContentAlignment align = ContentAlignment.MiddleLeft)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x, y),
                Font = font,
                ForeColor = color,
                TextAlign = align,
                BackColor = Color.Transparent
            };
            // A positive width gives a fixed-size label that cuts long text with an ellipsis, with
            // a height of 20 when none is given. A zero width lets the label size itself to its
            // text.
            if (w > 0) { label.AutoSize = false; label.AutoEllipsis = true; label.Size = new Size(w, h > 0 ? h : 20); }
            else label.AutoSize = true;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Primary buttons are filled with the accent color; the others are outlined and
        /// transparent until hovered.
        /// </summary>
        private ModernButton Button(string text, bool primary, int width, Action onClick)
        {
            var button = new ModernButton
            {
                Text = text, Size = new Size(width, 40), Radius = 10,
                FillColor = primary ? Theme.Accent : Color.Transparent,
                HoverColor = primary ? Theme.AccentHover : Theme.SurfaceHover,
                BorderColor = primary ? Theme.Accent : Theme.Border,
                ForeColor = primary ? Theme.OnAccent : Theme.Text,
                Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            };
            button.Click += (_, _) => onClick();
            return button;
        }

        private void BuildHeader()
        {
            Card(_head);
            _head.Dock = DockStyle.Top;
            _head.Height = 76;
            // Buttons are anchored from the right edge, so they must be repositioned whenever the
            // header width changes.
            _head.Resize += (_, _) => LayoutHeader();
            AddLabel(_head, "Diagnóstico de conexão", 20, 12, new Font(Theme.Family, 13f, FontStyle.Bold), Theme.Text);

            _status.AutoSize = false;
            _status.Location = new Point(20, 40);
            _status.Size = new Size(520, 32);
            _status.Font = _small;
            _status.ForeColor = Theme.TextMuted;
            _status.Text = "Mede velocidade, latência sob carga e bufferbloat. Usa até ~300 MB de dados por sentido (download e upload).";
            _head.Controls.Add(_status);

            _historyButton = Button("Ver histórico", false, 130, ToggleHistory);
            _copyButton = Button("Copiar resultado", false, 150, CopyResult);
            // The discard starts the run without awaiting it. RunOrCancelAsync catches its own
            // exceptions, so the click handler never sees them.
            _runButton = Button("▶  Executar scanner", true, 180, () => _ = RunOrCancelAsync());
            // Stays disabled until there is a result to copy.
            _copyButton.Enabled = false;
            _head.Controls.Add(_historyButton);
            _head.Controls.Add(_copyButton);
            _head.Controls.Add(_runButton);
        }

        private void LayoutHeader()
        {
            int w = _head.Width;
            // Lays out right to left. With a header 900 wide, run sits at x=700 (900-180-20), copy
            // at 540 and history at 400, and the status label gets max(200, 400-40)=360.
            _runButton.Location = new Point(w - _runButton.Width - 20, 18);
            _copyButton.Location = new Point(_runButton.Left - _copyButton.Width - 10, 18);
            _historyButton.Location = new Point(_copyButton.Left - _historyButton.Width - 10, 18);
            // The status text is limited to the space left of the leftmost button, with a floor of
            // 200.
            _status.Width = Math.Max(200, _historyButton.Left - 40);
        }

        private void BuildInfo()
        {
            Card(_info);
            _infoTitle.Text = "Último resultado";
            _infoTitle.Font = _bold;
            _infoTitle.ForeColor = Theme.Text;
            _infoTitle.AutoSize = true;
            _infoTitle.Location = new Point(20, 14);
            _infoDate.Font = _small;
            _infoDate.ForeColor = Theme.TextMuted;
            _infoDate.AutoSize = true;
            _infoDate.Location = new Point(160, 17);
            _info.Controls.Add(_infoTitle);
            _info.Controls.Add(_infoDate);

            string[] captions = ["Interface de Internet", "Provedor de Internet", "Endereço IP", "Localização"];
            for (int i = 0; i < 4; i++)
            {
                _infoCaptions[i] = AddLabel(_info, captions[i], 20, 46, _small, Theme.TextMuted);
                // Final positions and widths are set in LayoutAll; the 200 width here only makes
                // these labels fixed-size with an ellipsis.
                _infoValues[i] = AddLabel(_info, "—", 20, 64, new Font(Theme.Family, 9.5f, FontStyle.Bold), Theme.Text, 200, 22);
            }
            _scroll.Controls.Add(_info);
        }

        private void BuildSpeedCards()
        {
            AddLabel(Card(_downCard), "Download", 20, 14, _bold, Theme.Text);
            AddLabel(Card(_upCard), "Upload", 20, 14, _bold, Theme.Text);

            _downGauge.ArcColor = Color.FromArgb(150, 90, 230);
            _upGauge.ArcColor = Color.FromArgb(210, 80, 150);
            _downCard.Controls.Add(_downGauge);
            _upCard.Controls.Add(_upGauge);

            string[] captions = ["Dados usados", "Ping médio", "Variação"];
            for (int i = 0; i < 3; i++)
            {
                // The caption labels come back through the out parameter so LayoutSpeedCard can
                // move them with their values.
                _downStats[i] = StatCell(_downCard, captions[i], out _downCaps[i]);
                _upStats[i] = StatCell(_upCard, captions[i], out _upCaps[i]);
            }
            _scroll.Controls.Add(_downCard);
            _scroll.Controls.Add(_upCard);
        }

        private Label StatCell(RoundedPanel card, string caption, out Label captionLabel)
        {
            // Both labels start at 0,0; LayoutSpeedCard places them once the card width is known.
            captionLabel = AddLabel(card, caption, 0, 0, _small, Theme.TextMuted);
            return AddLabel(card, "—", 0, 0, new Font(Theme.Family, 10f, FontStyle.Bold), Theme.Text);
        }

        private void BuildBottom()
        {
            Card(_activityCard);
            AddLabel(_activityCard, "Atividade", 20, 14, _bold, Theme.Text);

            string[] names = ["Navegação na web", "Chamadas de áudio", "Streaming de vídeo 4K", "Videoconferência", "Jogos de baixa latência"];
            foreach (string name in names)
            {
                var nameLabel = AddLabel(_activityCard, name, 0, 0, Theme.FontBody, Theme.Text);
                var ideal = AddLabel(_activityCard, "—", 0, 0, new Font(Theme.Family, 11f, FontStyle.Bold), Theme.TextMuted, 60, 22, ContentAlignment.MiddleCenter);
                var loaded = AddLabel(_activityCard, "—", 0, 0, new Font(Theme.Family, 11f, FontStyle.Bold), Theme.TextMuted, 60, 22, ContentAlignment.MiddleCenter);
                _activityRows.Add((nameLabel, ideal, loaded));
            }
            // Column headings sit at y=46 above the rows; the two state headings are centered on
            // their columns by LayoutAll.
            AddLabel(_activityCard, "Atividade", 20, 46, _small, Theme.TextMuted);
            _actHeadIdeal = AddLabel(_activityCard, "Em condição ideal", 0, 46, _small, Theme.TextMuted);
            _actHeadLoaded = AddLabel(_activityCard, "Sob carga", 0, 46, _small, Theme.TextMuted);

            Card(_latencyCard);
            AddLabel(_latencyCard, "Latência", 20, 14, _bold, Theme.Text);
            string[] latCaptions = ["Sem carga", "Com carga (Download)", "Com carga (Upload)"];
            for (int i = 0; i < 3; i++)
            {
                AddLabel(_latencyCard, latCaptions[i], 20, 52 + i * 52, _small, Theme.TextMuted);
                _latencyValues[i] = AddLabel(_latencyCard, "—", 20, 70 + i * 52, new Font(Theme.Family, 11f, FontStyle.Bold), Theme.Text);
            }

            Card(_bloatCard);
            AddLabel(_bloatCard, "Bufferbloat", 20, 14, _bold, Theme.Text);
            // The badge is centered horizontally in LayoutAll once the bloat card's width is
            // known.
            _bloatCard.Controls.Add(_badge);

            _scroll.Controls.Add(_activityCard);
            _scroll.Controls.Add(_latencyCard);
            _scroll.Controls.Add(_bloatCard);
        }

        private void BuildHistory()
        {
            _historyList.Columns.Add("Data", 150);
            _historyList.Columns.Add("Download", 100);
            _historyList.Columns.Add("Upload", 100);
            _historyList.Columns.Add("Latência", 100);
            _historyList.Columns.Add("Bufferbloat", 100);
            _historyList.Columns.Add("Provedor", 260);
            // Stretches the last column to fill the list. With the fixed widths summing to 550
            // (150 plus four times 100) and a client width of 900, the provider column becomes
            // 350, but never less than 120.
            _historyList.Resize += (_, _) =>
            {
                // Última coluna estica até a borda.
                if (_historyList.Columns.Count == 0 || _historyList.ClientSize.Width <= 0) return;
                int total = 0; for (int i = 0; i < _historyList.Columns.Count - 1; i++) total += _historyList.Columns[i].Width;
                _historyList.Columns[_historyList.Columns.Count - 1].Width = Math.Max(120, _historyList.ClientSize.Width - total);
            };
            _historyList.DoubleClick += (_, _) =>
            {
                // The "no tests yet" row has no Tag, so the pattern check below makes
                // double-clicking it do nothing.
                if (_historyList.SelectedItems.Count == 0) return;
                if (_historyList.SelectedItems[0].Tag is not SpeedTestResult res) return;
                ShowResult(res, previous: true);
                // Switches back to the card view so the chosen result is visible right away.
                ToggleHistory();
            };
        }

        private void LayoutAll()
        {
            // Card positions stay fixed below a width of 640, and the scroll panel scrolls
            // sideways instead. The 2-pixel margin keeps the cards inside the client area.
            int width = Math.Max(640, _scroll.ClientSize.Width - 2);
            // AutoScrollPosition is zero or negative once the panel is scrolled, so adding it
            // keeps cards where they belong within the scrolled content.
            int x = _scroll.AutoScrollPosition.X, y = _scroll.AutoScrollPosition.Y;

            _info.SetBounds(x, y, width, 100);
            // Four equal columns inside 20-pixel margins; at a width of 1000 each column is
            // (1000-40)/4=240.
            int infoColumn = (width - 40) / 4;
            for (int i = 0; i < 4; i++)
            {
                _infoCaptions[i].Location = new Point(20 + i * infoColumn, 50);
                _infoValues[i].SetBounds(20 + i * infoColumn, 68, infoColumn - 10, 22);
            }
            y += 112;

            // Two cards with a 12-pixel gap, and the second one takes the remainder so odd widths
            // add up. At 1000, half=(1000-12)/2=494 and the upload card is 1000-494-12=494 wide.
            int half = (width - 12) / 2;
            LayoutSpeedCard(_downCard, _downGauge, _downStats, _downCaps, x, y, half);
            LayoutSpeedCard(_upCard, _upGauge, _upStats, _upCaps, x + half + 12, y, width - half - 12);
            y += 282;

            // The bottom row splits 56% and 19%, with the rest going to bufferbloat after two
            // 12-pixel gaps. At 1000 that gives 560, 190 and 1000-560-190-24=226.
            int activity = (int)(width * 0.56), latency = (int)(width * 0.19);
            int bloat = width - activity - latency - 24;
            _activityCard.SetBounds(x, y, activity, 240);
            _latencyCard.SetBounds(x + activity + 12, y, latency, 240);
            _bloatCard.SetBounds(x + activity + latency + 24, y, bloat, 240);

            // Mark column centers are offsets from x=190 across the space past the names. At an
            // activity width of 560, nameWidth=370, colA=190+99=289 and colB=190+281=471.
            int nameWidth = Math.Max(120, activity - 190);
            int colA = 190 + (int)(nameWidth * 0.27), colB = 190 + (int)(nameWidth * 0.76);
            _actHeadIdeal.Location = new Point(colA - _actHeadIdeal.Width / 2, 46);
            _actHeadLoaded.Location = new Point(colB - _actHeadLoaded.Width / 2, 46);
            for (int i = 0; i < _activityRows.Count; i++)
            {
                int rowY = 80 + i * 30;
                _activityRows[i].Name.Location = new Point(20, rowY + 1);
                // The marks are 60 wide, so subtracting 30 centers them on their column.
                _activityRows[i].Ideal.Location = new Point(colA - 30, rowY);
                _activityRows[i].Loaded.Location = new Point(colB - 30, rowY);
            }
            _badge.Location = new Point((bloat - _badge.Width) / 2, 64);

            // Sets the scrollable height from the content's real extent. Removing the scroll
            // offset gives 112+282=394, and adding the bottom row's 240 plus a 12 margin gives
            // 646.
            _scroll.AutoScrollMinSize = new Size(0, y - _scroll.AutoScrollPosition.Y + 240 + 12);
        }

        private void LayoutSpeedCard(RoundedPanel card, SpeedGauge gauge, Label[] stats, Label[] caps, int x, int y, int w)
        {
            card.SetBounds(x, y, w, 270);
            // The gauge is capped at 300 wide and centered in the card; with w=494 it is 300 wide
            // at x=97.
            gauge.Size = new Size(Math.Min(300, w - 40), 176);
            gauge.Location = new Point((w - gauge.Width) / 2, 44);
            // Three stat columns inside 20-pixel margins; with w=494 each is (494-40)/3=151 wide.
            int cell = (w - 40) / 3;
            for (int i = 0; i < 3; i++)
            {
                caps[i].Location = new Point(20 + i * cell, 226);
                stats[i].Location = new Point(20 + i * cell, 244);
            }
        }

        private void ClearResult()
        {
            _result = null;
            // With no result there is nothing to copy.
            _copyButton.Enabled = false;
            _infoTitle.Text = "Último resultado";
            _infoDate.Text = "nenhum teste ainda";
            foreach (var v in _infoValues) v.Text = "—";
            // Max is set before Value, so the zero value is shown on the default 100 scale.
            _downGauge.Max = _upGauge.Max = 100;
            _downGauge.Value = _upGauge.Value = 0;
            foreach (var l in _downStats.Concat(_upStats)) l.Text = "—";
            foreach (var l in _latencyValues) l.Text = "—";
            _badge.Grade = "—";
            // Resets every mark to a muted dash, the same look SetMark gives to a missing rating.
            foreach (var (_, i, lo) in _activityRows)
            {
                i.Text = lo.Text = "—";
                i.ForeColor = lo.ForeColor = Theme.TextMuted;
            }
            LayoutAll();
        }

        private void ShowResult(SpeedTestResult r, bool previous)
        {
            _result = r;
            _copyButton.Enabled = true;
            // A result from history or from the constructor is labelled as the last result; only a
            // run that just finished is labelled plain "Resultado".
            _infoTitle.Text = previous ? "Último resultado" : "Resultado";
            _infoDate.Text = r.When.ToString("dd/MM/yyyy - HH:mm:ss");
            _infoValues[0].Text = Dash(r.Interface);
            _infoValues[1].Text = Dash(r.Isp);
            _infoValues[2].Text = Dash(r.Ip);
            _infoValues[3].Text = Dash(r.Location);

            // Each gauge's scale comes from SpeedGauge.NiceMax for the final speed, and it is set
            // before the value.
            _downGauge.Max = SpeedGauge.NiceMax(r.DownloadMbps);
            _downGauge.Value = r.DownloadMbps;
            _upGauge.Max = SpeedGauge.NiceMax(r.UploadMbps);
            _upGauge.Value = r.UploadMbps;

            _downStats[0].Text = Core.Payload.PayloadComponents.FormatBytes(r.DownloadBytes);
            _downStats[1].Text = Ms(r.DownLatencyMs);
            _downStats[2].Text = Ms(r.DownJitterMs, 1);
            _upStats[0].Text = Core.Payload.PayloadComponents.FormatBytes(r.UploadBytes);
            _upStats[1].Text = Ms(r.UpLatencyMs);
            _upStats[2].Text = Ms(r.UpJitterMs, 1);

            _latencyValues[0].Text = Ms(r.IdleLatencyMs);
            // The loaded latencies repeat the average pings shown on the download and upload
            // cards.
            _latencyValues[1].Text = Ms(r.DownLatencyMs);
            _latencyValues[2].Text = Ms(r.UpLatencyMs);
            _badge.Grade = r.Bufferbloat;

            for (int i = 0; i < _activityRows.Count; i++)
            {
                // When the result has fewer activities than there are rows, the extra rows get a
                // null rating and show a dash.
                ActivityRating? rating = i < r.Activities.Count ? r.Activities[i] : null;
                SetMark(_activityRows[i].Ideal, rating?.IdealOk);
                SetMark(_activityRows[i].Loaded, rating?.LoadedOk);
            }

            LayoutAll();
        }

        private static void SetMark(Label mark, bool? ok)
        {
            // A null rating gives a muted dash, true gives an accent check mark and false gives a
            // "!" in the warning color.
            mark.Text = ok is null ? "—" : (ok.Value ? "✓" : "!");
            mark.ForeColor = ok is null ? Theme.TextMuted : (ok.Value ? Theme.Accent : Theme.StatusWarning);
        }

        private static string Dash(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
        /// <summary>
        /// Formats milliseconds with the given number of decimals in the current culture. For
        /// example, 12.345 with 1 decimal uses the pattern "0.0" and shows as 12.3 ms, and a null
        /// value shows as a dash.
        /// </summary>
        private static string Ms(double? v, int decimals = 0) => v is { } x ? x.ToString(decimals == 0 ? "0" : "0." + new string('0', decimals)) + " ms" : "—";

        public void CancelRun()
        {
            // Does nothing between runs, when _cts is null. Dispose also calls it while a run may
            // be finishing.
            try { _cts?.Cancel(); } catch { /* nada a cancelar */ }
        }

        private async Task RunOrCancelAsync()
        {
            // A second click during a run cancels it; the await below then ends in the
            // OperationCanceledException handler.
            if (_running) { CancelRun(); return; }
            if (_disposed) return;
            // Returns to the card view so progress and the result are visible.
            if (_showingHistory) ToggleHistory();

            _running = true;
            _runButton.Text = "Cancelar";
            // History and copy are locked for the whole run; the finally block turns them back on.
            _historyButton.Enabled = _copyButton.Enabled = false;
            _status.ForeColor = Theme.StatusRunning;
            _status.Text = "Iniciando…";
            _downGauge.Value = _upGauge.Value = 0;
            _downGauge.Max = _upGauge.Max = 100;
            _infoTitle.Text = "Testando…";
            _infoDate.Text = "";

            _cts = new CancellationTokenSource();
            // Progress<T> posts each report to the context captured here, which is the UI thread
            // that handled the click, so the callback can update controls directly.
            var progress = new Progress<SpeedProgress>(p =>
            {
                if (_disposed) return;
                _status.Text = p.Text + (p.CurrentMbps is > 0 ? $"  {p.CurrentMbps.Value:0} Mbps" : "");
                if (p.CurrentMbps is { } v)
                {
                    // The gauge is picked before the phase test, but only Download and Upload
                    // reports move it; any other phase only changes the status text.
                    var g = p.Phase == SpeedPhase.Download ? _downGauge : _upGauge;
                    if (p.Phase is SpeedPhase.Download or SpeedPhase.Upload)
                    {
                        // Rescales once the speed goes past about 87% of the scale. With Max 100
                        // the threshold is 100/1.15≈86.96, so a report of 90 Mbps sets Max to
                        // NiceMax(90) before the value is drawn.
                        if (v > g.Max / 1.15) g.Max = SpeedGauge.NiceMax(v); // sobe a escala se a velocidade real passar da prevista
                        g.Value = v;
                    }
                }
            });
            try
            {
                var result = await new SpeedTest().RunAsync(progress, _cts.Token);
                // The control may have been disposed while the test ran, in which case nothing on
                // it is touched.
                if (_disposed) return;
                ShowResult(result, previous: false);
                // The result is shown before it is saved, so the cards update even if saving to
                // the history takes a moment.
                SpeedHistory.Add(result, _historyPath);
                _status.ForeColor = Theme.StatusOk;
                _status.Text = "Concluído.";
            }
            catch (OperationCanceledException)
            {
                if (_disposed) return;
                _status.ForeColor = Theme.StatusWarning;
                _status.Text = "Teste cancelado.";
                // Volta ao último resultado salvo.
                var last = SpeedHistory.Load(_historyPath);
                // A cancelled run leaves the cards showing the saved first history entry, or the
                // empty state, rather than partial values.
                if (last.Count > 0) ShowResult(last[0], previous: true); else ClearResult();
            }
            catch (SpeedTestException ex)
            {
                // Erro AMIGÁVEL (sem internet, sem servidor): mensagem pronta no status, sem pilha de rede crua.
                if (_disposed) return;
                _status.ForeColor = Theme.StatusWarning;
                _status.Text = ex.Message;
                var last = SpeedHistory.Load(_historyPath);
                if (last.Count > 0) ShowResult(last[0], previous: true); else ClearResult();
            }
            catch (Exception ex)
            {
                if (_disposed) return;
                _status.ForeColor = Theme.StatusWarning;
                _status.Text = "Falha no teste: " + ex.Message;
                // An unexpected failure clears the cards rather than restoring history, which also
                // clears _result and leaves copy disabled.
                ClearResult();
            }
            finally
            {
                _running = false;
                // Disposed even when the control is gone, so a later CancelRun never reaches a
                // source from an earlier run.
                _cts?.Dispose();
                _cts = null;
                if (!_disposed)
                {
                    _runButton.Text = "▶  Executar scanner";
                    _historyButton.Enabled = true;
                    // Copy is turned back on only when a result is on screen, so it stays off
                    // after ClearResult.
                    _copyButton.Enabled = _result is not null;
                }
            }
        }

        private void CopyResult()
        {
            if (_result is null) return;
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, which the catch reports in the status line.
                Clipboard.SetText(_result.ToText());
                _status.ForeColor = Theme.StatusOk;
                _status.Text = "Resultado copiado.";
            }
            catch (Exception ex)
            {
                _status.ForeColor = Theme.StatusWarning;
                _status.Text = "Não foi possível copiar: " + ex.Message;
            }
        }

        private void ToggleHistory()
        {
            _showingHistory = !_showingHistory;
            if (_showingHistory)
            {
                // The list is rebuilt from disk each time it opens, so a run that just finished
                // appears without any other refresh.
                _historyList.Items.Clear();
                foreach (var r in SpeedHistory.Load(_historyPath))
                {
                    var item = new ListViewItem(new[]
                    {
                        r.When.ToString("dd/MM/yyyy HH:mm"),
                        $"{r.DownloadMbps:0} Mbps",
                        $"{r.UploadMbps:0} Mbps",
                        $"{r.IdleLatencyMs:0} ms",
                        r.Bufferbloat,
                        r.Isp
                    })
                    { Tag = r, ForeColor = Theme.Text };
                    _historyList.Items.Add(item);
                }
                if (_historyList.Items.Count == 0)
                    _historyList.Items.Add(new ListViewItem(new[] { "nenhum teste ainda", "", "", "", "", "" }) { ForeColor = Theme.TextMuted });
            }
            // Swaps which Fill control is visible; the history button doubles as the way back.
            _scroll.Visible = !_showingHistory;
            _historyList.Visible = _showingHistory;
            _historyButton.Text = _showingHistory ? "Voltar" : "Ver histórico";
            if (_showingHistory)
            {
                _status.ForeColor = Theme.TextMuted;
                _status.Text = "Dê dois cliques num teste para ver os detalhes.";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Set before cancelling so that the run's catch and finally blocks, when they
                // resume, skip every control update.
                _disposed = true;
                CancelRun();
                // Only the two shared fonts are disposed here; the fonts made inline for single
                // labels and buttons are not tracked by this class.
                _small.Dispose();
                _bold.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
