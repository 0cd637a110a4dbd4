/*
 * Appends timestamped UTF-8 lines to a diagnostic log whose path comes from a replaceable
 * provider, and a null path turns logging off. A lock serializes writers in this process, and any
 * I/O failure is swallowed so Write never throws.
 */
using System.IO;
using System.Text;

namespace ObvoTor.SuperPack.Core.Benchmark;

public static class GameMonitorLog
{
    /// <summary>O diagnóstico do monitor.</summary>
    public static Func<string?> PathProvider = static () => Path.Combine(
        SolritraInfo.ProgramDataDir, "logs", "monitor-jogo.log");

    private const long MaxBytes = 400L * 1024;

    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var path = PathProvider();
            if (path is null)
                return;
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                // Past 400 KiB the older half of the lines is dropped before appending; 9001 lines
                // skip 9001/2 = 4500 and keep the last 4501.
                if (info.Exists && info.Length > MaxBytes)
                {
                    var lines = File.ReadAllLines(path, Encoding.UTF8);
                    File.WriteAllLines(path, lines.Skip(lines.Length / 2), Encoding.UTF8);
                }
                File.AppendAllText(path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch
        {
        }
    }
}
