using System.Net;
using System.Net.NetworkInformation;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>Retrato das últimas respostas de um destino (a janela do gráfico).</summary>
public sealed record MonitorStats(double? Last, int TotalSent, double? Average, double? Min, double? Max,
    double? Jitter, double LossPercent, double?[] Samples);

/// <summary>Um destino do monitoramento: o roteador ou a internet. Cada ping vira uma amostra (null = perdida).</summary>
public sealed class MonitorTarget
{
    /// <summary>Amostras guardadas: um minuto, uma por segundo.</summary>
    public const int Window = 60;
    private readonly List<double?> _samples = [];
    private int _sent;

    public MonitorTarget(string name, string host) { Name = name; Host = host; }

    public string Name { get; }
    public string Host { get; }

    public void Add(double? ms)
    {
        lock (_samples)
        {
            _sent++;
            _samples.Add(ms);
            if (_samples.Count > Window) _samples.RemoveAt(0);
        }
    }

    public MonitorStats Stats
    {
        get
        {
            lock (_samples)
            {
                var ok = _samples.Where(s => s.HasValue).Select(s => s!.Value).ToList();
                return new MonitorStats(_samples.LastOrDefault(), _sent,
                    ok.Count > 0 ? ok.Average() : null, ok.Count > 0 ? ok.Min() : null, ok.Count > 0 ? ok.Max() : null,
                    ok.Count > 1 ? SpeedTest.Jitter(ok) : null,
                    _samples.Count == 0 ? 0 : 100.0 * (_samples.Count - ok.Count) / _samples.Count,
                    _samples.ToArray());
            }
        }
    }
}

/// <summary>Texto da qualidade para a tela.</summary>
public static class NetworkQuality
{
    public static string Text(NetworkQualityLevel level) => level switch
    {
        NetworkQualityLevel.Excellent => "excelente",
        NetworkQualityLevel.Good => "boa",
        NetworkQualityLevel.Regular => "instável",
        NetworkQualityLevel.Bad => "ruim",
        _ => "medindo…",
    };

    /// <summary>Nível pelo pior de latência média, jitter e perda.</summary>
    public static NetworkQualityLevel Of(MonitorStats s)
    {
        if (s.Average is not { } avg) return s.TotalSent >= 3 ? NetworkQualityLevel.Bad : NetworkQualityLevel.Unknown;
        var jit = s.Jitter ?? 0;
        if (s.LossPercent >= 5 || avg > 150 || jit > 40) return NetworkQualityLevel.Bad;
        if (s.LossPercent >= 1 || avg > 80 || jit > 15) return NetworkQualityLevel.Regular;
        return avg <= 30 && jit <= 5 ? NetworkQualityLevel.Excellent : NetworkQualityLevel.Good;
    }
}

/// <summary>
/// Monitoramento em tempo real: um ping por segundo até o roteador (gateway do adaptador ativo)
/// e até a internet, cada destino no seu próprio laço.
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    /// <summary>Destino "internet" do monitoramento.</summary>
    public const string InternetHost = "1.1.1.1";

    private CancellationTokenSource? _cts;

    public bool IsRunning => _cts is not null;

    public IReadOnlyList<MonitorTarget> Targets { get; private set; } = [];

    public void Start()
    {
        if (IsRunning) return;
        var targets = new List<MonitorTarget>();
        var gw = NetworkAdapters.GetActive().Select(a => a.Gateway).FirstOrDefault(g => g is not null);
        if (gw is not null) targets.Add(new MonitorTarget("Roteador", gw));
        targets.Add(new MonitorTarget("Internet", InternetHost));
        Targets = targets;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        foreach (var t in targets) _ = Task.Run(() => LoopAsync(t, token));
    }

    private static async Task LoopAsync(MonitorTarget t, CancellationToken ct)
    {
        using var ping = new Ping();
        var address = PingProbe.Local?.Address ?? IPAddress.Parse(t.Host);
        while (!ct.IsCancellationRequested)
        {
            double? ms = null;
            try
            {
                var reply = await ping.SendPingAsync(address, 1000).ConfigureAwait(false);
                if (reply.Status == IPStatus.Success) ms = reply.RoundtripTime;
            }
            catch (PingException) { }
            if (ct.IsCancellationRequested) return;
            t.Add(ms);
            try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>A qualidade geral é a do pior destino.</summary>
    public NetworkQualityLevel Overall() =>
        Targets.Select(t => NetworkQuality.Of(t.Stats)).DefaultIfEmpty(NetworkQualityLevel.Unknown).Max();

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    public void Dispose() => Stop();
}
