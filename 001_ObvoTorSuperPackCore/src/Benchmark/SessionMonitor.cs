using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Benchmark;

public sealed class SessionLive
{
    public string Process { get; init; } = "";

    public double? Cpu { get; init; }

    public double? Gpu { get; init; }

    public double ElapsedSeconds { get; init; }

    public int Frames { get; init; }

    /// <summary>Velocímetro: FPS dos quadros dos últimos dois segundos. Some quando a tela trava.</summary>
    public double? Fps { get; init; }

    public double? AvgFps { get; init; }

    /// <summary>FPS dos 1% mais lentos, estimado pelo histograma de frametime.</summary>
    public double? Low1 { get; init; }

    /// <summary>FPS dos 0,1% mais lentos, estimado pelo histograma de frametime.</summary>
    public double? Low01 { get; init; }

    public double WorstMs { get; init; }

    public bool Paused { get; init; }

    /// <summary>Dados de hardware da leitura (temperatura, clock, RAM e VRAM, se houver).</summary>
    public double? CpuTemp { get; init; }

    public double? GpuTemp { get; init; }

    public double? CpuClockMhz { get; init; }

    public double? GpuClockMhz { get; init; }

    public double RamUsedMb { get; init; }

    public double RamTotalMb { get; init; }

    public double? VramUsedMb { get; init; }

    public double? VramTotalMb { get; init; }

    /// <summary>Disco: percentual do tempo ocupado e latência de leitura.</summary>
    public double? DiskBusy { get; init; }

    public double? DiskLatencyMs { get; init; }
}

/// <summary>
/// Uma sessão de monitoramento. Mede o FPS pelo presentmon e lê CPU, GPU e RAM
/// durante o jogo, e devolve as contas para mostrar, salvar e comparar.
/// </summary>
public sealed class SessionMonitor : IDisposable
{
    /// <summary>Quadros mínimos (1%) para mostrar ao vivo. Abaixo disso o p99 sai instável.</summary>
    public const int MinFramesFor1 = 100;

    /// <summary>Quadros mínimos (0,1%) para mostrar ao vivo. Abaixo disso o número é ruído.</summary>
    public const int MinFramesFor01 = 1000;

    /// <summary>Teto de quadros em memória. Cerca de sete horas de jogo a 120 quadros por segundo.</summary>
    public const int MaxFrames = 3_000_000;

    /// <summary>Depois de voltar de outro app para o jogo, os quadros do retorno não contam por esse tempo.</summary>
    public const int RefocusGraceMs = 500;

    /// <summary>Se passar desse tempo sem quadros, o velocímetro fica vazio, sem o último número.</summary>
    public const int StaleMs = 3000;

    /// <summary>
    /// Frame times are bucketed in 0.1 ms steps; the last bin collects everything from about 1000
    /// ms up, matching the 1000 ms cap in OnFrame.
    /// </summary>
    private const double BinMs = 0.1;

    private const int Bins = 10002;

    private readonly IFrameStream? _stream;

    private readonly Func<IUsageSampler> _samplerFactory;

    private readonly Func<ISensorSource?>? _sensorFactory;

    /// <summary>Fonte de latência opcional, medida junto com o FPS.</summary>
    public ILatencyStream? Latency { get; set; }

    /// <summary>Mede só o hardware (CPU, GPU, RAM), sem gravador de quadros.</summary>
    public bool HardwareOnly { get; set; }

    public event Action<SessionLive>? Updated;

    /// <summary>Avisa quando a medição falha, com a mensagem para a tela.</summary>
    public event Action<string>? Failed;

