/*
 * Measures memory copy bandwidth in GB/s by copying between two equal byte arrays, back and forth,
 * for about 1.5 seconds; the array size comes from the RAM clock, cancellation propagates and any
 * other failure returns null.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ObvoTor.SuperPack.Core.Benchmark
{
    public static class RamBenchmark
    {
        public static double? CopyGBs(CancellationToken ct = default)
        {
            try
            {
                LhmSensorSource.ReadRam(out _, out double mhz);
                // Per array: above 3000 MHz 256 MiB, above 1500 MHz 96 MiB, else 32 MiB, so a zero
                // reading gets 32 MiB.
                int size = (mhz > 3000 ? 256 : mhz > 1500 ? 96 : 32) * 1024 * 1024;
                var src = GC.AllocateUninitializedArray<byte>(size);
                var dst = GC.AllocateUninitializedArray<byte>(size);
                new Random(1).NextBytes(src);
                src.AsSpan().CopyTo(dst);
                var sw = Stopwatch.StartNew();
                int passes = 0;
                while (sw.Elapsed.TotalSeconds < 1.5)
                {
                    ct.ThrowIfCancellationRequested();
                    src.AsSpan().CopyTo(dst);
                    dst.AsSpan().CopyTo(src);
                    passes += 2;
                }
                // Each pass moves size bytes: 268435456 × 100 passes / 1e9 / 1.5 s ≈ 17.9 GB/s.
                return (size * (double)passes) / 1e9 / sw.Elapsed.TotalSeconds;
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }
    }
}
