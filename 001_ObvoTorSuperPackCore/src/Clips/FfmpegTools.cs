using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Encontra o ffmpeg (payload, PATH ou pacotes do winget) e pergunta o que ele sabe fazer.</summary>
public static class FfmpegTools
{
    /// <summary>Caminho do ffmpeg dentro do payload.</summary>
    public const string RelativeExe = @"SOLRITRA Tools\FFmpeg\ffmpeg.exe";

    /// <summary>Pasta do ffmpeg dentro da pasta de trabalho.</summary>
    public static string InstallDir => Path.Combine(SolritraInfo.WorkDir, "SOLRITRA Tools", "FFmpeg");

    /// <summary>
    /// Search order is payload, PATH, then winget package folders. Null when none has it.
    /// </summary>
    public static string? Find()
    {
        var inPayload = ToolLocator.FindPayloadFile(RelativeExe);
        if (inPayload is not null) return inPayload;
        try
        {
            // No caminho, depois nas pastas do winget (é onde o "winget install Gyan.FFmpeg" deixa o pacote)
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            { var p = Path.Combine(dir.Trim('"'), "ffmpeg.exe"); if (File.Exists(p)) return p; }
        }
        catch { }
        try
        {
            var links = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WinGet\Packages");
            // Recursive search. When several packages hold ffmpeg.exe, the path that sorts last by
            // string wins. Any IO error ends the search with null.
            if (Directory.Exists(links)) return Directory.EnumerateFiles(links, "ffmpeg.exe", SearchOption.AllDirectories).OrderByDescending(f => f).FirstOrDefault();
        }
        catch { }
        return null;
    }

    /// <summary>Pergunta o que esse executável sabe fazer. Se "-version" falhar, devolve null.</summary>
    public static FfmpegCaps? Probe(string exe, ICommandRunner runner)
    {
        // Each query gets the same 15 000 limit. Only the -version exit code is checked, so
        // -filters and -encoders output is parsed as it comes.
        var ver = runner.Run(exe, "-hide_banner -version", 15_000);
        if (ver.ExitCode != 0) return null;
        var filters = runner.Run(exe, "-hide_banner -filters", 15_000);
        var encoders = runner.Run(exe, "-hide_banner -encoders", 15_000);
        // The version is the token after "ffmpeg version", or empty when that text is absent.
        return FfmpegCaps.Parse(Regex.Match(ver.Output, @"ffmpeg version (\S+)").Groups[1].Value, filters.Output, encoders.Output);
    }
}
