using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui.Animation;
using ObvoTor.SuperPack.App.Ui.Charts;
using ObvoTor.SuperPack.App.Ui.Showpieces;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Health;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Updates;
using ObvoTor.SuperPack.Core.Restore;
using ObvoTor.SuperPack.Core.Tools;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// The data behind the start screen, as closures read live each time it is shown — stats
/// move while you use the app, and the points below can be changed from here.
/// </summary>
public sealed class StartData
{
    /// <summary>
    /// Each default returns an empty value, so a StartData built without wiring still renders the
    /// screen.
    /// </summary>
    public Func<LiveUsage?> Usage { get; set; } = () => null;
    public Func<IReadOnlyList<LiveUsage>> History { get; set; } = () => Array.Empty<LiveUsage>();
    public Func<(double? Fps, double? Avg, string Note)> Fps { get; set; } = () => (null, null, "Abra um jogo para ver o FPS aqui.");
    public Func<SystemFacts?> Facts { get; set; } = () => null;
    public Func<SceneSession> Scene { get; set; } = () => new SceneSession();
    public Func<IReadOnlyList<SessionEntry>> Sessions { get; set; } = () => Array.Empty<SessionEntry>();
    /// <summary>
    /// Null means the list could not be read, unlike an empty list, which means there are no
    /// restore points.
    /// </summary>
    public Func<IReadOnlyList<RestorePoint>?> RestorePoints { get; set; } = () => null;
    public Func<long?> JunkBytes { get; set; } = () => null;
    /// <summary>
    /// Zero and false here mean "nothing to show", not "unknown"; these readings have no null
    /// state.
    /// </summary>
    public Func<int> PendingTweaks { get; set; } = () => 0;
    public Func<(int Applied, int Total)?> TweakCounts { get; set; } = () => null;
    public Func<bool?> DiskHealthy { get; set; } = () => null;
    public Func<int?> GpuDriverAgeDays { get; set; } = () => null;
    public Func<int> ThermalAlertsWeek { get; set; } = () => 0;
    public Func<bool> PendingTweakReboot { get; set; } = () => false;
    public Func<HealthStore?> Health { get; set; } = () => null;
    public Func<bool> GameModeOn { get; set; } = () => false;
    /// <summary>O resultado da checagem de licença de hoje, feita ao abrir.</summary>
    public Func<LicenseResult?> License { get; set; } = () => null;
    /// <summary>A sua chave, já escondida para a tela.</summary>
    public Func<string> MaskedKey { get; set; } = () => "";
    /// <summary>Quando, de verdade.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// <summary>Ligada no aplicativo: tudo em seu lugar, com retorno seguro em toda ponta.</summary>
    public static StartData Real(AppShell shell) => new()
    {
        Usage = () => shell.Monitor?.Last,
        History = () => { try { return shell.Monitor?.History() ?? Array.Empty<LiveUsage>(); } catch { return Array.Empty<LiveUsage>(); } },
        Fps = () =>
        {
            // Any failure shows the same note as when no game is open, so the screen never shows
            // an error here.
            try
            {
                var gm = shell.GameMonitor;
                // The checks run in order: no recording, then FPS unavailable, then a missing or
                // paused sample, and only after that a number.
                if (!gm.Recording)
                    return ((double?)null, (double?)null, "Abra um jogo para ver o FPS aqui.");
                if (gm.FpsUnavailable)
                    return ((double?)null, (double?)null, "FPS indisponível neste jogo: " + gm.FpsUnavailableReason);
                var live = gm.LastLive;
                if (live is null || live.Paused)
                    return ((double?)null, (double?)null, (gm.GameName ?? "Jogo") + " está em segundo plano.");
                var f = live.Fps;
                // A live sample with no FPS yet means measurement is still warming up; the average
                // is withheld too, so it never shows without a current value.
                return f is double v
                    ? (v, live.AvgFps, "")
                    : ((double?)null, (double?)null, "Medindo o FPS de " + (gm.GameName ?? "o jogo") + "…");
            }
            catch { return ((double?)null, (double?)null, "Abra um jogo para ver o FPS aqui."); }
        },
        Facts = () => { try { return new WindowsHomeData().ReadFactsAsync().GetAwaiter().GetResult(); } catch { return null; } },
        Scene = () => { try { return Ui.Pages.MonitorPage.BenchmarkStoreFactory().Load(); } catch { return new SceneSession(); } },
        Sessions = () => { try { return Ui.Pages.GamesHubPage.ModeLogFactory().Load(); } catch { return Array.Empty<SessionEntry>(); } },
        RestorePoints = () => { try { return Ui.Pages.RestorePage.ServiceFactory().ListAsync().GetAwaiter().GetResult(); } catch { return null; } },
        JunkBytes = () =>
        {
            // só os ids de cache/temporário — NUNCA chutar a faxina sozinha
            try
            {
                // Adding an id here adds its measured size to the start screen figure, so only
                // cache and temporary ids belong in this list.
                var ids = new[] { "junk", "logs", "thumbs", "recent", "fonts", "stores" };
                var items = BoostCatalog.Create(new RealBoostSystem(), null, null, null)
                    .Where(t => ids.Contains(t.Id));
                // A step whose measurement throws counts as zero bytes, so one failing cleanup
                // item cannot blank out the total; only a failure building the catalog returns
                // null.
                return items.Sum(t => { try { return t.Measure(); } catch { return 0L; } });
            }
            catch { return null; }
        },
        PendingTweaks = () =>
        {
            try
            {
                var engine = new TweakEngine();
                // Anything not exactly Applied counts as pending, including states that are
                // neither applied nor clearly unapplied.
                return TweakCatalog.Recommended.Count(t => engine.GetStatus(t) != TweakStatus.Applied);
            }
            catch { return 0; }
        },
        TweakCounts = () =>
        {
            try
            {
                var engine = new TweakEngine();
                var list = TweakCatalog.Recommended.ToList();
                // Both counts come from one materialized list, so the applied count can never
                // exceed the total within a single read.
                return (list.Count(t => engine.GetStatus(t) == TweakStatus.Applied), list.Count);
            }
            catch { return null; }
        },
        DiskHealthy = () =>
        {
            try
            {
                // A new HealthStore is built on each call; the twelve-hour window applies only to
                // what the store itself returns.
                var store = new HealthStore();
                // dentro da janela de 12h usa o que já foi aprendido, sem rodar o smartctl de novo
                var cached = store.RecentDiskHealth(DateTime.Now);
                if (cached is not null) return cached;
                var smartctl = ToolLocator.FindSmartctl();
                if (string.IsNullOrEmpty(smartctl)) return null;
                // CD-ROM/óptico não é disco de dado e não passa em SMART — só o que devolveu saúde
                var disks = Core.Diagnostics.SmartDiskScanner.Scan(smartctl)
                    .Where(d => d.Health is "SAUDÁVEL" or "ATENÇÃO" or "CRÍTICO").ToList();
                // No drive reported a health value, so the answer stays unknown rather than being
                // read as healthy.
                if (disks.Count == 0) return null;
                // tudo bom só quando TODOS estão bons; um problema real vence um SMART silencioso
                var healthy = disks.All(d => d.Health == "SAUDÁVEL");
                // Only a result from an actual scan is recorded; a cached answer returns above
                // without being written again.
                store.RecordDiskHealth(healthy, DateTime.Now);
                return healthy;
            }
            catch { return null; }
        },
        GpuDriverAgeDays = () => Core.Health.GpuDriverAge.Days(),
        // só conta os alertas DESTA semana — como o aviso de ligar é diário, sem o
        // filtro de data o contador cresceria a cada dia que a máquina seguisse quente
        ThermalAlertsWeek = () =>
        {
            try
            {
                // Alerts are matched by words in the title, so renaming those notification titles
                // silently drops them from this count.
                return shell.Notes.Items.Count(n =>
                    (n.Title.Contains("esquentando") || n.Title.Contains("muito quente"))
                    && (DateTime.Now - n.At).TotalDays <= 7);
            }
            catch { return 0; }
        },
        PendingTweakReboot = () =>
        {
            // Only a reboot marked Required counts; lesser reboot needs leave the warning off.
            try { return shell.Pending.Any && shell.Pending.Need == RebootNeed.Required; }
            catch { return false; }
        },
        Health = () => { try { return new HealthStore(); } catch { return null; } },
        GameModeOn = () => { try { return AppShell.ModeStoreFactory().Load().Active != ObvoTor.SuperPack.Core.Modes.SystemMode.Normal; } catch { return false; } },
        // o mesmo resultado que a ativação já guardou — sem bater no servidor de novo
        License = () => shell.LastLicenseResult,
        MaskedKey = () => LicenseDisplay.MaskKey(shell.License.CurrentKey),
    };
}
