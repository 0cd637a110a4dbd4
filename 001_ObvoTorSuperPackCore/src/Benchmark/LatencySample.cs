/*
 * Declares one sample's latency readings in milliseconds, where any reading may be absent.
 */
namespace ObvoTor.SuperPack.Core.Benchmark;

public readonly record struct LatencySample(
    double? DisplayMs,
    double? ClickMs,
    double? InputMs,
    double? CpuBusyMs = null,
    double? GpuBusyMs = null,
    double? PcMs = null,
    double? RenderMs = null
);
