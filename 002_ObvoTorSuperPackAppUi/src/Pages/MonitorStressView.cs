/*
 * Shows a stress-test page that runs each PC part at full load in turn and paints per-part results
 * and an overall verdict. The constructor builds a hero panel with the duration chips and
 * start/stop buttons, a notice line, one card per StressPart and a verdict card, then repaints the
 * last stored report. StartAsync checks for a running game, asks for confirmation, and awaits the
 * Runner delegate. Progress events reach OnProgress, which routes them to cards. The finished
 * report goes through ShowReport, which saves it. A CancellationTokenSource lives only while a run
 * is active, and StopTest, CancelTest and Dispose all cancel through it.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// "Teste de estresse": puts each part at max, one at a time, and shows which one slows down or overheats.
/// </summary>
public sealed class MonitorStressView : UserControl
{
    /// <summary>
    /// Fixed pt-BR culture so dates in notices and the verdict always use that culture's calendar
    /// and digits, whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Runs the suite.</summary>
    public Func<IReadOnlyDictionary<StressPart, int>, IProgress<StressProgress>?, CancellationToken,
        Task<StressReport>> Runner { get; set; } = (secs, progress, ct) => StressTests.CreateRunner().RunAsync(secs, progress, ct);

    /// <summary>"Ask before stressing the PC."</summary>
    public Func<string, bool> Confirm { get; set; }

    /// <summary>The name of a running game, or null.</summary>
    public Func<string?> GameRunning { get; set; } = () =>
        StressGuard.RunningGame(new RealProcessControl());

    /// <summary>Creates the report store.</summary>
    public static Func<StressStore> StoreFactory = () => new StressStore(null);

    private readonly StressStore _store;
    private readonly ModernButton _start;
    private readonly ModernButton _stop;
    private readonly Chip _quick = new("Rápido (2 min)");
    private readonly Chip _fullChip = new("Completo (4 min)");
    private readonly Label _notice;
    private readonly RoundedPanel _hero;
    private readonly StressPartCard[] _cards;
    private readonly StressVerdictCard _verdict = new();
    /// <summary>
    /// Non-null only between the start of a run and its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// _busy blocks a second run and duration changes mid-run. _full starts true to match the full
    /// chip, which the constructor marks as on.
    /// </summary>
    private bool _busy, _full = true;

    public MonitorStressView(StressStore store)
    {
        _store = store;
        Confirm = msg => AppDialog.Show(
            this, msg, "Teste de estresse",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        _hero = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Size = new Size(900, 190), Name = "hero" };
        _hero.Controls.Add(new Label { Text = "Teste de estresse", Location = new Point(24, 18), AutoSize = true,
            ForeColor = Theme.Text, Font = new Font(Theme.Family, 17f, FontStyle.Bold), BackColor = Theme.Surface });
        var usa = new Label
        {
            Text = "Põe cada peça do PC para trabalhar no máximo, uma de cada vez (processador, placa de vídeo, memória de vídeo, memória RAM e SSD), e mostra quem perde velocidade ou esquenta demais. Mede o que cada peça aguenta; o limite de um jogo específico depende dele. " +
                "O PC vai esquentar e as ventoinhas vão subir. O teste para sozinho se a CPU ou a GPU passar de " +
                95d.ToString("0") + " °C.",
            Location = new Point(24, 54), Size = new Size(850, 62), ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5f), BackColor = Theme.Surface,
            Name = "heroText",
        };
        _hero.Controls.Add(usa);

        _quick.Location = new Point(24, 128);
        // Places the full chip 8 px to the right of the quick chip, on the same row.
        _fullChip.Location = new Point(24 + _quick.Width + 8, 128);
        _fullChip.On = true;
        _quick.Click += (_, _) => SetDuration(false);
        _fullChip.Click += (_, _) => SetDuration(true);
        _hero.Controls.Add(_quick);
        _hero.Controls.Add(_fullChip);

        _start = new ModernButton
        {
            Text = "Iniciar teste de estresse", Name = "start", Radius = 12, Size = new Size(260, 46), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent, ForeColor = Theme.OnAccent,
        };
        _start.Click += async (_, _) => await StartAsync();
        _stop = new ModernButton
        {
            Text = "Parar o teste", Name = "stop", Radius = 12, Size = new Size(200, 46), Cursor = Cursors.Hand, Visible = false,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover, BorderColor = Theme.StatusDanger, ForeColor = Theme.StatusDanger,
        };
        _stop.Click += (_, _) => StopTest();
        _hero.Controls.Add(_start);
        _hero.Controls.Add(_stop);

        _notice = new Label { Size = new Size(900, 28), ForeColor = Theme.TextMuted, Font = Theme.FontStrong, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true, Name = "notice" };

        // One card per enum value, in the order Enum.GetValues returns them. OnProgress relies on
        // this order.
        _cards = Enum.GetValues<StressPart>().Select(p => new StressPartCard(p) { Name = "stress-" + p }).ToArray();

        Controls.Add(_hero);
        Controls.Add(_notice);
        foreach (var c in _cards) Controls.Add(c);
        Controls.Add(_verdict);
        Resize += (_, _) => LayoutAll();
        LayoutAll();

        // Repaints the saved report with save off, so the loaded report is not written back.
        var last = _store.Load();
        if (last is not null)
        {
            ShowReport(last, save: false);
            SetNotice("Último teste: " + last.When.ToString("dd/MM/yyyy HH:mm", Br) + ".", false);
        }
    }

    #region API

    public ModernButton StartButton => _start;
    public ModernButton StopButton => _stop;
    public Chip QuickChip => _quick;
    public Chip FullChip => _fullChip;
    public IReadOnlyList<StressPartCard> Cards => _cards;
    public StressVerdictCard Verdict => _verdict;
    public string NoticeText => _notice.Text;
    public bool Busy => _busy;
    public bool Full => _full;

    private void SetDuration(bool full)
    {
        // Ignored while a run is active, so the chosen durations cannot change under a running
        // suite.
        if (_busy) return;
        _full = full;
        _quick.On = !full;
        _fullChip.On = full;
    }

    private void SetNotice(string text, bool warn)
    {
        _notice.Text = text;
        _notice.ForeColor = warn ? Theme.StatusWarning : Theme.TextMuted;
    }

    private void LayoutAll()
    {
        // Usable width reserves room for a vertical scrollbar and never goes below 640. For
        // example, a 1000 px client width gives 1000 − 64 − scrollbar width.
        int w = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 640);
        // AutoScrollPosition is zero or negative when scrolled, so adding it keeps children
        // aligned with the scrolled content.
        int x = Padding.Left + AutoScrollPosition.X, y = Padding.Top + AutoScrollPosition.Y;
        _hero.SetBounds(x, y, w, 190);
        if (_hero.Controls["heroText"] is { } t) t.Width = w - 48;
        // Pins the start button 24 px from the hero's bottom-right corner. With the 190 px height
        // and 46 px button, its top is at 120.
        _start.Location = new Point(_hero.Width - 24 - _start.Width, _hero.Height - 24 - _start.Height);
        // The stop button shares the start button's row but is right-aligned by its own, narrower
        // width.
        _stop.Location = _start.Location; _stop.Left = _hero.Width - 24 - _stop.Width;
        y += _hero.Height + 6;
        _notice.SetBounds(x, y, w, 28);
        y += 34;
        foreach (var card in _cards) { card.SetBounds(x, y, w, card.Height); y += card.Height + 12; }
        _verdict.SetBounds(x, y, w, _verdict.Height);
        y += _verdict.Height + Padding.Bottom;
        // Subtracting the scroll offset turns y back into the full content height, so the scroll
        // range does not shrink while the page is scrolled.
        AutoScrollMinSize = new Size(0, y - AutoScrollPosition.Y);
    }

    #endregion

    #region Run

    public async Task StartAsync()
    {
        if (_busy) return;
        string? game = GameRunning();
        if (game is not null)
        {
            SetNotice("Feche o jogo (" + game + ") antes de testar: o teste usa a CPU e a GPU no máximo e o resultado não valeria.", true);
            return;
        }

        // Math.Round rounds halves to even, so a 150 s total shows 2 minutes.
        var secs = StressTests.Durations(_full);
        int minutes = (int)Math.Round(secs.Values.Sum() / 60.0);
        if (!Confirm("O teste vai deixar a CPU, a placa de vídeo, a memória e o SSD no máximo por uns " + minutes + " minutos.\n\n" +
                     "• O PC vai esquentar e as ventoinhas vão subir.\n• A tela pode ficar lenta nos momentos em que a placa de vídeo está no máximo.\n" +
                     "• O SSD recebe até 40 GB de escrita em um arquivo temporário, que é apagado no fim.\n" +
                     "• O teste para sozinho acima de " + 95d.ToString("0") + " °C, e você pode parar quando quiser.\n\n" +
                     "Salve o que estiver aberto. Continuar?")) return;

        _busy = true;
        // A fresh source per run, because a cancelled source cannot be reused.
        _cts = new CancellationTokenSource();
        foreach (var c in _cards) c.Reset();
        _verdict.Clear();
        _start.Visible = false; _stop.Visible = true; _stop.Enabled = true; _stop.Text = "Parar o teste";
        _quick.Enabled = _fullChip.Enabled = false;
        SetNotice("Rodando o teste… não use o PC até acabar.", false);

        StressReport? rep = null;
        try
        {
            // Progress<T> captures the UI synchronization context when it is created here, so
            // OnProgress runs on the UI thread.
            rep = await Runner(secs, new Progress<StressProgress>(OnProgress), _cts.Token);
        }
        catch (Exception ex)
        {
            // Any exception, a cancellation thrown by the runner included, leaves rep null, so no
            // report is painted or saved.
            SetNotice("O teste falhou: " + ex.Message, true);
        }
        finally
        {
            // Runs on success and failure alike, so the buttons and chips are always restored.
            _busy = false;
            _cts?.Dispose(); _cts = null;
            _start.Visible = true; _stop.Visible = false;
            _quick.Enabled = _fullChip.Enabled = true;
        }
        if (rep is not null)
        {
            ShowReport(rep, save: true);
            SetNotice(rep.Cancelled ? "Teste interrompido." : "Teste concluído em " + rep.When.ToString("HH:mm", Br) + ".", false);
        }
    }

    private void StopTest()
    {
        // Disabling the button prevents repeated clicks while the runner winds down.
        _stop.Enabled = false; _stop.Text = "Parando…";
        // Exceptions from Cancel are swallowed, so a click during teardown cannot crash the UI.
        try { _cts?.Cancel(); } catch { }
    }

    /// <summary>Applies a progress update to the matching part card.</summary>
    private void OnProgress(StressProgress p)
    {
        // Uses the enum's value as the card index. This holds only while StressPart values are
        // 0..n−1 in declaration order.
        var card = _cards[(int)p.Part];
        // A finished result wins over a start event, and anything else is treated as a live
        // sample.
        if (p.Result is not null) card.SetResult(p.Result);
        else if (p.Started) card.Begin(p.Seconds);
        else card.Tick(p);
    }

    /// <summary>Paints a finished report. Saves it only when <paramref name="save"/> is set.</summary>
    public void ShowReport(StressReport rep, bool save)
    {
        foreach (var c in _cards)
        {
            // A part missing from the report has its card reset and labelled, interrupted or
            // waiting depending on whether the run was cancelled.
            var r = rep.Parts.FirstOrDefault(x => x.Part == c.Part);
            if (r is not null) c.SetResult(r);
            else { c.Reset(); c.Idle = rep.Cancelled ? "Interrompido" : "Aguardando"; c.Invalidate(); }
        }
        // An empty headline falls back to the "no result" text.
        _verdict.Set(rep.Headline.Length > 0 ? rep.Headline : "Sem resultado.", rep.Level,
            "Teste de " + rep.When.ToString("dd/MM/yyyy HH:mm", Br) + (rep.Cancelled ? " (interrompido)" : "") +
            ". O teste mostra o que cada peça aguenta, não o que um jogo específico precisa.");
        // Reports with no part results are never saved, so an early cancel keeps the previous
        // saved report.
        if (save && rep.Parts.Count > 0) _store.Save(rep);
    }

    public void CancelTest()
    {
        // Public hook for the host to cancel. It does not change buttons; StartAsync's finally
        // restores them.
        try { _cts?.Cancel(); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels a running test when the control is disposed, so the suite does not keep loading
        // the PC after the page is gone.
        if (disposing) { try { _cts?.Cancel(); } catch { } }
        base.Dispose(disposing);
    }

    #endregion
}
