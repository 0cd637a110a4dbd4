using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ObvoTor.SuperPack.Core.Restore;

namespace ObvoTor.SuperPack.Core.Tools;

public static class SystemActions
{
    public const string WinUtilUrl = "https://christitus.com/win";

    private static string PowerShellPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\WindowsPowerShell\v1.0\powershell.exe");

    public static async Task<bool> CreateRestorePointAsync(string description = "SOLRITRA - Antes das alteracoes")
    {
        // Tira o prefixo "SOLRITRA - " da descrição antes de passar ao serviço.
        var label = description.StartsWith("SOLRITRA - ", StringComparison.OrdinalIgnoreCase)
            ? description["SOLRITRA - ".Length..] : description;
        try { return (await new RestorePointService().CreateAsync(label)).Ok; }
        catch { return false; }
    }

    public static void RunWinUtil()
    {
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"irm 'https://christitus.com/win' | iex\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    public static void OpenExternal(string path)
    {
        Process.Start(new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path),
            UseShellExecute = true
        });
    }

    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    public static void RestartExplorer()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon");
            key?.DeleteValue("AutoRestartShell", false);
        }
        catch { }

        foreach (var explorer in Process.GetProcessesByName("explorer"))
        {
            try
            {
                explorer.Kill();
                explorer.WaitForExit(3000);
            }
            catch { }
            finally { explorer.Dispose(); }
        }

        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
        }
        catch { }
    }

    public static void Restart()
    {
        Shutdown("/r /t 0");
    }

    public static void RestartToFirmware()
    {
        Shutdown("/r /fw /t 0");
    }

    private static void Shutdown(string arguments)
    {
        Process.Start(new ProcessStartInfo("shutdown.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }
}
