using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Benchmark;

public sealed class LiveStats
{
  public string Process { get; init; } = "";
  public double? Fps { get; init; }
  public double? Low1 { get; init; }
  public double? Cpu { get; init; }
  public double? Gpu { get; init; }
  public double? CpuClockMhz { get; init; }
  public double? GpuClockMhz { get; init; }
  public double? CpuTemp { get; init; }
  public double? GpuTemp { get; init; }
  public double RamUsedMb { get; init; }
  public double RamTotalMb { get; init; }
  public bool Paused { get; init; }
}

/// <summary>
/// The overlay's numbers: FPS from the frame stream over the last two
/// seconds, 1% lows over the last ten, CPU and GPU load from the usage
/// sampler, and clocks, temperatures and memory from the sensors.
/// </summary>
public sealed class LiveMonitor : IDisposable
{
  public int TickMs { get; set; } = 1000;

  public const double FpsWindowSeconds = 2.0;
  public const double LowWindowSeconds = 10.0;
  public const int MinFramesForLow = 200;     // enough frames for a 1% low
  public const double MinSecondsForLow = 5.0; // and enough wall time, not just frame count
  /// <summary>
  /// Compared against the Stopwatch time of the last accepted frame. It is not compared against the
  /// frame's own time field.
  /// </summary>
  public const int StaleMs = 3000;            // no frame this long and we stop claiming an FPS

  private readonly object _lock = new();
  /// <summary>
  /// Ordered by T as frames arrive. OnFrame trims entries older than twelve seconds before the
  /// newest one.
  /// </summary>
  private readonly List<(double T, double Ms)> _frames = [];
  private readonly IFrameStream? _stream;
  private readonly Func<IUsageSampler> _samplerFactory;
  private readonly Func<ISensorSource?>? _sensorFactory;

  private CancellationTokenSource? _cts;

  public event Action<LiveStats>? Updated;
  public event Action<string>? Failed;

  public bool Running => _cts is not null;
  public string? Process { get; private set; }
  public bool HasFrameStream => _stream is not null;

  // Auto-pause: while the watched game is not in the foreground, frames are
  // dropped and the window is cleared. On regaining the foreground, frames are
  // ignored for a short grace period before measuring again.
  public const int RefocusGraceMs = 500;
  private long _ignoreUntil;
  private volatile bool _paused;
  public Func<bool>? IsForeground { get; set; }

  public LiveMonitor(IFrameStream? stream, Func<IUsageSampler>? samplerFactory = null,
                     Func<ISensorSource?>? sensorFactory = null)
  {
    _stream = stream;
    _samplerFactory = samplerFactory ?? (() => new WindowsUsageSampler());
    _sensorFactory = sensorFactory;
  }

  public void Start(string processName)
  {
    // Cancels any earlier run first, so its loops see a cancelled token and the old window and
    // pause state cannot leak into this one.
    Stop();
    lock (_lock) _frames.Clear();
    Volatile.Write(ref _lastFrameTicks, 0);
    Interlocked.Exchange(ref _ignoreUntil, 0);
    _paused = false;

    var cts = new CancellationTokenSource();
    _cts = cts;
    Process = processName;

    _ = Task.Run(() => TickLoopAsync(processName, cts.Token));
    if (_stream is not null)
      _ = Task.Run(() => ReadFramesAsync(_stream, processName, cts));
  }

  public void Stop()
  {
    var cts = _cts;
    _cts = null;
    Process = null;
    if (cts is null) return;
    try { cts.Cancel(); } catch { }
    // Don't Dispose here: the loop may be calling Delay or Token on it this instant.
    _ = Task.Delay(5000).ContinueWith(_ => cts.Dispose());
  }

  private async Task ReadFramesAsync(IFrameStream stream, string process, CancellationTokenSource cts)
  {
    string? failure = null;
    try
    {
      await stream.RunAsync(process, OnFrame, cts.Token).ConfigureAwait(false);
      // A stream that returns on its own without cancellation is reported as a failure, because
      // frames have stopped.
      if (!cts.IsCancellationRequested)
        failure = "O medidor de FPS parou. Ligue o overlay de novo.";
    }
    catch (OperationCanceledException) { }
    catch (FpsCaptureException ex) { failure = ex.Message; }
    catch (Exception ex) { failure = "Não consegui ler o FPS ao vivo: " + ex.Message; }

    // Reporting the failure of a stream that has since been replaced
    // would stop the new one for nothing.
    if (failure is not null && ReferenceEquals(_cts, cts))
    {
      Stop();
      try { Failed?.Invoke(failure); } catch { }
    }
  }

  private void OnFrame(double timeSec, double ms)
  {
    // Rejects zero, negative and NaN lengths, as well as frames over one second.
    if (!(ms > 0) || ms > 1000) return;
    if (_paused || Stopwatch.GetTimestamp() < Interlocked.Read(ref _ignoreUntil)) return;
    lock (_lock)
    {
      _frames.Add((timeSec, ms));
      // Keep a little more than the low window.
      double cutoff = timeSec - LowWindowSeconds - 2;
      int drop = 0;
      while (drop < _frames.Count && _frames[drop].T < cutoff) drop++;
      if (drop > 0) _frames.RemoveRange(0, drop);
    }
    Volatile.Write(ref _lastFrameTicks, Stopwatch.GetTimestamp());
  }

