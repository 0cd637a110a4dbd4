/*
 * Runs one FPS measurement for the before or after slot of the benchmark session, using either the
 * test scene or the PresentMon capture of a running game, and stores the result in the session.
 * For a game it counts down, requires the game to be in the foreground, then reads hardware
 * sensors about once a second while the capture runs. Those readings are attached to the result.
 * Errors become warnings, cancellation through the linked token is reported, and the finally block
 * releases the monitor and clears the busy state.
 */
using System.Globalization;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Medição de FPS do ANTES ou do DEPOIS: no jogo escolhido (PresentMon) ou na cena de teste do SuperPack.</summary>
public sealed partial class BenchmarkPage
{
    /// <summary>Mede o FPS e grava no lado pedido. O jogo precisa estar em primeiro plano quando a contagem termina.</summary>
    public async Task MeasureFpsAsync(bool before, GameProcess? target = null, int? countdown = null)
    {
        // A call made while busy or after disposal returns without measuring or showing anything.
        if (_busy || _disposed)
            return;
        var game = target ?? _gameSelect.SelectedItem as GameProcess;
        if (game == null)
        {
            Warn("Abra o jogo e clique em \"Atualizar lista\" para escolhê-lo.", "Abra um jogo primeiro");
            return;
        }
        if (!game.IsScene && _capture == null)
        {
            Say("O medidor de FPS (PresentMon) não foi encontrado. Abra Otimização e use Preparar para extrair as ferramentas, ou meça com a cena de teste.");
            return;
        }
        SetBusy(true);
        // Linked to the page-wide token and kept in _measureCts, so cancelling either source stops
        // the countdown delays and the capture.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _measureCts = cts;
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var side = before ? "ANTES" : "DEPOIS";
        try
        {
            FpsResult? fps;
            var seconds = SelectedSeconds;
            if (game.IsScene)
            {
                Say("Cena de teste em andamento (" + side + "). Esc cancela.");
                var options = CurrentSceneOptions;
                fps = FromScene(await SceneRunner(FindForm(), seconds, options, cts.Token), options);
            }
            else
            {
                // An explicit countdown overrides the setting. A value of 0 or less skips the
                // countdown, and the foreground check runs at once.
                for (var left = countdown ?? CountdownSeconds; left > 0; left--)
                {
                    Say("Medição do " + side + " em " + left + " s: coloque o jogo em primeiro plano.");
                    if (ShowOverlay) { OpenOverlay(game.Exe, game.Window); SetOverlay("SUPERPACK · " + side, "Medindo em " + left + "…"); }
                    await Task.Delay(1000, cts.Token);
                }
                if (!IsGameForeground(game.Exe))
                    throw new FocusException("O jogo não estava em primeiro plano quando a medição começou. Volte para o jogo e meça de novo.", "Volte para o jogo");
                EnsureMonitor(game);
                OpenOverlay(game.Exe, game.Window);
                SetOverlay("SUPERPACK · MEDINDO " + side, seconds + " s de medição…");
                Say("Medindo o FPS de " + game.Name + " por " + seconds + " s…");
                var samples = new List<SensorSample>();
                var capture = _capture!.CaptureAsync(game.Exe, seconds, cts.Token);
                using (var sensors = _probe.Sensors())
                {
                    var start = DateTime.Now;
                    // Each pass waits for the capture or one second, whichever finishes first,
                    // then stamps a sensor reading with the elapsed seconds rounded to two places.
                    // A null sensor source or a failed read is simply skipped, so it never aborts
                    // the measurement.
                    while (!capture.IsCompleted)
                    {
                        await Task.WhenAny(capture, Task.Delay(1000));
                        try { if (sensors?.Read() is { } s) { s.T = Math.Round((DateTime.Now - start).TotalSeconds, 2); samples.Add(s); } } catch { }
                    }
                }
                fps = await capture;
                if (fps != null)
                {
                    fps.GameName = game.Name;
                    fps.Samples = samples;
                    fps.Resolution = GameWindows.ResolutionText(game.Exe, game.Window) ?? "";
                    // Index 0 or no selection stores an empty quality. Otherwise the label's
                    // "Qualidade: " prefix is stripped.
                    fps.Quality = _qualitySelect.SelectedIndex <= 0 ? "" : _qualitySelect.SelectedItem?.ToString()?.Replace("Qualidade: ", "") ?? "";
                }
            }
            if (fps == null)
                throw new FocusException("O jogo desenhou poucos quadros durante a medição. Deixe o jogo rodando em primeiro plano e meça de novo.", "Poucos quadros medidos");

            // An existing slot keeps its version and hardware and only gets the new Fps. A new
            // snapshot probes the hardware off the UI thread.
            var snap = Slot(before) ?? new BenchSnapshot { AppVersion = ObvoTor.SuperPack.Core.SolritraInfo.Version, Hardware = await Task.Run(_probe.Hardware) };
            snap.Fps = fps;
            SetSlot(before, snap);
            _store.Save(_session);
            var line = fps.AvgFps.ToString("0", br) + " FPS · 1% low " + fps.Low1Fps.ToString("0", br);
            Say(side + " medido: " + line + ".");
            if (ShowOverlay && !game.IsScene)
            {
                SetOverlay("SUPERPACK · " + side, line, true, false);
                _overlayTimer.Interval = OverlayResultMs;
                _overlayTimer.Start();
            }
        }
        catch (OperationCanceledException)
        {
            Say("Medição cancelada.");
            if (!_liveOn) CloseOverlay();
        }
        catch (FocusException ex)
        {
            Warn(ex.Message, ex.Short);
        }
        catch (Exception ex)
        {
            Warn("Não consegui medir o FPS: " + ex.Message, "A medição falhou");
        }
        finally
        {
            // Runs on every exit path, including the early throws after SetBusy(true). UI calls
            // are skipped once the page is disposed.
            _measureCts = null;
            cts.Dispose();
            ReleaseMonitor();
            if (!_disposed)
            {
                SetBusy(false);
                RefreshUi();
            }
        }
    }
}
