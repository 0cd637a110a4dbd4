using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ObvoTor.SuperPack.Core.Tools;

/// <summary>
/// Reset dos perfis do Painel NVIDIA para padrão.
///
/// A ordem importa: o serviço NVDisplay.ContainerLocalSystem mantém o .bin aberto —
/// se ele não parar primeiro, apagar não faz efeito (o painel ficaria mostrando o
/// perfil antigo). Por isso: fechar a janela do painel → parar o serviço → apagar o
/// .bin (o driver recria o padrão ao abrir) → religar.
/// </summary>
public static class NvidiaProfileTool
{
    private static string DrsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NVIDIA Corporation", "Drs");

    private static string PowerShellPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        @"System32\WindowsPowerShell\v1.0\powershell.exe");

    /// <summary>A estação tem o banco de perfis (sem GPU NVIDIA, a pasta não existe).</summary>
    public static bool HasProfileDatabase()
    {
        try
        {
            return Directory.Exists(DrsDir)
                && (File.Exists(Path.Combine(DrsDir, "nvdrsdb0.bin"))
                    || File.Exists(Path.Combine(DrsDir, "nvdrsdb1.bin")));
        }
        catch { return false; }
    }

    /// <returns>true se a operação rodou sem erro (o serviço pode nem existir — não é erro).</returns>
    public static async Task<bool> ResetDriverProfilesAsync()
    {
        string drs = DrsDir.Replace("'", "''"); // escape para aspas simples no PowerShell
        string script =
            "$ErrorActionPreference='SilentlyContinue';" +
            "$svc = Get-Service -Name 'NVDisplay.ContainerLocalSystem' -ErrorAction SilentlyContinue;" +
            "Stop-Process -Name 'nvcplui' -Force -ErrorAction SilentlyContinue;" +
            "if ($svc -and $svc.Status -eq 'Running') { Stop-Service -Name $svc.Name -Force -ErrorAction SilentlyContinue };" +
            "Start-Sleep -Seconds 1;" +
            $"Get-ChildItem -LiteralPath '{drs}' -Filter 'nvdrsdb*.bin' -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue;" +
            "if ($svc) { Start-Service -Name $svc.Name -ErrorAction SilentlyContinue };exit 0";
        var psi = new ProcessStartInfo
        {
            FileName = PowerShellPath,
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            return await Task.Run(() =>
            {
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                proc.WaitForExit(30_000);
                return proc.ExitCode == 0;
            }).ConfigureAwait(false);
        }
        catch { return false; }
    }
}
