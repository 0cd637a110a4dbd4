using System.IO;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>Sobe os backups depois do recovery: localiza o SOLRITRA-Backup recolhido numa
/// letra fixa (injetar-recolhimento copia na recuperação), instala os drivers com o
/// pnputil offline sobre o Windows recém-instalado, e recoloca as redes Wi-Fi pelo
/// perfil que o exportar-wifi.bat já grava em texto (== RestoreWifiAsync do HTML).
/// Nada de PowerShell nem PublishSingleFile (ADR-0001 §4, §6).</summary>
public sealed class FormatRestoreService
{
    private readonly ICommandRunner _runner;
    private readonly Func<IEnumerable<string>> _roots;   // letras fixas prontas — injetável

    public FormatRestoreService(ICommandRunner runner, Func<IEnumerable<string>>? roots = null)
    {
        _runner = runner; _roots = roots ?? FixedRoots;
    }

    private static IEnumerable<string> FixedRoots()
    {
        var acc = new List<string>();
        // Each drive is probed in its own try so one drive whose IsReady or RootDirectory throws
        // does not drop the remaining fixed drives; only ready fixed drives are kept.
        try { foreach (var d in DriveInfo.GetDrives()) { try { if (d.DriveType == DriveType.Fixed && d.IsReady) acc.Add(d.RootDirectory.FullName); } catch { } } } catch { }
        return acc;
    }

    /// <summary>Acha o SOLRITRA-Backup recolhido (\SOLRITRA-Backup na raiz de alguma letra) — não depende da versão do instalador guardada no estado.</summary>
    public RestoreFound? Find()
    {
        foreach (var root in _roots())
        {
            try
            {
                var dir = Path.Combine(root, "SOLRITRA-Backup");
                if (!Directory.Exists(dir)) continue;
                var f = Describe(dir);
                // A folder with neither a .inf nor a .xml is skipped and the search moves to the
                // next root; the first root with any backup wins, so later roots are never
                // examined.
                if (f.DriverFiles > 0 || f.WifiFiles > 0) return f;
            }
            catch { }
        }
        // Null means no root held a non-empty backup folder, including when every root threw.
        return null;
    }

    public static RestoreFound Describe(string dir)
    {
        int drv = 0, wifi = 0;
        // Drivers are counted through all subfolders, while Wi-Fi profiles below only at the top
        // level, matching how each is later restored.
        try { var d = Path.Combine(dir, "Drivers"); if (Directory.Exists(d)) drv = Directory.EnumerateFiles(d, "*.inf", SearchOption.AllDirectories).Count(); } catch { }
        try { var w = Path.Combine(dir, "WiFi"); if (Directory.Exists(w)) wifi = Directory.EnumerateFiles(w, "*.xml").Count(); } catch { }
        return new RestoreFound(dir, drv, wifi);
    }

    /// <summary>== Dism /Add-Driver do JS. pnputil é nativo — passa a string inteira
    /// (nada de argv PS que parte caminho com espaço). 3010 = "reinicie" = sucesso.</summary>
    public RestoreResult InstallDrivers(string backupDir)
    {
        var src = Path.Combine(backupDir, "Drivers");
        // Returning early avoids calling pnputil on a wildcard that matches nothing.
        if (!Directory.Exists(src) || !Directory.EnumerateFiles(src, "*.inf", SearchOption.AllDirectories).Any())
            return new(false, "Não há drivers salvos nessa pasta.", false, "");
        // The wildcard path is quoted as one argument so a backup folder with spaces survives;
        // /subdirs reaches the nested .inf files counted in Describe. The timeout is 30 minutes.
        var r = _runner.Run("pnputil.exe", $"/add-driver \"{Path.Combine(src, "*.inf")}\" /subdirs /install", 30 * 60_000);
        // Keeps only the last 6 non-blank trimmed output lines as detail for the user.
        var tail = string.Join("\n", (r.Output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(6));
        // A timeout is checked before the exit code, since the code from a killed run says
        // nothing.
        if (r.TimedOut) return new(false, "O Windows demorou demais instalando os drivers. Reinicie o PC e tente de novo.", false, tail);
        if (r.ExitCode == 0 || r.ExitCode == 3010) return new(true, "Terminei de instalar os drivers salvos. Reinicie o PC para todos passarem a valer.", true, tail);
        // Access denial is detected by exit code 5 or by the English or Portuguese message text.
        if (r.ExitCode == 5 || (r.Output ?? "").Contains("Access is denied", StringComparison.OrdinalIgnoreCase) || (r.Output ?? "").Contains("Acesso negado", StringComparison.OrdinalIgnoreCase))
            return new(false, "O Windows recusou: abra o SuperPack como administrador e tente de novo.", false, tail);
        // Any other exit code is reported as a warning; the third field is true unless the code is
        // 0.
        return new(false, $"O Windows terminou com aviso (código {r.ExitCode}). Alguns drivers podem ter sido instalados: reinicie e confira o Gerenciador de Dispositivos.", r.ExitCode != 0, tail);
    }
    /// <summary>== RestoreWifiAsync. Os XML já trazem a senha em texto (keyMaterial de
    /// chaveclara=true) — netsh add profile recadastra e conecta sozinho.</summary>
    public RestoreResult RestoreWifi(string backupDir)
    {
        var src = Path.Combine(backupDir, "WiFi");
        // A missing folder becomes an empty array so the empty case below handles both.
        var xmls = Directory.Exists(src) ? Directory.GetFiles(src, "*.xml") : Array.Empty<string>();
        if (xmls.Length == 0) return new(false, "Não há redes Wi-Fi salvas nessa pasta.", false, "");
        int ok = 0; var erros = new List<string>();
        foreach (var x in xmls)
        {
            // user=all adds each profile for every user, not only the current one; one minute per
            // profile.
            var p = _runner.Run("netsh.exe", $"wlan add profile filename=\"{x}\" user=all", 60_000);
            // Exit 0 after a timeout still counts as a failure.
            if (p.ExitCode == 0 && !p.TimedOut) ok++;
            else erros.Add(Path.GetFileName(x) + ": " + (p.Output ?? "").Trim().Split('\n').FirstOrDefault()?.Trim());
        }
        if (ok == xmls.Length) return new(true, ok + (ok == 1 ? " rede Wi-Fi voltou." : " redes Wi-Fi voltaram.") + " Elas já podem ser usadas, sem reiniciar.", false, "");
        // Partial success counts as Ok when at least one network returned; only the first 4 errors
        // are kept, each as file name plus first output line.
        return new(ok > 0, $"{ok} de {xmls.Length} redes voltaram. As outras o Windows recusou (o PC precisa ter placa Wi-Fi).", false, string.Join("\n", erros.Take(4)));
    }
}
