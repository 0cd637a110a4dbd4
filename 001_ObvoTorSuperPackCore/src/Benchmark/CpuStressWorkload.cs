using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Teste de estresse da CPU: um thread por processador lógico fazendo contas em ponto
/// flutuante misturadas com XOR-shift (para o loop não ser otimizado) e reportando
/// operações por segundo a cada segundo. É medição relativa (queda do começo ao fim),
/// não um número comparável entre máquinas.
/// </summary>
public sealed class CpuStressWorkload : IStressWorkload
{
    public StressPart Part => StressPart.Cpu;

    private const int Iterations = 200_000;
    private const double OpsPerUnit = 0.0012;

    private static double Burn(double seed, ref ulong x)
    {
        // XOR-shift impede o JIT de eliminar o loop.
        double a = seed, k = 1.0000001;
        for (int i = 0; i < Iterations; i++)
        {
            a = a * k + 0.0000001;
            x ^= x << 13;
            x ^= x >> 7;
            x ^= x << 17;
            a += (x & 0xFF) * 1e-9;
        }
        return a;
    }

    public int Threads { get; init; } = Environment.ProcessorCount;

    public StressWorkloadResult Run(int seconds, Action<double> onScore, CancellationToken ct)
    {
        int n = Math.Max(1, Threads);
        var counters = new long[n];
        using var stop = new CancellationTokenSource();
        var threads = new Thread[n];
        for (int t = 0; t < n; t++)
        {
            int idx = t;
            threads[t] = new Thread(() =>
            {
                // Each thread gets a distinct nonzero xorshift seed; a zero state would stay zero.
                ulong x = 88172645463325252UL + (ulong)idx;
                double a = idx + 1;
                while (!stop.IsCancellationRequested)
                {
                    a = Burn(a, ref x);
                    // One increment per Burn call; the volatile pair lets the sampler read a
                    // recent count without locks.
                    Volatile.Write(ref counters[idx], Volatile.Read(ref counters[idx]) + 1);
                }
                GC.KeepAlive(a);
            })
            {
                // Background threads cannot keep the process alive if the Join below times out.
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "solritra-stress-cpu",
            };
            threads[t].Start();
        }

        try
        {
            var sw = Stopwatch.StartNew();
            long prev = 0;
            double prevT = 0;
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                // Returns true at cancellation, ending sampling early without waiting out the
                // second.
                if (ct.WaitHandle.WaitOne(1000)) break;
                long total = 0;
                for (int i = 0; i < n; i++) total += Volatile.Read(ref counters[i]);
                double now = sw.Elapsed.TotalSeconds;
                // The rate uses the real elapsed interval, floored at 1 ms so it never divides by
                // zero; 1000 Burn calls in 1 s give 1.2.
                onScore((total - prev) * OpsPerUnit / Math.Max(0.001, now - prevT));
                prev = total;
                prevT = now;
            }
        }
        finally
        {
            stop.Cancel();
            // Each join waits at most 2 s because a Burn call in progress must finish before its
            // thread sees the stop.
            foreach (var t in threads) t.Join(2000);
        }
        return new StressWorkloadResult();
    }
}
