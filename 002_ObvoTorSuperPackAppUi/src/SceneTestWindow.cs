/*
 * Opens a borderless, topmost window centred on the owner's screen and runs a scene benchmark into
 * it on a worker thread, with an overlay showing progress. RunAsync links the caller's token with
 * Esc in the window, so either one cancels the run. The result returns to the caller, and both
 * windows are hidden however the run ends.
 */
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

public sealed class SceneForm : Form
{
    public event Action? CancelRequested;

    public SceneForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.Black;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        Text = "SuperPack · cena de teste";
        // Opaque painting together with the empty OnPaintBackground means WinForms never erases
        // the client area, which the benchmark draws itself.
        SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Because KeyPreview is on, the form sees Esc even when a child control has focus. It only
        // raises CancelRequested, and the run stops through the linked token.
        if (e.KeyCode == Keys.Escape) { CancelRequested?.Invoke(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e) { /* a cena desenha o próprio fundo */ }
}

public static class SceneTestWindow
{
    public static async Task<SceneResult> RunAsync(Control owner, int seconds, CancellationToken externalCt,
        Action<string>? status = null, SceneOptions? options = null)
    {
        var wa = Screen.FromControl(owner).WorkingArea;
        // The window is capped at 1280×720 and kept 80 px smaller than the working area. For
        // example, a 1366×728 area gives 1280×648.
        int cw = Math.Min(1280, wa.Width - 80), ch = Math.Min(720, wa.Height - 80);

        using var form = new SceneForm
        {
            Size = new Size(cw, ch),
            Location = new Point(wa.Left + (wa.Width - cw) / 2, wa.Top + (wa.Height - ch) / 2),
        };
        using var hud = new FpsOverlay();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        form.CancelRequested += () => cts.Cancel();

        form.Show();
        form.Activate();
        await Task.Delay(150);

        hud.SetText("Aquecendo a placa…", true, "SUPERPACK · TESTE");
        hud.SetSub("Esc para cancelar");
        hud.ShowOn(null, form.Handle);

        // The handle and client size are read here on the UI thread, before the worker starts. The
        // captured UI context is then used to post overlay updates back.
        var handle = form.Handle;
        int width = form.ClientSize.Width, height = form.ClientSize.Height;
        var ui = SynchronizationContext.Current;

        try
        {
            return await Task.Run(() =>
            {
                using var bench = new SceneBenchmark(handle, width, height, options);
                return bench.Run(seconds, cts.Token, (fps, left) =>
                {
                    string line = $"{fps:0} FPS  ·  faltam {left} s";
                    // Progress callbacks run on the worker thread, so each overlay update is
                    // posted to the UI context. The update is skipped if the overlay has already
                    // been disposed.
                    ui?.Post(_ => { if (!hud.IsDisposed) hud.SetText(line, true, "SUPERPACK · TESTE"); }, null);
                });
            }, cts.Token);
        }
        finally
        {
            // Hiding in finally covers success, cancellation and exceptions alike. The using
            // declarations then dispose the overlay, the form and the token source.
            hud.Hide();
            form.Hide();
        }
    }
}