    /// <summary>
    /// Lê os quadros da sessão em andamento por outra fonte. Só uma vez por sessão.
    /// </summary>
    public bool StartFallback(IFrameStream stream)
    {
        // Copies are taken first because Stop may null _cts on another thread at the same time.
        var cts = _cts;
        var proc = Process;
        // Fallback is allowed only while a session runs, and only once per session.
        if (cts is null || proc is null || _fallbackStarted)
            return false;
        _fallbackStarted = true;
        lock (_lock)
            _recent.Clear();
        Interlocked.Exchange(ref _lastFrameTicks, 0);
        _ = Task.Run(() => ReadFramesAsync(stream, proc, cts));
        return true;
    }

    private bool _fallbackStarted;

    public FpsFailure FailureKind { get; private set; } = FpsFailure.None;

    public bool Running => _cts is not null;

    public string? Process { get; private set; }

    public bool HasFrameStream => _stream is not null;

    /// <summary>Atingiu o teto de quadros.</summary>
    public bool Full => _full;

    private readonly LatencyStats _lat = new();

    private readonly object _lock = new();

    private readonly List<float> _frames = new(); // tudo que deu para ler da própria sessão

    private readonly List<(double T, double Ms)> _recent = new(); // quadros dos últimos três segundos

    private long[] _count = new long[Bins];

    private double[] _sum = new double[Bins];

    private double _totalMs;

    private double _worstMs;

    private CancellationTokenSource? _cts;

    private readonly List<SensorSample> _samples = new(); // CPU/GPU/RAM/clock ao longo da sessão

    private readonly Stopwatch _wall = new();

    private volatile bool _paused;

    private volatile bool _full;

    private long _ignoreUntil;

    private long _lastFrameTicks;

    private double _pausedSeconds;

    private long _pausedSince;

    /// <summary>Intervalo entre leituras e atualizações da tela, em ms. Padrão 1s.</summary>
    public int TickMs { get; set; } = 1000;

    public SessionMonitor(IFrameStream stream, Func<IUsageSampler>? samplerFactory = null,
        Func<ISensorSource?>? sensorFactory = null)
    {
        _stream = stream;
        _samplerFactory = samplerFactory ?? (() => new WindowsUsageSampler());
        _sensorFactory = sensorFactory;
    }

    /// <summary>Começa a medir. Não faz nada se já houver uma sessão rodando.</summary>
    public void Start(string processName)
    {
        if (Running) return;

        if (_stream is null && !HardwareOnly)
            throw new FpsCaptureException(
                "O medidor de FPS (PresentMon) não foi encontrado. Abra Otimização e use Preparar para extrair as ferramentas.",
                FpsFailure.Other);

        lock (_lock)
        {
            _frames.Clear();
            _recent.Clear();
            _count = new long[Bins];
            _sum = new double[Bins];
            _totalMs = 0;
            _worstMs = 0;
            _samples.Clear();
        }
        _lat.Clear();
        _full = false;
        _paused = false;
        _pausedSeconds = 0;
        _pausedSince = 0;
        Interlocked.Exchange(ref _ignoreUntil, 0);
        Interlocked.Exchange(ref _lastFrameTicks, 0);
        Process = processName;
        _fallbackStarted = false;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _wall.Restart();

        _ = Task.Run(() => TickLoopAsync(processName, cts.Token));
        if (_stream is not null && !HardwareOnly) // sem gravador de quadros, fica só a leitura de hardware
            _ = Task.Run(() => ReadFramesAsync(_stream, processName, cts));
        if (Latency is not null && _stream is not null && !HardwareOnly)
        {
            // The property is copied so a later change to Latency does not affect the running
            // reader.
            var lat = Latency;
            _ = Task.Run(() => ReadLatencyAsync(lat, processName, cts.Token));
        }
    }

