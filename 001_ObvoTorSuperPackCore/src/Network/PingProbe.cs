using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>Medições simples de rede: resolver um nome, o tempo de uma conexão TCP e a mediana.</summary>
public static class PingProbe
{
    /// <summary>
    /// SOLRITRA_NET_LOCAL=ip:porta manda toda sondagem (DNS, ping, TCP e o teste de velocidade) para
    /// os substitutos locais nesse endereço, em vez dos endereços públicos.
    /// </summary>
    public static IPEndPoint? Local { get; set; } = ParseLocal(Environment.GetEnvironmentVariable("SOLRITRA_NET_LOCAL"));

    private static IPEndPoint? ParseLocal(string? v)
    {
        var i = v?.LastIndexOf(':') ?? -1;
        return i > 0 && IPAddress.TryParse(v![..i], out var ip) && int.TryParse(v[(i + 1)..], out var port) ? new IPEndPoint(ip, port) : null;
    }

    /// <summary>O primeiro IPv4 do nome; null quando não resolve.</summary>
    public static async Task<IPAddress?> ResolveAsync(string host, CancellationToken ct)
    {
        if (Local is { } local) return local.Address;
        try
        {
            var all = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (SocketException) { return null; }
    }

    /// <summary>Tempo (ms) para abrir uma conexão TCP; null se não abriu dentro do prazo.</summary>
    public static async Task<double?> TcpAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct)
    {
        using var tcp = new TcpClient(ip.AddressFamily);
        var sw = Stopwatch.StartNew();
        var connect = tcp.ConnectAsync(Local?.Address ?? ip, Local?.Port ?? port);
        var done = await Task.WhenAny(connect, Task.Delay(timeoutMs, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (done != connect || connect.IsFaulted) { _ = connect.ContinueWith(t => t.Exception); return null; }
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Mediana das amostras; null sem nenhuma.</summary>
    public static double? Median(IEnumerable<double> samples)
    {
        var s = samples.OrderBy(x => x).ToArray();
        if (s.Length == 0) return null;
        var m = s.Length / 2;
        return s.Length % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
    }
}
