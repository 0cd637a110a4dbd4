/*
 * Describes each managed Windows service, the screen categories that group services in a fixed
 * order, and a service paired with its current Start value.
 */
namespace ObvoTor.SuperPack.Core.Tweaks;

public sealed record ManagedService(string Name, string Title, string Description, int DefaultStart, string Warning = "", string Category = "Outros", bool Careful = false)
{
    /// <summary>
    /// Careful outranks Warning, so a Careful service with empty warning text is still Careful;
    /// otherwise any non-empty warning gives Warning, and only empty text gives Safe.
    /// </summary>
    public ServiceLevel Level => Careful
        ? ServiceLevel.Careful
        : Warning.Length > 0 ? ServiceLevel.Warning : ServiceLevel.Safe;
}

// como os serviços aparecem na tela
public static class ServiceCategories
{
    public const string Telemetry = "Telemetria e relatórios";
    public const string Performance = "Desempenho em segundo plano";
    public const string Games = "Jogos e Xbox";
    public const string Network = "Rede e compartilhamento";
    public const string Vpn = "VPN";
    public const string Devices = "Dispositivos e acessórios";
    public const string Print = "Impressão, scanner e fax";
    public const string Backup = "Backup e arquivos";
    public const string Other = "Outros";
    public const string ThirdParty = "Programas instalados";
    public const string Unknown = "Outros serviços do Windows";

    public static readonly string[] Order = { Telemetry, Performance, Games, Network, Vpn, Devices, Print, Backup, Other, ThirdParty, Unknown };
    /// <summary>
    /// A category missing from Order ranks as Order.Length, 11, so it sorts after Unknown.
    /// </summary>
    public static int Rank(string c) { var i = Array.IndexOf(Order, c); return i < 0 ? Order.Length : i; }
}

public sealed class ServiceState
{
    public ManagedService Service { get; init; }
    public int Start { get; set; }
    /// <summary>
    /// Only Start 4 counts as off; 2, 3 or any other value reads as enabled.
    /// </summary>
    public bool Enabled => Start != 4;
}
