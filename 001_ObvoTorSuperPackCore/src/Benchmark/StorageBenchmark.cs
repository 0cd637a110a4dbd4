/*
 * Benchmarks one drive through a temporary file of FileMb MiB opened unbuffered and write-through,
 * so timings reflect the device rather than the OS cache. Run writes it sequentially in 1 MiB
 * blocks, reads it back the same way, then times random 4 KiB reads. The sequential write must
 * come first, because the read phases need the file filled. The file is deleted in every exit
 * path, and Run returns null when space is short or any step fails other than cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ObvoTor.SuperPack.Core.Benchmark
{
    public sealed class StorageResult
    {
        public string Drive { get; set; } = "";
        /// <summary>
        /// Decimal megabytes per second, bytes / 1e6 / seconds.
        /// </summary>
        public double ReadMBs { get; set; }
        public double WriteMBs { get; set; }
        /// <summary>
        /// Mean random 4 KiB read time in microseconds, 0 when no read was sampled.
        /// </summary>
        public double LatencyUs { get; set; }
        public double Iops { get; set; }
    }

    public static class StorageBenchmark
    {
        public const int FileMb = 512;
        public const int BlockBytes = 1 << 20; // 1 MiB
        /// <summary>
        /// Upper bound in seconds on the random-read phase, which also stops at 200,000 samples.
        /// </summary>
        public const int RandomSeconds = 3;
        // DMA için tampon hizalı olmalı (diske okuma/yazma)

        // FileOptions.NoBuffering — .NET enum'unda yok
        private const FileOptions NoBuffering = (FileOptions)0x20000000;

        public static string DefaultDirectory() => Path.Combine(SolritraInfo.ProgramDataDir, "bench-tmp");

        /// <summary>
        /// Returns null on low space or on any error except OperationCanceledException, which is
        /// rethrown.
        /// </summary>
        public static StorageResult? Run(string? directory = null, CancellationToken ct = default)
        {
            var dir = directory ?? DefaultDirectory();
            // A fresh GUID name lets concurrent runs share a directory without colliding.
            var file = Path.Combine(dir, "disk-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Directory.CreateDirectory(dir);
                if (!EnoughSpace(dir)) return null;

                // Tampon: sabitlenmiş dizi, 4096 sınırına hizalanan bölümü kullanılır.
                var bufBytes = BlockBytes + 4096;
                var big = GC.AllocateUninitializedArray<byte>(bufBytes, pinned: false);
                // Offset of the first 4096-aligned byte in the array, 0..4095; the extra
                // 4096 bytes allocated keep a full block after it. Unbuffered I/O needs an aligned
                // buffer.
                var offset = (int)((4096L - (long)Marshal.UnsafeAddrOfPinnedArrayElement(big, 0) % 4096L) % 4096L);
                var buffer = big.AsSpan(offset, BlockBytes);
                new Random(12345).NextBytes(buffer);

                using var handle = File.OpenHandle(
                    file, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                    FileOptions.None | NoBuffering | FileOptions.WriteThrough,
                    preallocationSize: 0);

                // --- Sıralı yazma
                long total = (long)FileMb << 20;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Offsets step by BlockBytes up to total, so each 1 MiB block is written exactly
                // once.
                for (long off = 0; off < total; off += BlockBytes)
                {
                    ct.ThrowIfCancellationRequested();
                    RandomAccess.Write(handle, buffer, off);
                }
                // 536870912 bytes written in 2 s give 536.87 / 2 ≈ 268 MB/s.
                double writeMBs = (total / 1e6) / sw.Elapsed.TotalSeconds;

                // --- Sıralı okuma
                sw.Restart();
                for (long off = 0; off < total; off += BlockBytes)
                {
                    ct.ThrowIfCancellationRequested();
                    // Reads overwrite the random buffer contents, which only matters for timing.
                    RandomAccess.Read(handle, buffer, off);
                }
                double readMBs = (total / 1e6) / sw.Elapsed.TotalSeconds;

                // --- Rastgele 4K
                var scratch = buffer[..4096];
                var rnd = new Random(777);
                // 536870912 / 4096 = 131072, so offsets fall on 4 KiB boundaries from 0 to total −
                // 4096 and stay inside the file.
                long numBlocks = total / 4096;
                var times = new List<double>();
                var tickFreq = System.Diagnostics.Stopwatch.Frequency;
                var swR = System.Diagnostics.Stopwatch.StartNew();
                while (swR.Elapsed.TotalSeconds < RandomSeconds && times.Count < 200_000)
                {
                    ct.ThrowIfCancellationRequested();
                    long off = (long)(rnd.NextInt64(numBlocks)) * 4096;
                    // Only the Read call sits between the timestamps, so loop overhead is left out
                    // of the latency figure.
                    long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    RandomAccess.Read(handle, scratch, off);
                    long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                    times.Add((t1 - t0) * 1e6 / tickFreq); // us
                }

                // IOPS divides by the whole loop time, so 30000 reads in 3.0 s give 10000.
                var elapsedR = swR.Elapsed.TotalSeconds;
                return new StorageResult
                {
                    ReadMBs = readMBs,
                    WriteMBs = writeMBs,
                    LatencyUs = times.Count == 0 ? 0 : times.Average(),
                    Iops = times.Count / elapsedR,
                    Drive = Path.GetPathRoot(Path.GetFullPath(dir)) ?? "",
                };
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
            finally
            {
                // Deletion errors are swallowed so cleanup cannot replace the result or the
                // original exception.
                try { if (File.Exists(file)) File.Delete(file); }
                catch { }
            }
        }

        private static bool EnoughSpace(string dir)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(dir)) ?? "C:\\";
                // Any failure to resolve the drive or query it counts as not enough space, so Run
                // returns null.
                return new DriveInfo(root).AvailableFreeSpace > 1166016512L;
            }
            catch { return false; }
        }
    }
}
