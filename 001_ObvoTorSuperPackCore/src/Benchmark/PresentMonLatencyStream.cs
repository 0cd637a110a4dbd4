/*
 * Runs the PresentMon executable at the given path against one named process, reads its CSV output
 * line by line and hands each well-formed row to the caller as a LatencySample. ParseHeader maps
 * the first output line to column indexes by header name. ParseLine then uses those indexes for
 * every later line, and Num turns each cell into a nullable number. When reading ends, by
 * cancellation or end of output, the child is killed and its named session is terminated by a
 * second, separate run of the same executable.
 */
using System.Diagnostics;
using System.Globalization;

namespace ObvoTor.SuperPack.Core.Benchmark;

public sealed class PresentMonLatencyStream : ILatencyStream
{
  /// <summary>
  /// The name is fixed, so a new run stops any session left under this name by
  /// --stop_existing_session, and StopSession can end it by name.
  /// </summary>
  public const string SessionName = "SOLRITRA-Lat";
  private readonly string _exe;
  private readonly bool _advanced;

  public PresentMonLatencyStream(string exePath, bool advanced = false)
  {
    _exe = exePath;
    _advanced = advanced;
  }

  /// <summary>
  /// The process name is quoted so names with spaces stay one argument; advanced swaps
  /// --no_track_gpu for --track_pc_latency.
  /// </summary>
  public static string BuildArguments(string processName, bool advanced = false)
    => $"--process_name \"{processName}\" --output_stdout --no_console_stats " +
       $"--session_name {SessionName} --stop_existing_session " +
       $"--v2_metrics" + (advanced
         ? " --track_pc_latency"
         : " --no_track_gpu");

  /// <summary>
  /// Each list holds accepted header spellings in priority order; Find returns the column of the
  /// first spelling present.
  /// </summary>
  private static readonly string[] DisplayNames = ["DisplayLatency", "MsDisplayLatency", "MsUntilDisplayed"];
  private static readonly string[] ClickNames = ["ClickToPhotonLatency", "MsClickToPhotonLatency"];
  private static readonly string[] InputNames = ["AllInputToPhotonLatency", "MsAllInputToPhotonLatency"];
  private static readonly string[] CpuNames = ["CPUBusy", "MsCPUBusy"];
  private static readonly string[] GpuNames = ["GPUBusy", "MsGPUBusy"];
  private static readonly string[] RenderNames = ["RenderPresentLatency", "MsRenderPresentLatency"];
  private static readonly string[] PcNames = ["PcLatency", "MsPcLatency", "PCLatency", "MsPCLatency", "PCL"];

  /// <summary>
  /// Where each number sits, found by header and not by position.
  /// </summary>
  public readonly record struct Columns(int Display, int Click, int Input, int Count, int Cpu = -1, int Gpu = -1, int Pc = -1, int Render = -1)
  {
    /// <summary>
    /// False means no usable column was found, and RunAsync then stops without reading any rows.
    /// </summary>
    public bool Any => Display >= 0 || Click >= 0 || Input >= 0 || Cpu >= 0 || Gpu >= 0 || Pc >= 0 || Render >= 0;
  }

  private static int Find(string[] cols, string[] names)
  {
    foreach (var n in names)
    {
      // Headers are compared trimmed and case-insensitively, and the first matching column wins.
      var i = Array.FindIndex(cols, c => c.Trim().Equals(n, StringComparison.OrdinalIgnoreCase));
      if (i >= 0) return i;
    }
    return -1;
  }

  public static Columns ParseHeader(string header)
  {
    // A leading byte-order mark is stripped so the first header name can still match.
    var cols = header.TrimStart('\uFEFF').Split(',');
    return new Columns(Find(cols, DisplayNames), Find(cols, ClickNames),
                       Find(cols, InputNames), cols.Length, Find(cols, CpuNames),
                       Find(cols, GpuNames), Find(cols, PcNames), Find(cols, RenderNames));
  }

  private static double? Num(string[] parts, int index)
  {
    if (index < 0 || index >= parts.Length) return null;
    // An index of -1 (column not found) or past the row gives null, as do unparseable text and
    // NaN; invariant culture means "1.5" parses the same in any locale.
    return double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && !double.IsNaN(v) ? v : null;
  }

  /// <summary>
  /// A line becomes a sample, or nothing. Strict about column count:
  /// the line has to match the header.
  /// </summary>
  public static bool ParseLine(string line, Columns c, out LatencySample sample)
  {
    sample = default;
    var parts = line.Split(',');
    // Rows whose field count differs from the header are rejected; with a 10-column header, a
    // truncated 9-field row returns false.
    if (parts.Length != c.Count) return false;
    sample = new LatencySample(Num(parts, c.Display), Num(parts, c.Click), Num(parts, c.Input),
                               Num(parts, c.Cpu), Num(parts, c.Gpu), Num(parts, c.Pc), Num(parts, c.Render));
    return true;
  }

