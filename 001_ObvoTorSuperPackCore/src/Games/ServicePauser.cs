using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Games;

public sealed record PausableService(string Name, string Title, string Why);

/// Para/sobe serviço Windows. Travar serviço errado pode travar a máquina até reiniciar —
/// por isso esta lista é fechada: nunca Winlogon, RPC, gerenciador de serviços nem rede.
public static class GameServiceList
{
    /// <summary>
    /// Only names in this list are offered for pausing.
    /// </summary>
    public static readonly IReadOnlyList<PausableService> Pausable =
    [
        new("WSearch", "Pesquisa do Windows (indexação)", "Ler e indexar arquivos no disco enquanto você joga."),
        new("SysMain", "SysMain (Superfetch)", "Pré-carrega programas na memória e mexe no disco em segundo plano."),
        new("DiagTrack", "Telemetria do Windows", "Coleta e envia dados de uso usando CPU, disco e internet."),
        new("DoSvc", "Otimização de Entrega", "Baixa e envia partes de atualizações usando a sua internet."),
        new("BITS", "Transferência em segundo plano", "Baixa atualizações e arquivos em segundo plano, gastando banda e disco."),
        new("WerSvc", "Relatório de erros do Windows", "Prepara e envia relatórios de erro."),
        new("MapsBroker", "Mapas baixados", "Atualiza mapas offline em segundo plano."),
        new("CDPSvc", "Plataforma de dispositivos conectados", "Fica procurando celulares e outros aparelhos por perto.")
    ];

    /// Serviços de anti-cheat, drivers, segurança e serviços essenciais de rede/energia —
    /// parar qualquer um destes trava o jogo, o PC ou desliga o login.
    public static readonly HashSet<string> NeverPause = new(StringComparer.OrdinalIgnoreCase)
    {
        "wuauserv", "UsoSvc", "WinDefend", "mpssvc", "BFE", "Audiosrv",
        "AudioEndpointBuilder", "Dhcp", "Dnscache", "nsi", "RpcSs", "EventLog",
        "gpsvc", "Winmgmt", "LanmanWorkstation", "NlaSvc", "Netman",
        "Schedule", "PlugPlay", "Power", "ProfSvc", "UserManager", "DcomLaunch",
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "vgc", "vgk",
        "FACEIT", "ESEADriver", "Steam Client Service", "EpicOnlineServicesHelper"
    };
}

public sealed class RealServicePauser : IServicePauser
{
    private readonly ICommandRunner _runner;

    public RealServicePauser(ICommandRunner? runner = null)
    {
        _runner = runner ?? new RealCommandRunner();
    }

    // O nome vai para a linha de comando do sc.exe: só passa nome de serviço comum, entre aspas.
    private static string? Quoted(string? name) =>
        !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.' or ' ')
            ? "\"" + name + "\""
            : null;

    public bool IsRunning(string name) =>
        Quoted(name) is { } arg && IsRunningText(_runner.Run("sc.exe", "query " + arg, 10000).Output);

    public static bool IsRunningText(string? output) =>
        Regex.IsMatch(output ?? "", @"\b4\s+RUNNING\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// An exit code of 0 only means the request was accepted; the service may still be stopping.
    /// </summary>
    public bool Stop(string name) =>
        Quoted(name) is { } arg && _runner.Run("sc.exe", "stop " + arg, 20000).ExitCode == 0;

    public bool Start(string name) =>
        Quoted(name) is { } arg && _runner.Run("sc.exe", "start " + arg, 20000).ExitCode == 0;
}
