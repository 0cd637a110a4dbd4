namespace ObvoTor.SuperPack.Core.Tools;

/// <summary>
/// Acha as ferramentas: primeiro nos arquivos preparados (pasta de trabalho, em qualquer subpasta),
/// depois ao lado do SuperPack (e em Ferramentas) e por fim nas pastas de programas. Null = não achou.
/// </summary>
public static class ToolLocator
{
    /// <summary>Um arquivo dos arquivos preparados, pelo caminho relativo (aceita \ e /).</summary>
    public static string? FindPayloadFile(string relative)
    {
        var p = Path.Combine(SolritraInfo.WorkDir, relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(p) ? p : null;
    }

    public static string? FindCleaningSolritra() => Find("SOLRITRA Clean.exe");
    public static string? FindCpuZ() => Find("cpuz_x64.exe", "cpuz.exe");
    public static string? FindHwInfo() => Find("HWiNFO64.exe", "HWiNFO32.exe");
    public static string? FindOcct() => Find("OCCT.exe");
    public static string? FindCrystalDiskMark() => Find("DiskMark64.exe", "DiskMark32.exe");
    public static string? FindAutoruns() => Find("Autoruns64.exe", "Autoruns.exe");
    public static string? FindNvCleanstall() => Find("NVCleanstall.exe");
    public static string? FindMsiUtility() => Find("MSI_util_v3.exe", "MSI_util.exe");
    public static string? FindSmartctl() => Find("smartctl.exe");
    public static string? FindPresentMon() => Find("PresentMon.exe", "PresentMon-x64.exe");
    public static string? FindLibreHardwareMonitorLibrary() => Find("LibreHardwareMonitorLib.dll");

    private static string? Find(params string[] names)
    {
        foreach (var root in new[] { SolritraInfo.WorkDir, AppContext.BaseDirectory })
            foreach (var name in names)
                try
                {
                    if (Directory.Exists(root) && Directory.EnumerateFiles(root, name, SearchOption.AllDirectories).FirstOrDefault() is { } hit)
                        return hit;
                }
                catch { /* pasta ilegível: segue para a próxima */ }

        // Instalado: <Arquivos de Programas>\<nome sem .exe>\<nome>.
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var dir = Environment.GetFolderPath(pf);
            if (dir.Length == 0) continue;
            foreach (var name in names)
            {
                var p = Path.Combine(dir, Path.GetFileNameWithoutExtension(name), name);
                if (File.Exists(p)) return p;
            }
        }
        return null;
    }
}
