/*
 * Describes Windows services and decides how risky switching each one off is. ServiceEntry holds
 * one service's start mode and running state, and ServicePlan sorts names into those to turn off,
 * already off, missing or blocked. ServiceSafety assigns each service a level, warning and
 * category by trying, in order, the essential list, a curated entry, name keywords and the
 * executable path.
 */
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Tweaks;

public sealed class ServiceEntry
{
    public ServiceLevel Level { get; init; }
    /// <summary>
    /// Locked depends only on Level, so an essential service stays locked whatever its Start value
    /// is.
    /// </summary>
    public bool Locked => Level == ServiceLevel.Essential;
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Warning { get; init; } = "";
    public string Category { get; init; } = "Outros serviços do Windows";
    public bool ThirdParty { get; init; }
    public bool Running { get; set; }
    public bool Curated { get; init; }
    public int Start { get; set; }
    public int DefaultStart { get; init; } = 3;
    /// <summary>
    /// Any Start other than 4 counts as enabled, so values 0 and 1 are enabled here even though
    /// StartName shows them as "Outro".
    /// </summary>
    public bool Enabled => Start != 4;
    public string StartName => Start switch
    {
        2 => "Automático",
        3 => "Manual",
        4 => "Desabilitado",
        _ => "Outro"
    };
}

public sealed class ServicePlanItem
{
    public ServiceLevel Level { get; init; }
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string Warning { get; init; } = "";
}

public sealed class ServicePlan
{
    public List<ServicePlanItem> TurnOff { get; } = [];
    public List<string> AlreadyOff { get; } = [];
    public List<string> Missing { get; } = [];
    public List<string> Blocked { get; } = [];
    /// <summary>
    /// Every level except Safe lands here, so Warning, Careful and Essential items all appear.
    /// </summary>
    public IEnumerable<ServicePlanItem> WithWarning => TurnOff.Where(i => i.Level != ServiceLevel.Safe);
}