  private async Task TickLoopAsync(string process, CancellationToken ct)
  {
    using var sampler = _samplerFactory();
    using var sensors = SafeSensors();

    // Baseline first, so the first visible load reflects this game rather than boot.
    try { sampler.Sample(out _, out _); } catch { }

    // The loop wakes every 10 to 250 ms so focus changes are noticed quickly. Reports still arrive
    // only every TickMs; with 1000 that means four steps per report.
    int stepMs = Math.Max(10, Math.Min(250, TickMs));
    int sinceReport = 0;

    try
    {
      while (!ct.IsCancellationRequested)
      {
        await Task.Delay(stepMs, ct).ConfigureAwait(false);
        sinceReport += stepMs;
        CheckForeground();
        if (sinceReport >= TickMs)
        {
          sinceReport = 0;
          double? cpu = null, gpu = null;
          try { sampler.Sample(out cpu, out gpu); } catch { }
          SensorSample? ss = null;
          try { ss = sensors?.Read(); } catch { }
          if (ss is null)
          {
            // Without sensors, memory still comes from a direct RAM read, so RamUsedMb and
            // RamTotalMb are always filled.
            LhmSensorSource.ReadRam(out var usedMb, out var availMb);
            ss = new SensorSample { RamUsedMb = usedMb, RamAvailMb = availMb };
          }
          // While paused, FPS and lows are left null, but load and sensors are still reported.
          var stats = !_paused
            ? Compute(process, cpu, gpu)
            : new LiveStats { Process = process, Cpu = cpu, Gpu = gpu, Paused = true };
          stats = WithSensors(stats, ss);
          try { Updated?.Invoke(stats); } catch { }
        }
      }
    }
    catch (OperationCanceledException) { }
  }

  private ISensorSource? SafeSensors()
  {
    try { return _sensorFactory?.Invoke(); }
    catch { return null; }
  }

  // Adds clocks, temperatures and memory to the frame and load numbers.
  private static LiveStats WithSensors(LiveStats s, SensorSample ss) => new()
  {
    Process = s.Process, Fps = s.Fps, Low1 = s.Low1, Cpu = s.Cpu, Gpu = s.Gpu, Paused = s.Paused,
    CpuClockMhz = ss.CpuClock, GpuClockMhz = ss.GpuClock,
    CpuTemp = ss.CpuTemp, GpuTemp = ss.GpuTemp,
    RamUsedMb = ss.RamUsedMb, RamTotalMb = ss.RamUsedMb + ss.RamAvailMb,
  };

  private void CheckForeground()
  {
    bool fg = true;
    // A null or throwing callback counts as being in the foreground, so the overlay never pauses
    // by mistake.
    try { fg = IsForeground?.Invoke() ?? true; } catch { }
    if (!fg)
    {
      _paused = true;
      lock (_lock) _frames.Clear();
      Volatile.Write(ref _lastFrameTicks, 0);
      return;
    }
    if (_paused)
    {
      // Back in the foreground: start from an empty window and ignore
      // frames for the grace period.
      lock (_lock) _frames.Clear();
      Volatile.Write(ref _lastFrameTicks, 0);
      // The grace period is converted from milliseconds to Stopwatch ticks. At a frequency of
      // 10,000,000, 500 ms equals 5,000,000 ticks.
      Interlocked.Exchange(ref _ignoreUntil, Stopwatch.GetTimestamp() + Stopwatch.Frequency * RefocusGraceMs / 1000);
      _paused = false;
    }
  }

  // Stopwatch timestamp of the last frame, 0 when there is none.
  private long _lastFrameTicks;

  private LiveStats Compute(string process, double? cpu, double? gpu)
  {
    double? fps = null;
    double? low1 = null;

    long anchor = Volatile.Read(ref _lastFrameTicks);
    bool stale = anchor == 0 || Stopwatch.GetElapsedTime(anchor).TotalMilliseconds > StaleMs;
    if (!stale)
    {
      double[] times, loWindow;
      double elapsed;
      lock (_lock)
      {
        if (_frames.Count == 0) return new LiveStats { Process = process, Cpu = cpu, Gpu = gpu };
        // Windows are measured back from the newest frame's own time, not from the wall clock.
        double now = _frames[^1].T;
        times = _frames.Where(f => f.T > now - FpsWindowSeconds).Select(f => f.Ms).ToArray();
        var lo = _frames.Where(f => f.T > now - LowWindowSeconds).ToList();
        loWindow = lo.Select(f => f.Ms).ToArray();
        elapsed = lo.Count == 0 ? 0 : now - lo[0].T;
      }

      if (times.Length >= 2)
        fps = times.Length * 1000.0 / times.Sum();
      // The 1% low needs both 200 frames and five seconds of span, so a short burst right after
      // refocus cannot produce it.
      if (loWindow.Length >= MinFramesForLow && elapsed >= MinSecondsForLow)
        low1 = FrameStats.FromFrameTimes(loWindow, process)?.Low1Fps;
    }

    return new LiveStats { Process = process, Fps = fps, Low1 = low1, Cpu = cpu, Gpu = gpu };
  }

  public void Dispose() => Stop();
}
