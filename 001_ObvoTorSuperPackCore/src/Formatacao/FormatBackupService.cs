using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>
/// Salva, antes de formatar, o que o Windows novo precisa: os drivers (DISM), as redes Wi-Fi com a
/// senha (netsh) e a chave do Windows gravada na placa-mãe. A pasta vai para a partição do instalador.
/// </summary>
public sealed class FormatBackupService
{
    private readonly ICommandRunner _runner;
    private readonly string _dir;
    private readonly Func<DateTime> _now;

    public FormatBackupService(ICommandRunner runner, string? dir, Func<DateTime>? now)
    {
        _runner = runner;
        _dir = dir ?? Path.Combine(SolritraInfo.ProgramDataDir, "formatacao", "SOLRITRA-Backup");
        _now = now ?? (() => DateTime.Now);
    }

    public BackupReport Run(Action<string>? say = null)
    {
        var rep = new BackupReport { Dir = _dir };
        var drivers = Path.Combine(_dir, "Drivers");
        var wifi = Path.Combine(_dir, "WiFi");
        Directory.CreateDirectory(drivers);
        Directory.CreateDirectory(wifi);

        say?.Invoke("Copiando os drivers instalados… (alguns minutos)");
        var d = _runner.Run("dism.exe", "/online /export-driver /destination:\"" + drivers + "\"", 1_200_000);
        if (d.TimedOut || d.ExitCode != 0) rep.Problems.Add("Drivers: o DISM não conseguiu copiar (código " + d.ExitCode + ").");
        rep.Drivers = Count(drivers, "*.inf", SearchOption.AllDirectories);

        say?.Invoke("Salvando as redes Wi-Fi…");
        var w = _runner.Run("netsh.exe", "wlan export profile key=clear folder=\"" + wifi + "\"", 60_000);
        rep.WifiProfiles = Count(wifi, "*.xml", SearchOption.TopDirectoryOnly);
        if (rep.WifiProfiles == 0 && w.ExitCode != 0) rep.Problems.Add("Wi-Fi: nenhuma rede salva (o PC pode não ter placa Wi-Fi).");

        say?.Invoke("Lendo a chave do Windows…");
        var k = FormatPs.Run(_runner, FormatPs.Guard("[pscustomobject]@{ key = \"$((Get-CimInstance SoftwareLicensingService).OA3xOriginalProductKey)\" } | ConvertTo-Json -Compress"), 60_000);
        if (!FormatPs.Failed(k) && FormatPs.Json(k.Output) is { } j) rep.OemKey = FormatPs.Str(j, "key").Trim();
        if (rep.OemKey.Length > 0)
            File.WriteAllText(Path.Combine(_dir, "chave-windows.txt"), rep.OemKey + Environment.NewLine + _now().ToString("dd/MM/yyyy HH:mm") + Environment.NewLine);

        try { rep.Bytes = TreeCopier.TotalBytes(_dir); } catch { }
        return rep;
    }

    private static int Count(string dir, string pattern, SearchOption opt)
    {
        try { return Directory.EnumerateFiles(dir, pattern, opt).Count(); }
        catch { return 0; }
    }
}
