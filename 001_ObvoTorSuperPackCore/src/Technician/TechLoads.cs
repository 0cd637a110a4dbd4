/*
 * Runs two stress loads on background threads, one for the processor and one for RAM, and each
 * counts results that differ from values known in advance. The CPU load takes a reference result
 * from the kernel while it is being built. Each worker, pinned to one logical processor, then
 * recomputes that result in a loop. It records mismatches per logical core and publishes its chunk
 * count for the FLOPS estimate. In core-cycling mode, a cycler thread rotates which worker may
 * run. The memory load allocates its share in arrays, then writes and verifies one of eight
 * patterns each pass, rebuilding the expected block from the same seed. Both loads need
 * construction, then Start, then Dispose, which cancels the shared token and joins the threads;
 * ErrorFound fires on worker threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Carga do processador.</summary>
/// <remarks>
/// Cada núcleo repete a mesma conta e compara o resultado com o valor de referência
/// calculado no arranque; um resultado diferente é contado como erro desse núcleo.
/// </remarks>
public sealed class TechCpuLoad : IDisposable
{
    private readonly TechStressOptions _o;
    private readonly Func<float> _kernel;
    private readonly double _flopsPerChunk;
    private readonly float _reference;
    /// <summary>
    /// Maps each worker index to the logical processor it pins to; in core-cycling mode there is
    /// one entry per physical core.
    /// </summary>
    private readonly int[] _logicalOf;
    /// <summary>
    /// Kernel calls completed by each worker, written only by that worker with Volatile.Write and
    /// summed by TotalFlops.
    /// </summary>
    private readonly long[] _chunks;
    /// <summary>
    /// Indexed by logical processor, not by worker, and sized in the constructor so every entry of
    /// _logicalOf is a valid index.
    /// </summary>
    private readonly int[] _errorsByLogical;
    private readonly Thread[] _threads;
    private readonly CancellationTokenSource _stop = new();
    private readonly long _startTicks = Stopwatch.GetTimestamp();
    private Thread? _cycler;
    /// <summary>
    /// Index of the one worker allowed to run in core-cycling mode; only the cycler thread advances
    /// it, and volatile makes the new value visible to polling workers.
    /// </summary>
    private volatile int _active;
    private int _totalErrors;

    /// <summary>Conjunto de instruções efectivamente usado na carga.</summary>
    public CpuInstructions Used { get; }

    public ConcurrentQueue<string> Details { get; } = new();

    /// <summary>Operações de vírgula flutuante feitas até agora, por estimativa.</summary>
    public double TotalFlops
    {
        get
        {
            // Sums the published chunk counts and scales by the kernel's per-chunk estimate; for
            // example, 4 workers at 1000 chunks each with 2e6 flops per chunk give 8e9.
            double f = 0;
            for (int i = 0; i < _chunks.Length; i++) f += Volatile.Read(ref _chunks[i]);
            return f * _flopsPerChunk;
        }
    }

    public int WorkerCount => _threads.Length;

    /// <summary>
    /// O núcleo lógico que está a trabalhar em <see cref="CpuLoadType.CoreCycling"/>; -1 nos outros modos.
    /// </summary>
    public int ActiveLogical => _o.LoadType == CpuLoadType.CoreCycling
        ? _logicalOf[Math.Clamp(_active, 0, _logicalOf.Length - 1)]
        : -1;
    public int TotalErrors => Volatile.Read(ref _totalErrors);

    /// <summary>
    /// Um erro foi encontrado.
    /// Chamado <b>de uma thread de trabalho</b>: o destino tem de ser thread-safe e não pode bloquear.
    /// </summary>
    public event Action? ErrorFound;

    /// <summary>Erros por núcleo lógico, só dos que erraram.</summary>
    public Dictionary<int, int> ErrorsByLogical()
    {
        // Returns a fresh dictionary keyed by logical index with only the nonzero counts, so it is
        // empty when nothing failed.
        var d = new Dictionary<int, int>();
        for (int i = 0; i < _errorsByLogical.Length; i++)
            if (_errorsByLogical[i] > 0) d[i] = _errorsByLogical[i];
        return d;
    }

    public TechCpuLoad(TechStressOptions o)
    {
        _o = o;
        Used = TechCpuKernels.Resolve(o.Instructions);
        (_kernel, _flopsPerChunk) = TechCpuKernels.Create(Used);

        // Referência: três cálculos, vale o que se repete.
        float r0 = _kernel();
        float r1 = _kernel();
        float r2 = _kernel();
        // Keeps r0 if it matches either later run, and otherwise takes r1: 5,7,7 gives 7, and
        // 5,7,9 also gives 7.
        _reference = r0 == r1 || r0 == r2 ? r0 : r1;

        int logical = TechCpu.Logical;
        int workers;
        if (o.LoadType == CpuLoadType.CoreCycling)
        {
            // One worker per physical core, each placed on that core's first logical processor.
            workers = TechCpu.Physical;
            _logicalOf = Enumerable.Range(0, workers).Select(TechCpu.FirstLogicalOf).ToArray();
        }
        else
        {
            // A positive Threads is capped at the logical count, and zero or less means one worker
            // per logical processor; asking for 32 on 16 logical processors gives 16.
            workers = o.Threads > 0 ? Math.Min(o.Threads, logical) : logical;
            _logicalOf = TechCpu.Spread(workers);
        }

        _chunks = new long[workers];
        // At least the logical count and never zero, widened past the largest pinned index so the
        // Interlocked.Increment in Work never goes out of range.
        _errorsByLogical = new int[Math.Max(Math.Max(logical, 1), _logicalOf.Max() + 1)];
        _threads = new Thread[workers];
    }

    public void Start()
    {
        for (int i = 0; i < _threads.Length; i++)
        {
            // Copies the loop index so each lambda captures its own worker number.
            int idx = i;
            _threads[i] = new Thread(() => Work(idx)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "solritra-tech-cpu" };
            _threads[i].Start();
        }
        if (_o.LoadType == CpuLoadType.CoreCycling)
        {
            _cycler = new Thread(() =>
            {
                // The interval is at least one second; WaitOne returns true as soon as stop is
                // signalled, ending the loop without waiting out the interval.
                int every = Math.Max(1, _o.CycleSeconds);
                while (!_stop.IsCancellationRequested)
                {
                    if (_stop.Token.WaitHandle.WaitOne(every * 1000)) break;
                    // The modulo wraps back to worker 0 after the last one.
                    _active = (_active + 1) % _threads.Length;
                }
            }) { IsBackground = true, Name = "solritra-tech-cycle" };
            _cycler.Start();
        }
    }

    private bool ShouldRun(int idx)
    {
        if (_o.LoadType == CpuLoadType.CoreCycling) return _active == idx;
        if (_o.LoadType == CpuLoadType.Variable)
        {
            // 3 s a trabalhar, 1 s quieto, em loop.
            double phase = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency % 4;
            return phase < 3;
        }
        return true;
    }

    /// <summary>Rótulo do núcleo físico deste lógico.</summary>
    public static string CoreLabel(int logical) => TechCpu.CoreLabel(logical);

    private void Work(int idx)
    {
        int logical = _logicalOf[idx];
        TechCpu.Pin(logical);
        long done = 0;

        while (!_stop.IsCancellationRequested)
        {
            // Idle workers poll every 10 ms instead of spinning, so paused or inactive cores stay
            // quiet.
            if (!ShouldRun(idx)) { Thread.Sleep(10); continue; }

            float got = _kernel();

            // Falha injectada: o resultado avança um ULP.
            if (_o.InjectCpuFault?.Invoke(logical, done) ?? false)
                got = MathF.BitIncrement(got);
            // Incremented after the injection hook, so the hook receives the zero-based number of
            // the current call.
            done++;

            // Exact float comparison, so a difference of one bit counts as an error.
            if (got != _reference)
            {
                Interlocked.Increment(ref _errorsByLogical[logical]);
                int n = Interlocked.Increment(ref _totalErrors);
                // Only the first 20 errors across all workers get a text line; the counters keep
                // growing past that.
                if (n <= 20)
                    Details.Enqueue($"Processador, núcleo {CoreLabel(logical)}: a conta deu {got.ToString("R", System.Globalization.CultureInfo.InvariantCulture)} " +
                                    $"em vez de {_reference.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}.");
                // Exceptions from subscribers are swallowed so a failing handler cannot end the
                // worker thread.
                try { ErrorFound?.Invoke(); } catch { }
            }

            // Publishing after every call lets TotalFlops read progress without locks.
            Volatile.Write(ref _chunks[idx], done);
        }
    }

    public void Dispose()
    {
        // Cancelling first lets every loop exit; the joins are bounded at 3 s per worker and 1 s
        // for the cycler before the token is disposed.
        try { _stop.Cancel(); } catch { }
        foreach (var t in _threads) { try { t?.Join(3000); } catch { } }
        try { _cycler?.Join(1000); } catch { }
        _stop.Dispose();
    }
}

// =============================================================================
// MEMÓRIA
// =============================================================================

/// <summary>
/// Stress da memória RAM: escreve padrões conhecidos e volta a lê-los, passagem a passagem;
/// o que diverge do esperado é erro.
/// </summary>
public sealed partial class TechMemoryLoad : IDisposable
{
    /// <summary>
    /// 128K ulongs make a 1 MiB block, and 8M ulongs make a 64 MiB array.
    /// </summary>
    public const int BlockWords = 128 * 1024;               // 1 MiB por bloco
    public const int ArrayWords = 8 * 1024 * 1024;          // 64 MB expostos ao GC.
    public const int PatternCount = 8;                       // 0,ff,aa,55,índice,!índice,aleatório,bit
    private const ulong Golden = 0x9E3779B97F4A7C15UL;

    private readonly TechStressOptions _o;
    private readonly int _threads;
    private readonly long _perThreadMb;
    private readonly Thread[] _workers;
    private readonly CancellationTokenSource _stop = new();
    private long _bytes, _words, _bits, _allocatedMb;
    private int _passes, _failedAlloc, _errorEvents;

    public ConcurrentQueue<string> Details { get; } = new();
    public long PlannedMb { get; }
    public int WorkerCount => _threads;
    public long WordsWithError => Interlocked.Read(ref _words);
    public long BitsWithError => Interlocked.Read(ref _bits);
    public long AllocatedMb => Interlocked.Read(ref _allocatedMb);
    public int Passes => Volatile.Read(ref _passes);
    public bool AllocationFailed => Volatile.Read(ref _failedAlloc) > 0;
    public long BytesDone => Interlocked.Read(ref _bytes);

    /// <summary>
    /// Um erro de memória foi encontrado.
    /// Chamado <b>de uma thread de trabalho</b>: o destino tem de ser thread-safe e não pode bloquear.
    /// </summary>
    public event Action? ErrorFound;

    /// <summary>
    /// Quanto ocupar, em MB: a percentagem do disponível ou os MB pedidos, sem passar do
    /// disponível menos uma margem, e nunca menos de 64.
    /// </summary>
    public static long Plan(TechStressOptions o, double usedMb, double availMb)
    {
        // Percent mode, 50% with 16000 MB available, wants 8000; the margin is max(1024,
        // 24000*0.05=1200), so the cap is 14800 and the result is 8000, never below 64 even if the
        // cap goes negative.
        double want = o.MemoryInPercent ? availMb * Math.Clamp(o.MemoryAmount, 1d, 100d) / 100.0 : o.MemoryAmount;
        double safe = availMb - Math.Max(1024, (usedMb + availMb) * 0.05);
        return (long)Math.Max(64, Math.Min(want, Math.Max(64, safe)));
    }

    public static int AutoThreads() => Math.Clamp(TechCpu.Logical / 2, 2, 16);

    public TechMemoryLoad(TechStressOptions o, double usedMb, double availMb)
    {
        _o = o;
        // An explicit thread count is capped at 64; otherwise half the logical processors are
        // used, clamped to 2..16.
        _threads = o.Threads > 0 ? Math.Min(o.Threads, 64) : AutoThreads();
        PlannedMb = Plan(o, usedMb, availMb);
        // 8000 MB over 8 threads gives 1000 MB each; the 8 MB floor can push the total above
        // PlannedMb.
        _perThreadMb = Math.Max(8, PlannedMb / _threads);
        _workers = new Thread[_threads];
    }

    public void Start()
    {
        for (int i = 0; i < _threads; i++)
        {
            int idx = i;
            _workers[i] = new Thread(() => Work(idx)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "solritra-tech-mem" };
            _workers[i].Start();
        }
    }

    /// <summary>
    /// Preenche um bloco consoante o padrão. Todos conhecidos antes da escrita — que é o ponto.
    /// </summary>
    private static void Fill(Span<ulong> dst, int pattern, long baseIndex, ref ulong rng)
    {
        // Patterns 0 to 3 are constant fills. Patterns 4 and 5 derive from the absolute word index
        // across the worker's arrays, so a word that lands in the wrong place differs. Pattern 6
        // carries rng state from block to block. Any other value walks one set bit by index modulo
        // 64.
        switch (pattern)
        {
            case 0: dst.Fill(0UL); break;
            case 1: dst.Fill(ulong.MaxValue); break;
            case 2: dst.Fill(0xAAAAAAAAAAAAAAAAU); break;
            case 3: dst.Fill(0x5555555555555555U); break;
            case 4:
                for (int i = 0; i < dst.Length; i++) dst[i] = ((ulong)baseIndex + (ulong)i) * Golden;
                break;
            case 5:
                for (int i = 0; i < dst.Length; i++) dst[i] = ~(((ulong)baseIndex + (ulong)i) * Golden);
                break;
            case 6:
                ulong r = rng;
                for (int i = 0; i < dst.Length; i++)
                {
                    // xorshift64*
                    r ^= r >> 12; r ^= r << 25; r ^= r >> 27;
                    dst[i] = r * 0x2545F4914F6CDD1DUL;
                }
                // Writing the state back makes the next block continue the sequence, so
                // verification must replay the blocks in the same order from the same seed.
                rng = r;
                break;
            default:
                for (int i = 0; i < dst.Length; i++) dst[i] = 1UL << (int)((baseIndex + i) & 63);
                break;
        }
    }

    private void Work(int idx)
    {
        var blocks = new List<ulong[]>();
        try
        {
            // Converts MB to 8-byte words: 1000 MB is 131,072,000 words, which becomes 15 full
            // arrays plus one of 5,242,880 words.
            long remaining = _perThreadMb * 1048576 / 8;
            while (remaining > 0 && !_stop.IsCancellationRequested)
            {
                int n = (int)Math.Min(ArrayWords, remaining);
                // Sem zerar: o padrão é escrito por cima logo a seguir.
                blocks.Add(GC.AllocateUninitializedArray<ulong>(n, pinned: false));
                remaining -= n;
                Interlocked.Add(ref _allocatedMb, (long)n * 8 / 1048576);
            }
        }
        catch (OutOfMemoryException) { Interlocked.Increment(ref _failedAlloc); }
        if (blocks.Count == 0)
        {
            Interlocked.Increment(ref _failedAlloc);
            return;
        }

        // Scratch buffer reused to hold the expected values of each block during verification.
        var pattern = new ulong[BlockWords];
        int pass = 0;
        while (!_stop.IsCancellationRequested)
        {
            int p = pass % PatternCount;
            // The pattern rotates each pass, and the seed changes with both pass and worker so the
            // random pattern differs every time.
            ulong seed = (ulong)(pass + 1) * Golden + (ulong)(idx + 1) * 0x1234567UL;

            // --- ESCRITA
            long baseIndex = 0;
            ulong rng = seed;
            foreach (var arr in blocks)
            {
                for (int off = 0; off < arr.Length; off += BlockWords)
                {
                    // This break leaves only the block loop; the check after the array loop ends
                    // the pass.
                    if (_stop.IsCancellationRequested) break;
                    int n = Math.Min(BlockWords, arr.Length - off);
                    Fill(arr.AsSpan(off, n), p, baseIndex, ref rng);
                    baseIndex += n;
                    Interlocked.Add(ref _bytes, (long)n * 8);
                }
            }
            if (_stop.IsCancellationRequested) break;

            // On worker 0's third pass, a single bit is flipped after writing so that verification
            // must catch it.
            if (_o.InjectMemoryFault && idx == 0 && pass == 2 && blocks[0].Length > 4097)
                blocks[0][4096] ^= 1UL << 17;   // um só bit invertido

            // --- VERIFICAÇÃO
            baseIndex = 0; rng = seed;
            // Running MB offset of the current array within this worker's allocation, used with
            // the in-array offset to place a reported mismatch.
            long mbBase = 0;
            foreach (var arr in blocks)
            {
                for (int off = 0; off < arr.Length && !_stop.IsCancellationRequested; off += BlockWords)
                {
                    int n = Math.Min(BlockWords, arr.Length - off);
                    var exp = pattern.AsSpan(0, n);
                    Fill(exp, p, baseIndex, ref rng);
                    var got = arr.AsSpan(off, n);
                    if (!got.SequenceEqual(exp))
                        Report(idx, p, got, exp, mbBase + off * 8L / 1048576);
                    baseIndex += n;
                    Interlocked.Add(ref _bytes, (long)n * 8);
                }
                mbBase += arr.Length * 8L / 1048576;
            }

            pass++;
            // Passes reflects worker 0 alone.
            if (idx == 0) Volatile.Write(ref _passes, pass);
        }

        blocks.Clear();
    }

    public void Dispose()
    {
        try { _stop.Cancel(); } catch { }
        // Cancels, then waits up to 5 s for each worker before disposing the token.
        foreach (var t in _workers) { try { t?.Join(5000); } catch { } }
        _stop.Dispose();
    }
}
