/*
 * Defines the "svc:" service-id scheme and the built-in preset's contents. It also plans which of
 * a preset's tweaks to turn on, and reverts those previously applied. Preset ids are either tweak
 * catalog ids or "svc:"-prefixed Windows service names.
 */
namespace ObvoTor.SuperPack.Core.Tweaks;

public static class TweakPresets
{
    public const string BuiltInName = "SOLRITRA OTIMIZAÇÃO";
    public const string ServicePrefix = "svc:";

    /// <summary>
    /// The check is null-safe and trims the name, then compares ignoring case under the current
    /// culture.
    /// </summary>
    public static bool IsBuiltIn(string name) => string.Equals((name ?? "").Trim(), BuiltInName, StringComparison.CurrentCultureIgnoreCase);

    public static bool IsService(string id) => id.StartsWith(ServicePrefix, StringComparison.Ordinal);
    /// <summary>
    /// For example, "svc:Spooler" gives "Spooler"; an id without the prefix comes back unchanged.
    /// </summary>
    public static string ServiceName(string id) => IsService(id) ? id[ServicePrefix.Length..] : id;
    public static string ServiceId(string name) => ServicePrefix + name;
    public static bool IsValidServiceId(string id)
    {
        if (!IsService(id)) return false;
        var n = ServiceName(id);
        // The service name must be 1 to 120 characters, contain no backslash, slash, quote or
        // space, and not be listed as essential.
        return n.Length > 0 && n.Length <= 120 && n.IndexOfAny(new[] { '\\', '/', '"', ' ' }) < 0 && !ServiceSafety.Essential.Contains(n);
    }

    // o que o preset faz ao chegar: só o que está desligado e dá pra fazer aqui
    public static PresetPlan Plan(IEnumerable<string> ids, Func<SystemTweak, TweakStatus> status, Func<SystemTweak, string> unavailable)
    {
        // Service ids are skipped here, so they land in none of the plan's lists. Each catalog
        // tweak goes to exactly one of AlreadyOn, Blocked or TurnOn, and ids missing from the
        // catalog go to Unknown.
        var plan = new PresetPlan();
        foreach (var id in ids)
        {
            if (IsService(id)) continue;
            var t = TweakCatalog.All.FirstOrDefault(x => x.Id == id);
            if (t == null) { plan.Unknown.Add(id); continue; }
            if (status(t) == TweakStatus.On) { plan.AlreadyOn.Add(t); continue; }
            // A non-null reason means the tweak cannot be applied on this machine.
            var why = unavailable(t);
            if (why != null) plan.Blocked.Add((t, why));
            else plan.TurnOn.Add(t);
        }
        return plan;
    }

    // ajustes que não convivem na mesma máquina
    public static string Excludes(string id) => id switch
    {
        "nvidia-profile" => "nvidia-profile-gsync",
        "nvidia-profile-gsync" => "nvidia-profile",
        _ => null,
    };

    public static TweakRunResult Undo(TweakEngine engine, IEnumerable<string> appliedIds, out List<SystemTweak> reverted)
    {
        reverted = new List<SystemTweak>();
        var total = new TweakRunResult();
        foreach (var id in appliedIds)
        {
            var t = TweakCatalog.All.FirstOrDefault(x => x.Id == id);
            // Tweaks missing from the catalog, already off, or not revertible are skipped without
            // adding an error.
            if (t == null || engine.GetStatus(t) == TweakStatus.Off || !engine.CanRevert(t)) continue;
            var r = engine.Revert(t);
            total.Changed += r.Changed;
            total.Errors.AddRange(r.Errors);
            // Change counts and errors are summed for every attempt, but only successful reverts
            // are reported back through reverted.
            if (r.Ok) reverted.Add(t);
        }
        return total;
    }

    // o que o preset embutido tem dentro
    public static readonly IReadOnlyList<string> BuiltInIds = new[]
    {
        "background-apps", "telemetry", "web-search", "web-search-policy", "location-prompts", "tailored", "sync-off",
        "consumer-features", "suggestions", "app-access", "maps-update", "signin-restart", "remote-assistance", "sticky-keys",
        "narrator-shortcut", "notifications-off", "settings-toasts-off", "lock-notifications", "verbose-status",
        "touch-feedback", "audio-ducking", "shake-off", "tablet-mode-off", "alttab-desktop", "sleep-menu-off", "dark-mode",
        "visual-fx", "transparency", "dynamic-lighting", "taskbar-clean", "taskbar-legacy", "widgets-off", "start-clean", "lockscreen-static",
        "ctx-menu-clean", "nav-pane-clean", "nav-media-folders", "thispc-folders", "3d-objects-off", "explorer-ribbon", "menu-delay",
        "fast-shutdown", "startup-delay",
        "responsiveness", "net-throttle", "power-throttling", "hibernate-off",
        "maintenance", "dvr", "gamemode", "mmcss-games", "mmcss-games-full",
        "mouse",
        "driver-search", "driver-blocklist", "lowrisk-types",
    };

    public static readonly IReadOnlyList<string> BuiltInServices = new[]
    {
        "DiagTrack", "dmwappushservice",
        "WerSvc", "diagnosticshub.standardcollector.service", "PcaSvc", "TroubleshootingSvc",
        "NvTelemetryContainer",
        "RemoteRegistry",
        "SysMain",
        "TrkWks", "CDPSvc", "DoSvc", "MapsBroker",
        "Fax", "RetailDemo", "WMPNetworkSvc", "CscService", "wisvc",
        "lfsvc", "WbioSrvc", "SensrSvc", "SensorService",
        "Spooler",
    };

    /// <summary>
    /// Tweak ids come first, then each service name with the prefix added, such as "svc:DiagTrack".
    /// </summary>
    public static readonly IReadOnlyList<string> BuiltInAllIds = BuiltInIds.Concat(BuiltInServices.Select(ServiceId)).ToList();
}