    private async Task ReadLatencyAsync(ILatencyStream stream, string process, CancellationToken ct)
    {
        try { await stream.RunAsync(process, OnLatency, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { GameMonitorLog.Write($"Latência: parou ({ex.Message}). O FPS não é afetado."); }
    }

    private void OnLatency(LatencySample s)
    {
        // Latency samples obey the same pause, full and refocus-grace rules as frames, so both
        // describe the same stretch of play.
        if (_paused || _full || Stopwatch.GetTimestamp() < Interlocked.Read(ref _ignoreUntil)) return;
        // Timestamps are play time: wall time minus paused time, never below zero.
        _lat.Add(s, Math.Max(0, _wall.Elapsed.TotalSeconds - _pausedSeconds));
    }

    /// <summary>Para a medição agora e devolve o que foi gravado. Seguro de chamar mais de uma vez.</summary>
    public SessionCapture Stop()
    {
        var cts = _cts;
        // Clearing _cts first makes a second Stop return an empty capture and makes Running false
        // at once.
        _cts = null;
        if (cts is null) return new SessionCapture();
        try { cts.Cancel(); } catch { }
        _wall.Stop();
        // If Stop is called while paused, the open pause is added so PausedSeconds covers it.
        var pausedSeconds = _pausedSeconds
                            + (_paused && _pausedSince != 0 ? Stopwatch.GetElapsedTime(_pausedSince).TotalSeconds : 0);

        double[] frames;
        List<SensorSample> samples;
        lock (_lock)
        {
            frames = _frames.Select(f => (double)f).ToArray();
            samples = _samples.ToList();
        }
        var fps = FrameStats.FromFrameTimes(frames, Process ?? "");
        var lat = _lat.Summarize();
        Process = null;
        // Disposal is delayed so readers still holding the token can observe the cancellation
        // before the source goes away.
        _ = Task.Delay(5000).ContinueWith(_ => cts.Dispose());
        return new SessionCapture
        {
            Fps = fps,
            Samples = samples,
            WallSeconds = _wall.Elapsed.TotalSeconds,
            PausedSeconds = pausedSeconds,
            Frames = frames.Length,
            Latency = lat
        };
    }

    /// <summary>Lê os quadros do medidor até a sessão parar; avisa se ele cair antes.</summary>
    private async Task ReadFramesAsync(IFrameStream stream, string process, CancellationTokenSource cts)
    {
        string? failure = null;
        try
        {
            await stream.RunAsync(process, OnFrame, cts.Token).ConfigureAwait(false);
            // A stream that returns on its own without cancellation means the meter stopped early
            // and is reported as a failure.
            if (!cts.IsCancellationRequested)
                failure = "O medidor de FPS parou. Comece a gravação de novo.";
        }
        catch (OperationCanceledException)
        {
            // parada normal
        }
        catch (FpsCaptureException fce)
        {
            failure = fce.Message;
            FailureKind = fce.Kind;
        }
        catch (Exception ex)
        {
            failure = $"Não consegui ler o FPS: {ex.Message}";
        }
        // Failures are reported only if this reader still belongs to the current session, so a
        // reader from a stopped session stays quiet.
        if (failure is not null && ReferenceEquals(_cts, cts))
            try { Failed?.Invoke(failure); } catch { }
    }

    private void OnFrame(double timeSec, double ms)
    {
        // Non-positive, NaN and above-1000 ms frame times are ignored, as are frames while paused,
        // full, or in the refocus grace.
        if (!(ms > 0) || ms > 1000 || _paused || _full) return;
        if (Stopwatch.GetTimestamp() < Interlocked.Read(ref _ignoreUntil)) return;
        lock (_lock)
        {
            // On reaching MaxFrames the session is marked full and stops accepting frames;
            // TickLoopAsync then ends and reports it.
            if (_frames.Count >= MaxFrames) { _full = true; return; }
            _frames.Add((float)ms);
            // Example: 16.67 ms falls in bin 166; anything at or above 1000.1 ms lands in the last
            // bin.
            var bin = Math.Min(Bins - 1, (int)(ms / BinMs));
            _count[bin]++;
            _sum[bin] += ms;
            _totalMs += ms;
            if (ms > _worstMs) _worstMs = ms;

            _recent.Add((timeSec, ms));
            // Only the last three seconds of frames, by the stream's own clock, are kept for the
            // live meter.
            var drop = timeSec - 3.0;
            var cut = 0;
            while (cut < _recent.Count && _recent[cut].T < drop) cut++;
            if (cut > 0) _recent.RemoveRange(0, cut);
        }
        Interlocked.Exchange(ref _lastFrameTicks, Stopwatch.GetTimestamp());
    }

    /// <summary>FPS dos piores quadros: entra no agregado os mais lentos do histograma até somar a fração pedida.</summary>
    private double? LowFps(double percent, int minFrames)
    {
        var n = _frames.Count;
        if (n < minFrames) return null;
        // At least one frame is always taken; e.g. 250 frames at 1% gives ceil(2.5) = 3 slowest
        // frames.
        var need = Math.Max(1L, (long)Math.Ceiling(n * percent));
        long taken = 0;
        double slowSum = 0;
        for (var b = Bins - 1; b >= 0 && taken < need; b--)
        {
            if (_count[b] == 0) continue;
            var use = Math.Min(_count[b], need - taken);
            // When only part of a bin is needed, its average time stands in for those frames,
            // which is why the result is an estimate.
            slowSum += _sum[b] * use / _count[b];
            taken += use;
        }
        // The low FPS is frames taken over their summed time: 3 frames totalling 150 ms give 20
        // FPS.
        return taken > 0 ? 1000.0 * taken / slowSum : null;
    }

    private SessionLive Compute(string process, double? cpu, double? gpu, SensorSample? ss, bool paused)
    {
        double? fps2 = null, fpsAvg = null, low1 = null, low01 = null;
        int frames;
        double worst;
        var last = Interlocked.Read(ref _lastFrameTicks);
        // The live FPS needs a frame within StaleMs; after a stall it shows empty instead of the
        // last value.
        var fresh = last != 0 && Stopwatch.GetElapsedTime(last).TotalMilliseconds <= StaleMs;
        lock (_lock)
        {
            frames = _frames.Count;
            worst = _worstMs;
            if (!paused && fresh && _recent.Count >= 2)
            {
                var now = _recent[^1].T;
                // The window is measured back from the newest frame's time, not the clock, and
                // averages FPS over two seconds.
                var win = _recent.Where(f => f.T > now - 2.0).ToList();
                if (win.Count >= 2) fps2 = 1000.0 * win.Count / win.Sum(f => f.Ms);
            }
            // Average FPS is total frames over total frame time, e.g. 6000 frames over 100000 ms
            // is 60 FPS.
            if (frames > 0 && _totalMs > 0) fpsAvg = frames * 1000.0 / _totalMs;
            low1 = LowFps(0.01, MinFramesFor1);
            low01 = LowFps(0.001, MinFramesFor01);
        }
        var elapsed = Math.Max(0, _wall.Elapsed.TotalSeconds - _pausedSeconds
                                                             - (_paused && _pausedSince != 0
                                                                 ? Stopwatch.GetElapsedTime(_pausedSince).TotalSeconds
                                                                 : 0));
        return new SessionLive
        {
            Process = process,
            ElapsedSeconds = elapsed,
            Frames = frames,
            Fps = fps2,
            AvgFps = fpsAvg,
            Low1 = low1,
            Low01 = low01,
            WorstMs = worst,
            Paused = paused,
            Cpu = cpu,
            Gpu = gpu,
            CpuTemp = ss?.CpuTemp,
            GpuTemp = ss?.GpuTemp,
            CpuClockMhz = ss?.CpuClock,
            GpuClockMhz = ss?.GpuClock,
            RamUsedMb = ss?.RamUsedMb ?? 0,
            RamTotalMb = ss is null ? 0 : ss.RamUsedMb + ss.RamAvailMb,
            VramUsedMb = ss?.VramUsedMb,
            VramTotalMb = ss?.VramTotalMb,
            DiskBusy = ss?.DiskBusy,
            DiskLatencyMs = ss?.DiskLatencyMs
        };
    }

    /// <summary>Ao sair do jogo, pausa a medição e descarta o que estava em voo.</summary>
    private void CheckForeground()
    {
        var focused = true;
        // With no callback, or if it throws, the game counts as focused and measuring never
        // pauses.
        try { focused = IsForeground?.Invoke() ?? true; } catch { }
        if (!focused)
        {
            if (!_paused) { _paused = true; _pausedSince = Stopwatch.GetTimestamp(); }
            lock (_lock) _recent.Clear();
            Interlocked.Exchange(ref _lastFrameTicks, 0);
        }
        else if (_paused)
        {
            if (_pausedSince != 0) _pausedSeconds += Stopwatch.GetElapsedTime(_pausedSince).TotalSeconds;
            _pausedSince = 0;
            lock (_lock) _recent.Clear();
            Interlocked.Exchange(ref _lastFrameTicks, 0);
            // After refocus, frames and latency are ignored for RefocusGraceMs so the catch-up
            // frames of the return do not count.
            Interlocked.Exchange(ref _ignoreUntil, Stopwatch.GetTimestamp() + Stopwatch.Frequency * RefocusGraceMs / 1000);
            // The pause flag is cleared last, after the grace time is set, so no frame slips in
            // before the ignore window.
            _paused = false;
        }
    }

    /// <summary>Diz se o jogo está em primeiro plano; fora dele a medição pausa.</summary>
    public Func<bool>? IsForeground { get; set; }

    /// <summary>Lê uso e sensores a cada TickMs e manda o resultado para a tela.</summary>
    private async Task TickLoopAsync(string process, CancellationToken ct)
    {
        using var sampler = _samplerFactory();
        ISensorSource? sensors = null;
        try { sensors = _sensorFactory?.Invoke(); } catch { }
        // Calibra a medição de CPU/GPU. A primeira amostra dispara os contadores e traz lixo.
        try { sampler.Sample(out _, out _); } catch { }
        // The loop wakes every 10 to 250 ms to check focus quickly, while samples are still taken
        // only every TickMs.
        var step = Math.Max(10, Math.Min(250, TickMs));
        var elapsed = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(step, ct).ConfigureAwait(false);
                elapsed += step;
                CheckForeground();
                if (elapsed >= TickMs)
                {
                    elapsed = 0;
                    double? cpu = null, gpu = null;
                    try { sampler.Sample(out cpu, out gpu); }
                    catch { /* leitura de uso falhou, segue sem essa amostra */ }

                    SensorSample? ss = null;
                    try { ss = sensors?.Read(); } catch { }
                    // Without a sensor source only RAM is read, so the panel and saved samples
                    // always carry memory.
                    if (ss is null)
                    {
                        LhmSensorSource.ReadRam(out var ru, out var ra);
                        ss = new SensorSample { RamUsedMb = ru, RamAvailMb = ra };
                    }
                    ss.CpuLoad ??= cpu;
                    ss.GpuLoad ??= gpu;
                    try { sampler.SampleExtra(ss); } catch { }
                    // Samples taken while paused still refresh the screen but are not saved with
                    // the session.
                    if (!_paused)
                    {
                        ss.T = Math.Round(_wall.Elapsed.TotalSeconds, 2);
                        lock (_lock) _samples.Add(ss);
                    }

                    var live = Compute(process, cpu, gpu, ss, _paused);
                    try { Updated?.Invoke(live); } catch { }

                    // Once full, the loop ends, disposing sensors and reporting the frame limit if
                    // the session is still running.
                    if (_full) break;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            try { sensors?.Dispose(); } catch { }
        }

        if (_full && Running)
            try { Failed?.Invoke("A gravação chegou ao limite de quadros. Pare e salve a sessão."); } catch { }
    }

    public void Dispose()
    {
        // Dispose only stops the session; exceptions are dropped so disposing never throws.
        try { Stop(); } catch { }
    }
}
