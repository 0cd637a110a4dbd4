/*
 * Starts a program's uninstall command and waits for it. Split separates the executable from its
 * arguments. Run expands environment variables, starts the process directly, or through cmd.exe
 * when Split cannot find an executable, and waits up to the timeout. It returns the exit code, or
 * null with a message to show.
 */
using System.Diagnostics;
using ObvoTor.SuperPack.Core.Uninstall;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>Roda o comando de desinstalação do programa (Win32).</summary>
public sealed class RealUninstallRunner : IUninstallRunner
{
    public static (string FileName, string Arguments) Split(string line)
    {
        // "C:\Program Files\app\unins.exe" /SILENT  ou  msiexec.exe /x {...}
        var l = (line ?? "").Trim();
        if (l.Length == 0) return ("", "");
        if (l[0] == '"')
        {
            var end = l.IndexOf('"', 1);
            if (end > 1) return (l[1..end], l[(end + 1)..].Trim());
            return ("", "");
        }
        var space = l.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (space < 0) return ("", "");
        return (l[..(space + 4)], l[(space + 4)..].Trim());
    }

    public (int? ExitCode, string LiveTitles) Run(string commandLine, int timeoutMs)
    {
        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(commandLine);
            var (file, args) = Split(expanded);
            ProcessStartInfo info;
            if (file.Length == 0)
            {
                // Comando que o Split nao consegue separar: deixo o cmd.exe rodar.
                info = new ProcessStartInfo("cmd.exe", "/c \"" + commandLine + "\"")
                { UseShellExecute = false, CreateNoWindow = true };
            }
            else
            {
                info = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = false };
            }
            using var p = Process.Start(info);
            if (p == null) return (null, "Não consegui abrir o desinstalador.");
            // On timeout the process is left running and the caller gets null with instructions.
            if (!p.WaitForExit(timeoutMs))
                return (null, "O desinstalador demorou demais. Se ele ainda estiver aberto, termine nele e clique em \"Já terminei\".");
            return (p.ExitCode, "");
        }
        catch (Exception e)
        {
            return (null, "Não consegui abrir o desinstalador: " + e.Message);
        }
    }
}
