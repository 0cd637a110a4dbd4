using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Clips;
using ObvoTor.SuperPack.Core.Network;

namespace ObvoTor.SuperPack.Tests;

/// <summary>Rede (monitor, velocidade, regiões, DNS, reparos) e Clipes, contra os substitutos locais de stubs/.</summary>
[Collection("network")]
public sealed class NetworkTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-net-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly IPEndPoint? _local = PingProbe.Local;
    private static readonly string Log = Environment.GetEnvironmentVariable("SUPERPACK_STANDIN_LOG") ?? "/tmp/superpack-standins.log";
    private readonly List<Process> _servers = [];
    private readonly int _port;

    public NetworkTests()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        PingProbe.Local = new IPEndPoint(IPAddress.Loopback, _port);
    }

    public void Dispose()
    {
        foreach (var p in _servers) { try { p.Kill(); p.WaitForExit(2000); } catch { } p.Dispose(); }
        PingProbe.Local = _local;
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static Task Call(object o, string method) =>
        (Task)o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(o, null)!;

    private static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [EventArgs.Empty]);

    /// <summary>Sobe um substituto de stubs/ na porta do teste e espera ele avisar que está ouvindo.</summary>
    private void Serve(string script)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", script)}\" 127.0.0.1:{_port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        _servers.Add(p);
        Assert.Contains("127.0.0.1:" + _port, p.StandardOutput.ReadLine());
    }

    [Fact]
    public async Task Monitor_cards_show_latency_jitter_and_loss_then_stop()
    {
        using var monitor = new NetworkMonitor();
        monitor.Start();
        Assert.Contains(monitor.Targets, t => t.Name == "Internet" && t.Host == NetworkMonitor.InternetHost);
        for (var i = 0; i < 100 && monitor.Targets.Any(t => t.Stats.TotalSent < 3); i++) await Task.Delay(100);
        foreach (var s in monitor.Targets.Select(t => t.Stats))
        {
            Assert.NotNull(s.Average);
            Assert.NotNull(s.Jitter);
            Assert.Equal(0, s.LossPercent);
        }
        Assert.NotEqual(NetworkQualityLevel.Unknown, monitor.Overall());
        monitor.Stop();
        Assert.False(monitor.IsRunning);
    }

    [Fact]
    public async Task Speed_test_measures_the_stand_in_server_and_keeps_the_result_in_history()
    {
        Serve("SpeedTestServer/speedtest_standin.py");
        var options = new SpeedTestOptions
        {
            DownloadTime = TimeSpan.FromSeconds(2), UploadTime = TimeSpan.FromSeconds(2), Warmup = TimeSpan.FromSeconds(0.5),
            IdleSamples = 5, DownChunkBytes = 4_000_000, UpChunkBytes = 1_000_000,
        };
        Assert.Equal("http://127.0.0.1:" + _port, options.BaseUrl);
        var result = await new SpeedTest(options).RunAsync();
        Assert.True(result.DownloadMbps > 0 && result.UploadMbps > 0 && result.IdleLatencyMs > 0);
        Assert.Equal("127.0.0.1", result.Ip);
        var history = Path.Combine(_dir, "speedtests.json");
        SpeedHistory.Add(result, history);
        Assert.Equal(result.DownloadBytes, SpeedHistory.Load(history)[0].DownloadBytes);
    }

    [Fact]
    public async Task Speed_test_without_a_server_reports_it_cannot_reach_it()
    {
        var ex = await Assert.ThrowsAsync<SpeedTestException>(() => new SpeedTest(new SpeedTestOptions { IdleSamples = 4 }).RunAsync());
        Assert.Contains("servidor de teste", ex.Message);
    }

    [Fact]
    public async Task Game_regions_get_a_time_each_or_no_answer()
    {
        Serve("SpeedTestServer/speedtest_standin.py");
        foreach (var (_, endpoint) in GameRegions.All)
        {
            var ip = await PingProbe.ResolveAsync(endpoint, default);
            Assert.NotNull(ip);
            var samples = new List<double>();
            for (var k = 0; k < 3; k++) if (await PingProbe.TcpAsync(ip!, 443, 2000, default) is { } ms) samples.Add(ms);
            Assert.NotNull(PingProbe.Median(samples));
        }
        _servers[0].Kill();
        _servers[0].WaitForExit();
        Assert.Null(await PingProbe.TcpAsync(IPAddress.Loopback, 443, 2000, default));
        Assert.Null(PingProbe.Median([]));
    }

    [Fact]
    public async Task Dns_page_ranks_the_stand_in_answers_keeps_custom_dns_refuses_bad_ones_and_changes_and_restores()
    {
        Serve("DnsResolver/dns_standin.py");
        var backup = Path.Combine(SolritraInfo.WorkDir, "..", "backups", "dns-backup.json");
        var hadBackup = File.Exists(backup);
        var factory = NetworkPage.CustomDnsFactory;
        var measurer = NetworkPage.DnsMeasurer;
        NetworkPage.CustomDnsFactory = () => new DnsCustomStore(Path.Combine(_dir, "dns.json"));
        try
        {
            using var page = new NetworkPage(null!);
            // No message loop here: the page's awaits must not resume on the WinForms context it installed.
            SynchronizationContext.SetSynchronizationContext(null);
            page.ShowDnsTab();
            await Call(page, "TestDnsAsync");
            Assert.StartsWith("Mais rápido: ", page.DnsStatusText);
            Assert.StartsWith("★ ", page.DnsRows[0].Item1);

            page.DnsName.Text = "Casa";
            page.DnsPrimary.Text = "1.2.3.999";
            Click(page.DnsSaveButton);
            Assert.Equal("DNS primário inválido: 1.2.3.999", page.DnsStatusText);
            page.DnsPrimary.Text = "127.0.0.53";
            Click(page.DnsSaveButton);
            Assert.Contains(("Casa", "127.0.0.53", "", "Meus DNS"), page.DnsRows);

            // A DNS saved while the test runs: the answers are not matched to the rebuilt list.
            var answers = new TaskCompletionSource<bool>();
            NetworkPage.DnsMeasurer = async (server, ct) => { await answers.Task; return new DnsMeasurement { Server = server, MedianMs = 10 }; };
            var test = Call(page, "TestDnsAsync");
            page.DnsName.Text = "Trabalho";
            page.DnsPrimary.Text = "127.0.0.54";
            Click(page.DnsSaveButton);
            answers.SetResult(true);
            await test;
            Assert.Equal("A lista mudou durante o teste. Clique em \"Testar todos\" de novo.", page.DnsStatusText);

            page.DnsPrimary.Text = "1.1.1.1";
            page.DnsSecondary.Text = "1.0.0.1";
            await Call(page, "ApplyDnsAsync");
            Assert.Equal("DNS aplicado em \"" + NetworkAdapters.GetActive()[0].Name + "\": 1.1.1.1, 1.0.0.1", page.DnsStatusText);
            await Call(page, "RestoreDnsAsync");
            Assert.EndsWith("restaurado: automático (DHCP).", page.DnsStatusText);
            Assert.False(NetworkAdapters.GetActive()[0].DnsIsStatic);
        }
        finally
        {
            NetworkPage.CustomDnsFactory = factory;
            NetworkPage.DnsMeasurer = measurer;
            if (!hadBackup) File.Delete(backup);
        }
    }

    [Fact]
    public void Repair_tools_run_and_report()
    {
        var seen = File.Exists(Log) ? File.ReadAllText(Log).Length : 0;
        var tools = new NetworkTools();
        foreach (var r in new[] { tools.FlushDns(), tools.RenewIp(), tools.ResetStack() }) Assert.True(r.Ok, r.Message);
        var log = File.ReadAllText(Log).Substring(seen);
        Assert.Contains("ipconfig /renew", log);
        Assert.Contains("netsh int ip reset", log);
        var failed = new NetworkTools((_, _) => (1, "Acesso negado.")).FlushDns();
        Assert.Equal(new NetworkToolResult(false, "Não foi possível limpar o cache DNS: Acesso negado."), failed);
    }

    [Fact]
    public async Task Clips_replay_buffer_saves_a_playable_clip_into_the_gallery()
    {
        var oldLog = ClipLog.PathProvider;
        ClipLog.PathProvider = () => Path.Combine(_dir, "clipes.log");
        ClipsPage.Async = false;
        try
        {
            var store = new ClipSettingsStore(Path.Combine(_dir, "clipes-config.json"));
            store.Save(new ClipSettings { OutputDir = Path.Combine(_dir, "videos"), Fps = 30, MaxHeight = 720, Source = "tela", GameAudio = false, Encoder = "cpu", Sound = false });
            using var service = new ClipService(store: store, root: Path.Combine(_dir, "clipes"));
            using var page = new ClipsPage(null, service);
            SynchronizationContext.SetSynchronizationContext(null);
            await Call(page, "OnToggleAsync");
            Assert.Equal(ClipState.Running, service.Engine.State);
            var playlist = Path.Combine(service.Engine.BufferDir, "live.m3u8");
            for (var i = 0; i < 100 && (!File.Exists(playlist) || SegmentPlaylist.Parse(File.ReadAllText(playlist)).Items.Count < 2); i++) await Task.Delay(100);
            await service.SaveClipAsync();
            Assert.StartsWith("Clipe salvo: ", service.Message);
            page.LoadGallery();
            SynchronizationContext.SetSynchronizationContext(null); // the gallery's new rows installed one on this thread
            var row = Assert.Single(page.Rows);
            Assert.True(row.Entry.Seconds > 1);
            await service.StopCaptureAsync();
            Assert.Equal(ClipState.Off, service.Engine.State);
        }
        finally
        {
            ClipLog.PathProvider = oldLog;
            ClipsPage.Async = true;
        }
    }
}
