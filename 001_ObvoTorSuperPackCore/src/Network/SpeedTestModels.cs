/*
 * Models one speed-test run and its plain-text report. SpeedTestResult has settable throughput,
 * byte counts, idle and loaded latency, context strings, a bufferbloat grade and activity ratings.
 * ToText renders these as Portuguese lines.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>
/// IdealOk is judged on idle figures, and LoadedOk on the worse loaded ones.
/// </summary>
public sealed record ActivityRating(string Name, bool IdealOk, bool LoadedOk);

public sealed class SpeedTestResult
{
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }
    public long DownloadBytes { get; set; }
    public long UploadBytes { get; set; }
    public double IdleLatencyMs { get; set; }
    public double IdleJitterMs { get; set; }
    /// <summary>
    /// Null means nothing was measured under this load, and the rating code then uses the idle
    /// value.
    /// </summary>
    public double? DownLatencyMs { get; set; }
    public double? DownJitterMs { get; set; }
    public double? UpLatencyMs { get; set; }
    public double? UpJitterMs { get; set; }

    /// <summary>
    /// Defaults to local time when the object is constructed.
    /// </summary>
    public DateTime When { get; set; } = DateTime.Now;
    public string Interface { get; set; } = "";
    public string Isp { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Location { get; set; } = "";
    public string Server { get; set; } = "";
    public string Bufferbloat { get; set; } = "";       // grade A+…F
    public List<ActivityRating> Activities { get; set; } = new();

    public string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("SuperPack Ultimate — Diagnóstico de conexão");
        sb.AppendLine(When.ToString("dd/MM/yyyy HH:mm:ss"));
        sb.AppendLine($"Interface: {Interface}   Provedor: {Isp}   Localização: {Location}");
        // The :0 format rounds to whole Mbps, for example 93.6 becomes 94.
        sb.AppendLine($"Download: {DownloadMbps:0} Mbps   Upload: {UploadMbps:0} Mbps");
        sb.AppendLine($"Latência sem carga: {IdleLatencyMs:0} ms (variação {IdleJitterMs:0.0})");
        sb.AppendLine($"Latência com carga: download {Fmt(DownLatencyMs)}, upload {Fmt(UpLatencyMs)}");
        sb.AppendLine($"Bufferbloat: {Bufferbloat}");
        // Each activity prints "OK" or "atenção" separately for idle and loaded conditions.
        foreach (var a in Activities)
            sb.AppendLine($"  {a.Name}: ideal {(a.IdealOk ? "OK" : "atenção")}, com carga {(a.LoadedOk ? "OK" : "atenção")}");
        return sb.ToString();
    }

    /// <summary>
    /// Null prints a dash, and 42.4 prints as "42 ms".
    /// </summary>
    private static string Fmt(double? v) => v.HasValue ? $"{v:0} ms" : "—";
}
