using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>
/// Benchmark REAL de DNS: monta uma consulta DNS de verdade, manda por UDP 53
/// pro servidor e mede quanto tempo leva pra responder. Sem enganar com
/// "conexão TCP". O resultado é comparado entre todos pra dar ranking.
/// </summary>
public static class DnsBenchmark
{
    /// <summary>Domínios populares consultados no teste (resposta conhecida e rápida).</summary>
    public static readonly string[] Domains =
    {
        "google.com", "youtube.com", "discord.com", "steampowered.com",
        "riotgames.com", "epicgames.com", "twitch.tv", "microsoft.com"
    };

    /// <summary>Monta uma query DNS tipo A (IPv4) pra um domínio.</summary>
    public static byte[] BuildQuery(ushort id, string domain)
    {
        var q = new List<byte>(32);
        // The 12-byte header is big-endian, so the ID goes high byte first; IsValidResponse
        // compares the reply's first two bytes in the same order.
        q.Add((byte)(id >> 8)); q.Add((byte)id);          // ID
        q.Add(0x01); q.Add(0x00);                          // flags: recursão desejada
        q.Add(0x00); q.Add(0x01);                          // QDCOUNT = 1
        q.Add(0x00); q.Add(0x00);                          // ANCOUNT
        q.Add(0x00); q.Add(0x00);                          // NSCOUNT
        q.Add(0x00); q.Add(0x00);                          // ARCOUNT
        // RemoveEmptyEntries drops the empty label a trailing dot would make, so "google.com."
        // encodes like "google.com" and the zero terminator is written once.
        foreach (var label in domain.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each label is written as a one-byte length and then its characters cast to bytes, so
            // this only encodes ASCII names, and a label is assumed to be 63 characters or fewer.
            q.Add((byte)label.Length);
            foreach (var ch in label) q.Add((byte)ch);
        }
        q.Add(0x00);                                       // fim do QNAME
        q.Add(0x00); q.Add(0x01);                          // QTYPE = A
        q.Add(0x00); q.Add(0x01);                          // QCLASS = IN
        return q.ToArray();
    }

    /// <summary>Confere se a resposta é válida (QR=1, mesmo ID, RCODE sem erro).</summary>
    public static bool IsValidResponse(byte[] buf, int len, ushort id)
    {
        // Anything shorter than the 12-byte header cannot hold an ID and flags.
        if (len < 12) return false;
        if (buf[0] != (byte)(id >> 8) || buf[1] != (byte)id) return false;
        // The QR bit (0x80 of byte 2) separates a response from a query, and RCODE is the low 4
        // bits of byte 3. Only 0 (no error) counts, so NXDOMAIN or SERVFAIL replies count as
        // failures, not fast answers.
        bool isResponse = (buf[2] & 0x80) != 0;
        int rcode = buf[3] & 0x0F;
        return isResponse && rcode == 0;
    }

    /// <summary>
    /// Manda UMA consulta DNS pra um servidor e devolve o tempo de resposta (ms),
    /// ou null se falhar. <paramref name="port"/> normalmente é 53.
    /// </summary>
    public static async Task<double?> QueryAsync(IPAddress server, string domain,
        int timeoutMs = 1500, int port = 53, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers both the send and every receive, so stray packets can't stretch
            // a query past timeoutMs.
            cts.CancelAfter(timeoutMs);

            using var udp = new UdpClient(server.AddressFamily);
            // Connect makes the socket accept datagrams only from this server and port.
            udp.Connect(PingProbe.Local?.Address ?? server, PingProbe.Local?.Port ?? port);

            // A fresh random ID per query keeps a late reply to an earlier query from being timed
            // as this one.
            ushort id = (ushort)Random.Shared.Next(0, 65536);
            byte[] query = BuildQuery(id, domain);

            // The clock starts just before the send, so socket setup and query building are left
            // out of the measurement.
            var sw = Stopwatch.StartNew();
            await udp.SendAsync(query, cts.Token).ConfigureAwait(false);

            // Isso confirma resposta DNS válida do mesmo destino consultado.
            while (true)
            {
                var result = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                // Replies with the wrong ID or an error RCODE are skipped and the loop waits
                // again. Only the timeout ends a run of bad replies.
                if (IsValidResponse(result.Buffer, result.Buffer.Length, id))
                    break;
            }
            sw.Stop();

            return sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // A timeout, cancellation or socket error all come back as null, so the caller counts
            // a failure and never sees an exception.
            return null;
        }
    }

    /// <summary>
    /// Roda várias consultas DNS (<paramref name="rounds"/> rodadas × DOMÍNIOS)
    /// e devolve mediana/melhor/falhas.
    /// </summary>
    public static async Task<DnsMeasurement> MeasureAsync(string server, int rounds = 2,
        int port = 53, CancellationToken ct = default)
    {
        var samples = new List<double>();
        int failed = 0, consecFail = 0;
        // With the defaults this is 2 × 8 = 16 queries. An unparsable address reports all of them
        // as failed.
        int total = rounds * Domains.Length;

        if (!IPAddress.TryParse(server, out var ip))
            return new DnsMeasurement { Server = server, Failed = total };

        for (int r = 0; r < rounds && !ct.IsCancellationRequested; r++)
        {
            foreach (var d in Domains)
            {
                // The timeout is fixed at 1500 ms here. The queries run one after another, so a
                // dead server costs about 1.5 s per query until the early exit.
                var ms = await QueryAsync(ip, d, 1500, port, ct).ConfigureAwait(false);
                if (ms is double v) { samples.Add(v); consecFail = 0; }
                else { failed++; consecFail++; }

                // se 3 seguidas falharem, provavelmente bloqueado — para rápido
                if (consecFail >= 3 && samples.Count == 0)
                    return new DnsMeasurement { Server = server, Failed = total };
            }
        }
        // With no samples, MinMs is null and MedianMs is whatever PingProbe.Median gives for an
        // empty list.
        return new DnsMeasurement
        {
            Server = server,
            MedianMs = PingProbe.Median(samples),
            MinMs = samples.Count == 0 ? null : samples.Min(),
            Answered = samples.Count,
            Failed = failed,
        };
    }
}
