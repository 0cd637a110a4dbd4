namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Chaves de recurso que o entitlement lista. O plano grátis traz <see cref="Free"/>; os planos pagos
/// somam <see cref="PaidExtra"/> (as chaves que UpgradeGate tranca); o Técnico soma ainda "technician".
/// </summary>
public static class Features
{
    public static readonly IReadOnlyList<string> Free = new[]
    {
        "monitor", "monitor.alerts", "monitor.mypc", "restore", "network", "boost.basic", "tweaks.free",
        "games.library", "drivers.list",
    };

    public static readonly IReadOnlyList<string> PaidExtra = new[]
    {
        "monitor.game", "monitor.benchmark", "monitor.stress", "monitor.overlay", "boost.advanced",
        "tweaks.all", "tweaks.presets", "tweaks.services", "tweaks.startup", "games.mode", "games.presets",
        "games.filters", "games.input", "clips", "drivers.update", "format",
    };
}
