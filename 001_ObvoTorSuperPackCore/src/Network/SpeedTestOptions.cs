/*
 * Init-only speed-test settings whose defaults are a Cloudflare endpoint, six connections,
 * per-phase durations with warmup, a byte cap, latency sampling and chunk sizes.
 */
using System;

namespace ObvoTor.SuperPack.Core.Network;

public sealed class SpeedTestOptions
{
    public string BaseUrl { get; init; } = "https://speed.cloudflare.com";
    public int Connections { get; init; } = 6;
    public TimeSpan DownloadTime { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan UploadTime { get; init; } = TimeSpan.FromSeconds(6);
    public TimeSpan Warmup { get; init; } = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// The 300 MiB cap uses binary units, while the chunk sizes use decimal bytes.
    /// </summary>
    public long MaxBytesPerPhase { get; init; } = 300L * 1024 * 1024;
    public int IdleSamples { get; init; } = 12;
    public int LatencyIntervalMs { get; init; } = 200;
    public int DownChunkBytes { get; init; } = 25 * 1000 * 1000;
    public int UpChunkBytes { get; init; } = 2 * 1000 * 1000;
}