/// <summary>Regras centrais de quando um serviço pode ser desligado.</summary>
public static class ServiceSafety
{
    /// <summary>
    /// Matching ignores case, so "rpcss" hits "RpcSs". Classify tests this set before the curated
    /// entry, so curation can never lower an essential service.
    /// </summary>
    public static readonly HashSet<string> Essential = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs","RpcEptMapper","DcomLaunch","LSM","SamSs","EventLog","EventSystem","Winmgmt",
        "PlugPlay","Power","ProfSvc","BrokerInfrastructure","SystemEventsBroker","gpsvc","Schedule",
        "StateRepository","CoreMessagingRegistrar","TrustedInstaller","WinDefend","WdNisSvc","Sense",
        "SecurityHealthService","wscsvc","mpssvc","BFE","Dhcp","Dnscache","nsi","NlaSvc","netprofm",
        "LanmanWorkstation","Audiosrv","AudioEndpointBuilder","UserManager","Themes","CryptSvc",
        "KeyIso","VaultSvc","wuauserv","UsoSvc","BITS","WaaSMedicSvc","sppsvc","Appinfo",
        "TimeBrokerSvc","DispBrokerDesktopSvc","WlanSvc","Wcmsvc","StorSvc","SENS","FontCache",
        "ClipSVC","AppXSvc","InstallService","LicenseManager","WinHttpAutoProxySvc","ProcessGovernor",
        "CoreUI","camsvc","DeviceAssociationService","DsmSvc","DevicesFlowUserSvc","NcbService",
        "tiledatamodelsvc","WpnService","SgrmBroker","Wcncsvc","gcs","mssecflt","ShellExperienceHost",
        "NgcSvc","NgcCtnrSvc","cdpusersvc","swprv","VSS","defragsvc","EntAppSvc","InputService",
        "lmhosts","msiserver","TextInputManagementService","TokenBroker","wlidsvc","Netman","vds",
        "EFS","DPS"
    };

    /// <summary>
    /// Entries are matched as substrings of the lowercased name, so "EasyAntiCheat_EOS" matches
    /// "easyanticheat", and a short entry matches any name containing it.
    /// </summary>
    private static readonly string[] AntiCheat =
        ["vgc","easyanticheat","beservice","faceit","javelin","eaanticheat","eabackground","battleye","xigncode","gameguard","vanguard"];

    private static readonly string[] Antivirus =
        ["avast","avg","kaspersky","norton","mcafee","mbam","malwarebytes","bitdefender","eset","avira","sophos","trend","f-secure"];

    /// <summary>
    /// A service counts as per-user if either type bit 0x40 or 0x80 is set, or if its name ends in
    /// an underscore and 4 to 8 hex digits, as in "cdpusersvc_1a2b3".
    /// </summary>
    public static bool IsUserService(string name, int type) =>
        (type & 0x0C0) != 0 || UserInstance.IsMatch(name);

    public static bool IsWindowsImage(string image)
    {
        // Quotes are removed, slashes become backslashes, and the text is trimmed and lowercased.
        // "\"C:/Windows/System32/svchost.exe\" -k x" becomes "c:\windows\system32\svchost.exe -k
        // x", which the prefix test accepts.
        var path = image.Replace("\"", "").Replace('/', '\\').Trim().ToLowerInvariant();
        return path.StartsWith("%systemroot%") || path.StartsWith("\\systemroot")
            || path.StartsWith("system32\\") || path.StartsWith("c:\\windows\\")
            || path.Contains("\\windows\\system32\\") || path.Contains("\\windows\\syswow64\\")
            || path.Contains("\\windows defender\\") || path.Contains("\\microsoft\\windows defender\\")
            || path.Contains("\\windowsapps\\") || path.Contains("\\microsoft\\edge")
            || path.Contains("\\microsoft shared\\") || path.Contains("\\windows\\microsoft.net\\");
    }

    /// <summary>Quem decide o nível de uma linha: pela curadoria quando o serviço é conhecido, senão pelo caminho do executável.</summary>
    public static (ServiceLevel Level, string Warning, string Category) Classify(string name, string image, ManagedService? curated)
    {
        if (Essential.Contains(name))
            return (ServiceLevel.Essential, "Faz parte do núcleo do Windows. O SuperPack não deixa desligar.", "Outros serviços do Windows");
        if (curated is not null)
            return (curated.Level, curated.Warning, curated.Category);

        var n = name.ToLowerInvariant();
        // The anticheat test runs before any path check, so these names get Careful even when
        // their executable is under a Windows folder.
        if (AntiCheat.Any(n.Contains))
            return (ServiceLevel.Careful, "Serviço de anticheat: jogos protegidos por ele não abrem sem ele.", "Programas instalados");
        // Antivirus keywords apply only outside Windows paths, so Defender binaries that pass
        // IsWindowsImage skip this branch.
        if (!IsWindowsImage(image) && Antivirus.Any(n.Contains))
            return (ServiceLevel.Careful, "Parte de um antivírus: desligar deixa o PC sem a proteção dele.", "Programas instalados");
        if (!IsWindowsImage(image))
            return (ServiceLevel.Warning, "Serviço de um programa instalado. Desligar pode fazer esse programa deixar de atualizar, de sincronizar ou de abrir direito.", "Programas instalados");
        // This is reached only for services that are neither essential nor curated and whose
        // executable lies under a Windows path.
        return (ServiceLevel.Careful, "O SuperPack não conhece bem este serviço do Windows. Desligar sem saber o que ele faz pode quebrar algum recurso do sistema.", "Outros serviços do Windows");
    }

    /// <summary>
    /// The pattern is anchored at the end of the name, so a hex suffix in the middle does not
    /// match.
    /// </summary>
    private static readonly Regex UserInstance = new("_[0-9a-f]{4,8}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