  public async Task RunAsync(string processName, Action<LatencySample> onSample, CancellationToken ct)
  {
    // A missing executable is logged and the method returns normally, with no exception for the
    // caller.
    if (!File.Exists(_exe)) { GameMonitorLog.Write("Latência: PresentMon não encontrado."); return; }
    var psi = new ProcessStartInfo(_exe, BuildArguments(processName, _advanced))
    {
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
    };
    GameMonitorLog.Write($"Latência: iniciando 2ª sessão do PresentMon para {processName} | {psi.Arguments}");
    using var proc = Process.Start(psi);
    if (proc is null) { GameMonitorLog.Write("Latência: não consegui iniciar o PresentMon."); return; }
    ChildJob.Attach(proc);
    // Stderr is drained in the background from the start, so a full error pipe cannot stall the
    // child while stdout is read.
    var err = proc.StandardError.ReadToEndAsync();
    int seen = 0, good = 0, withDisplay = 0, withClick = 0, withInput = 0, withCpu = 0, withGpu = 0, withPc = 0;
    try
    {
      var header = await proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false);
      GameMonitorLog.Write($"Latência: cabeçalho {(header is null ? "(nenhum: o programa fechou sem escrever)" : header.Length > 600 ? header[..600] : header)}");
      // A null header means the child closed its output without writing anything.
      if (header is null) return;
      var cols = ParseHeader(header);
      GameMonitorLog.Write($"Latência: colunas achadas exibição={cols.Display >= 0} clique={cols.Click >= 0} entrada={cols.Input >= 0} cpu={cols.Cpu >= 0} gpu={cols.Gpu >= 0} pc={cols.Pc >= 0} render={cols.Render >= 0}{(_advanced ? " (modo avançado)" : "")}");
      if (!cols.Any) return;
      string? line;
      while ((line = await proc.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
      {
        // Seen counts every row, including rejected ones; good counts only parsed rows.
        seen++;
        if (!ParseLine(line, cols, out var s)) continue;
        good++;
        if (s.DisplayMs is not null) withDisplay++;
        if (s.ClickMs is not null) withClick++;
        if (s.InputMs is not null) withInput++;
        if (s.CpuBusyMs is not null) withCpu++;
        if (s.GpuBusyMs is not null) withGpu++;
        if (s.PcMs is not null) withPc++;
        // Logs the first two rows verbatim, then running totals at 300 and 6000 rows.
        if (seen <= 2) GameMonitorLog.Write($"Latência: linha {seen} {(line.Length > 400 ? line[..400] : line)}");
        else if (seen == 300 || seen == 6000) GameMonitorLog.Write($"Latência: {seen} linhas, com exibição {withDisplay}, clique {withClick}, entrada {withInput}, cpu {withCpu}, gpu {withGpu}, pc {withPc}");
        onSample(s);
      }
    }
    catch (OperationCanceledException) { }
    finally
    {
      // Cleanup order: kill the child, end its session, then collect stderr for the final log
      // line.
      try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
      StopSession();
      string errText = "";
      // The wait is capped at two seconds so shutdown cannot hang on stderr, and any failure
      // leaves errText empty.
      try { errText = (await err.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false)).Trim(); } catch { }
      GameMonitorLog.Write($"Latência: terminou. {good} leituras boas de {seen} (exibição {withDisplay}, clique {withClick}, entrada {withInput}, cpu {withCpu}, gpu {withGpu}, pc {withPc})" + (errText.Length > 0 ? $" | erro: {(errText.Length > 300 ? errText[..300] : errText)}" : ""));
    }
  }

  // Killing the process can leave its session running.
  private void StopSession()
  {
    try
    {
      var psi = new ProcessStartInfo(_exe, $"--session_name {SessionName} --terminate_existing_session")
      {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
      };
      using var proc = Process.Start(psi);
      if (proc is null) return;
      // Both pipes are drained so this short-lived run cannot block on full output buffers.
      _ = proc.StandardOutput.ReadToEndAsync();
      _ = proc.StandardError.ReadToEndAsync();
      // The helper gets five seconds to exit before it is killed.
      if (!proc.WaitForExit(5000))
      {
        try { proc.Kill(entireProcessTree: true); } catch { }
      }
    }
    catch { }
  }
}
