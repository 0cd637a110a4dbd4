/*
 * Runs ffmpeg for the clip engine with stdin, stderr and stdout redirected, and attaches the
 * process to the app's ChildJob. Stderr lines feed a rolling tail, and when the process ends,
 * Exited carries the exit code and that tail. Stop closes stdin so ffmpeg can finish, then kills
 * the process tree if it hasn't exited within 1.2 s. RealClipHost starts long captures through
 * FfmpegProcess and sends one-shot commands to RealCommandRunner.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>ffmpeg de verdade: stdin fica aberto (pipe do som) e o processo entra no ChildJob do app</summary>
public sealed class FfmpegProcess : IClipProcess
{
    private readonly Process _p;
    /// <summary>
    /// Keeps at most the 12 latest stderr lines. It is locked because the read callback and the
    /// exit handler run on different threads.
    /// </summary>
    private readonly Queue<string> _tail = new();
    private readonly object _gate = new();

    public bool HasExited { get { try { return _p.HasExited; } catch { return true; } } }
    public event Action<int, string>? Exited;

    /// <summary>
    /// Returns null once the process has exited, so the audio pipe is never attached to a dead
    /// process.
    /// </summary>
    public Stream? Stdin => HasExited ? null : _p.StandardInput.BaseStream;

    public FfmpegProcess(string exe, string args, string workDir)
    {
        _p = new Process
        {
            StartInfo = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.Exists(workDir) ? workDir : Path.GetTempPath(),
                StandardErrorEncoding = System.Text.Encoding.UTF8
            },
            EnableRaisingEvents = true
        };
        _p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_gate) { _tail.Enqueue(e.Data); while (_tail.Count > 12) _tail.Dequeue(); }
        };
        _p.OutputDataReceived += (_, _) => { }; // consome o stdout para o pipe não encher
        _p.Exited += (_, _) =>
        {
            string tail;
            lock (_gate) tail = string.Join("\n", _tail);
            var code = 0;
            // The code stays 0 if ExitCode can't be read.
            try { code = _p.ExitCode; } catch { }
            Exited?.Invoke(code, tail);
        };

        _p.Start();
        ChildJob.Attach(_p);
        _p.BeginErrorReadLine();
        _p.BeginOutputReadLine();
    }

    public void Stop()
    {
        try { _p.StandardInput.Close(); } catch { } // EOF: o ffmpeg termina o segmento e sai
        try
        {
            // ffmpeg gets 1.2 s to exit on its own after EOF, then the whole tree is killed.
            if (!_p.WaitForExit(1200)) _p.Kill(entireProcessTree: true);
        }
        catch { }
    }
}

public sealed class RealClipHost : IClipHost
{
    private readonly RealCommandRunner _runner = new();

    public IClipProcess Start(string exe, string args, string workDir) => new FfmpegProcess(exe, args, workDir);

    public CommandResult Run(string exe, string args, int timeoutMs) => _runner.Run(exe, args, timeoutMs);
}
