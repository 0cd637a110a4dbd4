/*
 * Runs two stress workloads, one for RAM and one for disk, under the shared IStressWorkload
 * contract: Run blocks for the requested seconds, calls onScore about once a second with the
 * latest throughput, and returns a result whose Extras carry the measurements. RAM work happens on
 * dedicated background threads that a private stop token ends, while the calling thread only
 * samples progress. Disk work stays on the calling thread, writing aligned 1 MB blocks straight to
 * a temporary file. Both honour the caller's cancellation token, and the disk run always removes
 * its file.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// RAM: several threads copy a block back and forth between two buffers and compare
/// them; the score is GB per second moved and every mismatch counts as an error.
/// The block size follows the available memory reported by the hardware sensor.
/// </summary>
public sealed class RamStressWorkload : IStressWorkload
{
    public StressPart Part => StressPart.Ram;

    public StressWorkloadResult Run(int seconds, Action<double> onScore, CancellationToken ct)
    {
        LhmSensorSource.ReadRam(out _, out var availBefore);
        LhmSensorSource.ReadRam(out var used, out var avail);
        var totalMb = used + avail;
        // Half the logical processors, kept between 1 and 4: 12 processors give 6 and then 4,
        // while 1 processor gives 0 and then 1.
        var workers = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        // Each worker holds two blocks, so with 4000 MB available the block is 64 MB and 4 workers
        // hold 512 MB in total.
        var blockMb = availBefore > 6000 ? 128 : availBefore > 3000 ? 64 : availBefore > 1500 ? 32 : 16;

        var result = new StressWorkloadResult();
        result.Extras["ramTotalMb"] = totalMb;
        result.Extras["ramAvailMb"] = availBefore;

        long errors = 0;
        long bytesDone = 0;
        // This is a private token separate from ct, so the workers stop on every exit path,
        // including an exception thrown by onScore.
        using var stop = new CancellationTokenSource();
        var threads = new Thread[workers];
        for (var i = 0; i < workers; i++)
        {
            var seed = i + 1;
            threads[i] = new Thread(() =>
            {
                var blockBytes = blockMb * 1024 * 1024;
                var a = GC.AllocateUninitializedArray<byte>(blockBytes, pinned: false);
                var b = GC.AllocateUninitializedArray<byte>(blockBytes, pinned: false);
                new Random(seed).NextBytes(a);
                while (!stop.IsCancellationRequested)
                {
                    a.AsSpan().CopyTo(b); // read
                    b.AsSpan().CopyTo(a); // write back
                    if (!a.AsSpan().SequenceEqual(b)) Interlocked.Increment(ref errors);
                    // Each pass moves the block twice, once in each direction, so it counts 2 ×
                    // block bytes.
                    Interlocked.Add(ref bytesDone, 2L * blockBytes);
                }
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "solritra-stress-ram" };
            threads[i].Start();
        }

        try
        {
            var sw = Stopwatch.StartNew();
            long lastBytes = 0;
            double lastT = 0;
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                // Returns true as soon as ct is cancelled, which ends sampling early; otherwise it
                // serves as the one-second pacing wait.
                if (ct.WaitHandle.WaitOne(1000)) break;
                var b = Interlocked.Read(ref bytesDone);
                var t = sw.Elapsed.TotalSeconds;
                // Bytes moved since the last tick, in decimal GB per second: 20e9 bytes over 1.0 s
                // reports 20. The 0.001 floor prevents division by zero.
                onScore((b - lastBytes) / 1e9 / Math.Max(0.001, t - lastT));
                lastBytes = b;
                lastT = t;
            }
        }
        finally
        {
            stop.Cancel();
            // The join is bounded at 3 s per thread; the threads are background threads, so a slow
            // one cannot keep the process alive.
            foreach (var t in threads) t.Join(3000);
        }

        result.Extras["ramErrors"] = Interlocked.Read(ref errors);
        return result;
    }
}

/// <summary>
/// Disk: sequential writes into a temporary file in the test folder. To spare the
/// drive it stops after MaxBytes written, refuses to run with less than MinFreeBytes
/// free, writes unbuffered and write-through, and cycles over a region of RegionBytes
/// or 30% of the free space, whichever is smaller. The file is always deleted.
/// </summary>
public sealed class DiskStressWorkload : IStressWorkload
{
    private const FileOptions NoBuffering = (FileOptions)0x20000000; // FILE_FLAG_NO_BUFFERING
    public long MaxBytes { get; init; } = 40L << 30;
    public long RegionBytes { get; init; } = 4L << 30;
    public long MinFreeBytes { get; init; } = 8L << 30;

    public StressPart Part => StressPart.Disk;

    /// <summary>Folder for the test file; null means StorageBenchmark.DefaultDirectory().</summary>
    public string? Directory { get; init; }

    public StressWorkloadResult Run(int seconds, Action<double> onScore, CancellationToken ct)
    {
        var dir = Directory ?? StorageBenchmark.DefaultDirectory();
        var file = Path.Combine(dir, "estresse-" + Guid.NewGuid().ToString("N") + ".tmp");
        long free;
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)) ?? "C:\\");
            free = drive.AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            return new StressWorkloadResult { Ran = false, SkipReason = "Não consegui usar a pasta do teste: " + ex.Message };
        }

        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        if (free < MinFreeBytes)
            return new StressWorkloadResult
            {
                Ran = false,
                SkipReason = "Pouco espaço livre no disco do Windows (" + (free / 1073741824.0).ToString("0.#", br) +
                             " GB): o teste precisa de pelo menos " + (MinFreeBytes >> 30) + " GB livres."
            };

        // Free space of 20 GB gives 6 GB at 30%, and the smaller value, 4 GB, wins. The result is
        // rounded down to whole MB, with at least 1 MB, so every offset written % region stays a
        // multiple of the 1 MB block.
        var region = Math.Max(1 << 20, Math.Min(RegionBytes, free * 3 / 10) / (1 << 20) * (1 << 20));
        var result = new StressWorkloadResult();
        result.Extras["diskFreeGb"] = free / 1073741824.0;

        try
        {
            // Write buffer aligned to 4 KB, required by unbuffered I/O.
            const int block = 1 << 20;
            var raw = GC.AllocateUninitializedArray<byte>(block + 4096, pinned: false);
            // Bytes needed to move the start up to the next 4 KB boundary: an address ending in 16
            // mod 4096 gives 4080, and an aligned address gives 0. The extra 4096 bytes in raw
            // leave room for the full block after the skew.
            var skew = (int)((4096 - ((ulong)Marshal.UnsafeAddrOfPinnedArrayElement(raw, 0) % 4096UL)) % 4096UL);
            var buf = new Span<byte>(raw, skew, block);
            new Random(4242).NextBytes(buf);

            using var h = File.OpenHandle(file, FileMode.Create, FileAccess.Write, FileShare.None,
                              FileOptions.WriteThrough | NoBuffering);

            var sw = Stopwatch.StartNew();
            long written = 0, lastBytes = 0;
            double lastT = 0;
            int ticks = 0;
            while (sw.Elapsed.TotalSeconds < seconds && written < MaxBytes)
            {
                // Cancellation is thrown here and rethrown below instead of being turned into a
                // skip result, while finally still deletes the file.
                ct.ThrowIfCancellationRequested();
                RandomAccess.Write(h, buf, written % region);
                written += block;
                var t = sw.Elapsed.TotalSeconds;
                if (t - lastT >= 1.0)
                {
                    // The score is decimal MB per second over the last interval of one second or
                    // more, whereas the Extras use 2^30 bytes per GB.
                    onScore((written - lastBytes) / 1e6 / (t - lastT));
                    lastBytes = written;
                    lastT = t;
                    ticks++;
                }
            }
            // Shorter runs (<1 s): still report the average so the bar doesn't flicker.
            var elapsed = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            // If no interval of one second or more finished, the whole-run average is reported.
            // Otherwise a trailing partial interval of at least 0.25 s is reported too.
            if (ticks == 0 && written > 0) onScore(written / 1e6 / elapsed);
            else if (elapsed - lastT >= 0.25 && written > lastBytes) onScore((written - lastBytes) / 1e6 / (elapsed - lastT));

            result.Extras["diskWrittenGb"] = written / 1073741824.0;
            if (written >= MaxBytes)
                result.Notes.Add("O teste parou ao chegar no limite de " +
                                 (MaxBytes / 1073741824.0).ToString("0", br) + " GB escritos, para poupar o SSD.");
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new StressWorkloadResult { Ran = false, SkipReason = "Não consegui escrever no disco: " + ex.Message };
        }
        finally
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }
}
