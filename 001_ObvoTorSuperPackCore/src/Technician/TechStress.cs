using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace ObvoTor.SuperPack.Core.Technician
{
    /// <summary>O que o teste de estresse vai fazer.</summary>
    public sealed class TechStressOptions
    {
        /// <summary>Só CPU, só memória, ou os dois ao mesmo tempo (cada teste no seu núcleo).</summary>
        public TechStressKind Kind { get; set; }
        /// <summary>Quantos testes de cada tipo (0 = todos).</summary>
        public int Threads { get; set; }
        /// <summary>Quais instruções o processador executa.</summary>
        public CpuInstructions Instructions { get; set; }
        /// <summary>Um processador de cada vez, ou todos juntos.</summary>
        public CpuLoadType LoadType { get; set; }
        /// <summary>Quanto tempo (segundos). 0 = até mandar parar.</summary>
        public int DurationSeconds { get; set; } = 600;
        /// <summary>Tempo de puxar e soltar (segundos). Só no modo "low to high".</summary>
        public int CycleSeconds { get; set; } = 10;

        /// <summary>Quanto de memória: percentual da livre ou MB.</summary>
        public double MemoryAmount { get; set; } = 80;
        /// <summary>
        /// When false, MemoryAmount is read as MB instead of a percentage.
        /// </summary>
        public bool MemoryInPercent { get; set; } = true;

        public bool UsesCpu => Kind == TechStressKind.Cpu || Kind == TechStressKind.CpuMemory;
        public bool UsesMemory => Kind == TechStressKind.Memory || Kind == TechStressKind.CpuMemory;

        /// <summary>Parar sozinho se um erro aparecer na conta (igual ao OCCT).</summary>
        public bool StopOnError { get; set; } = true;
        /// <summary>Parar se a CPU esquentar de mais (°C). 0 = sem limite.</summary>
        public double TempLimit { get; set; } = 95;

        /// <summary>Cobaia para simular um erro de CPU (manual, igual ao FaultInjector dos testes de RAM). Nunca em produção.</summary>
        public Func<int, long, bool>? InjectCpuFault { get; set; }
        public bool InjectMemoryFault { get; set; }
    }

    /// <summary>
    /// Topologia do processador: núcleos reais (+ Hyper-Threading) lidos pelo CpuTopologyReader.
    /// Cai para uma topologia simples a partir do .NET se a leitura falhar.
    /// </summary>
    public static class TechCpu
    {
        // Mesma leitura do core dos jogos (Games/CpuTopology.cs).
        private static ObvoTor.SuperPack.Core.Games.CpuTopology? _topology;

        /// <summary>Processadores lógicos (HT/SMT contam em dobro)</summary>
        public static int Logical => Environment.ProcessorCount;

        public static ObvoTor.SuperPack.Core.Games.CpuTopology Topology
        {
            // Read once and cached; the setter lets a topology be supplied from outside.
            get => _topology ??= Read();
            set => _topology = value;
        }

        private static ObvoTor.SuperPack.Core.Games.CpuTopology Read()
        {
            try
            {
                var t = ObvoTor.SuperPack.Core.Games.CpuTopologyReader.Read();
                // A result with no cores counts as failed and falls back to the simple topology.
                if (t.Cores.Count > 0) return t;
            }
            catch { }
            // Fallback built from Environment.ProcessorCount with hasSmt set to false.
            return ObvoTor.SuperPack.Core.Games.CpuTopology.Simple(Logical, hasSmt: false);
        }

        /// <summary>Núcleos físicos</summary>
        public static int Physical => Math.Max(1, Topology.Cores.Count);

        /// <summary>Primeiro lógico de um núcleo físico — onde o teste roda nele.</summary>
        public static int FirstLogicalOf(int core)
        {
            var cores = Topology.Cores;
            // The index is clamped, so an out-of-range core maps to the first or last core; an
            // empty core list would throw here.
            return cores[Math.Clamp(core, 0, cores.Count - 1)][0];
        }

        /// <summary>
        /// Escolhe n processadores, primeiro um por núcleo físico (igual ao OCCT) e depois
        /// os irmãos de Hyper-Threading; se n passar do total, recomeça a lista.
        /// </summary>
        public static int[] Spread(int n)
        {
            var order = new System.Collections.Generic.List<int>();
            // Each core contributes its first logical processor, then second siblings, and so on,
            // up to index 3.
            foreach (var c in Topology.Cores) order.Add(c[0]);          // 1º lógico de cada núcleo
            for (int side = 1; side < 4; side++)                       // depois as irmãs (se houver)
                order.AddRange(Topology.Cores.Where(c => c.Length > side).Select(c => c[side]));
            // When there are no cores, the list becomes 0..Logical-1 in plain order.
            if (order.Count == 0) order = System.Linq.Enumerable.Range(0, Logical).ToList();
            // The list wraps around, e.g. with 4 processors n=6 gives order[0..3], order[0],
            // order[1].
            return System.Linq.Enumerable.Range(0, n).Select(i => order[i % order.Count]).ToArray();
        }

        /// <summary>"0" / "0b" (irmão de Hyper-Threading) — só para rotular na lista.</summary>
        public static string CoreLabel(int logical)
        {
            var cores = Topology.Cores;
            for (int i = 0; i < cores.Count; i++)
            {
                int k = Array.IndexOf(cores[i], logical);
                // Sibling processors get a "b" suffix whatever their position, so a third sibling
                // is also shown as "b".
                if (k >= 0) return i.ToString(System.Globalization.CultureInfo.InvariantCulture) + (k == 0 ? "" : "b");
            }
            // A processor not found in the topology is shown by its own number.
            return logical.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        [DllImport("kernel32.dll")] private static extern nint GetCurrentThread();
        [DllImport("kernel32.dll")] private static extern nuint SetThreadAffinityMask(nint thread, nuint mask);

        /// <summary>Prende a thread atual no processador lógico (só os 64 primeiros).</summary>
        public static void Pin(int logical)
        {
            // A single mask fits only 64 processors; others are left unpinned without an error.
            if (logical < 0 || logical >= 64) return;
            // The shift is done in long so that processors 32-63 still get a correct bit.
            try { SetThreadAffinityMask(GetCurrentThread(), (nuint)(1L << logical)); }
            catch { }
        }
    }

    /// <summary>
    /// Kernels de ponto flutuante do teste de estresse de CPU — operações FMA encadeadas
    /// (r = r*b + c) com várias cadeias independentes, para manter todas as unidades
    /// vetoriais ocupadas. É trabalho constante para a CPU esquentar e o resultado
    /// não ser otimizado fora (o acumulador vai no retorno).
    /// </summary>
    public static class TechCpuKernels
    {
        /// <summary>
        /// Eight independent chains let new multiply-adds start before earlier ones finish.
        /// </summary>
        private const int Chains = 8;          // cadeias independentes = latência da FMA escondida
        /// <summary>
        /// Each step multiplies by almost 1, so 12 million steps grow a value only by a factor of
        /// about e^1.2 ≈ 3.3, far below float overflow.
        /// </summary>
        private const float B = 1.0000001f;    // B ≈ 1: as cadeias crescem devagar, sem overflow
        private const float C = 0.0000001f;

        /// <summary>Instrução suportada neste processador (e no sistema).</summary>
        public static bool Supports(CpuInstructions i) => i switch
        {
            CpuInstructions.Auto or CpuInstructions.Scalar => true,
            CpuInstructions.Sse => Vector128.IsHardwareAccelerated,
            CpuInstructions.Avx2 => Vector256.IsHardwareAccelerated,
            CpuInstructions.Avx512 => Vector512.IsHardwareAccelerated && Avx512F.IsSupported,
            _ => false
        };

        /// <summary>O melhor suportado, em ordem decrescente (então o automático é o mais pesado possível).</summary>
        public static CpuInstructions Resolve(CpuInstructions i)
        {
            if (i != CpuInstructions.Auto)
                return Supports(i) ? i : Resolve(CpuInstructions.Auto);
            if (Supports(CpuInstructions.Avx512)) return CpuInstructions.Avx512;
            if (Supports(CpuInstructions.Avx2)) return CpuInstructions.Avx2;
            if (Supports(CpuInstructions.Sse)) return CpuInstructions.Sse;
            return CpuInstructions.Scalar;
        }

        public static string Label(CpuInstructions i) => i switch
        {
            CpuInstructions.Auto => "Automático",
            CpuInstructions.Scalar => "Padrão",
            CpuInstructions.Sse => "SSE",
            CpuInstructions.Avx2 => "AVX2",
            _ => "AVX-512"
        };

        /// <summary>Kernel + operações por chamada (para a velocidade/GFLOPS aproximada).</summary>
        public static (Func<float> Run, double OpsPerCall) Create(CpuInstructions kind) => Resolve(kind) switch
        {
            CpuInstructions.Avx512 => (() => Avx512Run(12000000), 12000000.0 * Chains * 16 * 2),
            CpuInstructions.Avx2 => (() => Avx2Run(12000000), 12000000.0 * Chains * 8 * 2),
            CpuInstructions.Sse => (() => SseRun(8000000), 8000000.0 * Chains * 4 * 2),
            _ => (() => ScalarRun(8000000), 8000000.0 * Chains * 1 * 2)
        };

        // ---------------- Kernels escalares (qualquer CPU) ----------------

        private static float ScalarRun(int iters)
        {
            var a0 = 1.0f; var a1 = 1.1f; var a2 = 1.2f; var a3 = 1.3f;
            var a4 = 1.4f; var a5 = 1.5f; var a6 = 1.6f; var a7 = 1.7f;
            for (int i = 0; i < iters; i++)
            {
                a0 = a0 * B + C; a1 = a1 * B + C; a2 = a2 * B + C; a3 = a3 * B + C;
                a4 = a4 * B + C; a5 = a5 * B + C; a6 = a6 * B + C; a7 = a7 * B + C;
            }
            // Every chain goes into the return value, so the compiler can't remove the loop as
            // dead code.
            return a0 + a1 + (a2 + a3) + (a4 + a5 + (a6 + a7));
        }

        // ---------------- SSE — Vector128 ----------------

        private static float SseRun(int iters)
        {
            var b = Vector128.Create(B);
            var c = Vector128.Create(C);
            var a0 = Vector128.Create(1.0f, 1.01f, 1.02f, 1.03f);
            var a1 = Vector128.Create(1.1f, 1.11f, 1.12f, 1.13f);
            var a2 = Vector128.Create(1.2f, 1.21f, 1.22f, 1.23f);
            var a3 = Vector128.Create(1.3f, 1.31f, 1.32f, 1.33f);
            var a4 = Vector128.Create(1.4f, 1.41f, 1.42f, 1.43f);
            var a5 = Vector128.Create(1.5f, 1.51f, 1.52f, 1.53f);
            var a6 = Vector128.Create(1.6f, 1.61f, 1.62f, 1.63f);
            var a7 = Vector128.Create(1.7f, 1.71f, 1.72f, 1.73f);
            for (int i = 0; i < iters; i++)
            {
                a0 = a0 * b + c; a1 = a1 * b + c; a2 = a2 * b + c; a3 = a3 * b + c;
                a4 = a4 * b + c; a5 = a5 * b + c; a6 = a6 * b + c; a7 = a7 * b + c;
            }
            return Vector128.Sum(a0 + a1 + (a2 + a3) + (a4 + a5 + (a6 + a7)));
        }

        // ---------------- AVX2 — Vector256 (+FMA se tiver) ----------------

        private static float Avx2Run(int iters)
        {
            var b = Vector256.Create(B);
            var c = Vector256.Create(C);
            var a0 = Seed256(1.0f);
            var a1 = Seed256(1.1f);
            var a2 = Seed256(1.2f);
            var a3 = Seed256(1.3f);
            var a4 = Seed256(1.4f);
            var a5 = Seed256(1.5f);
            var a6 = Seed256(1.6f);
            var a7 = Seed256(1.7f);
            // Without FMA, the loop uses a separate multiply and add, which still counts as 2
            // operations each step.
            if (Fma.IsSupported)
            {
                for (int i = 0; i < iters; i++)
                {
                    a0 = Fma.MultiplyAdd(a0, b, c); a1 = Fma.MultiplyAdd(a1, b, c);
                    a2 = Fma.MultiplyAdd(a2, b, c); a3 = Fma.MultiplyAdd(a3, b, c);
                    a4 = Fma.MultiplyAdd(a4, b, c); a5 = Fma.MultiplyAdd(a5, b, c);
                    a6 = Fma.MultiplyAdd(a6, b, c); a7 = Fma.MultiplyAdd(a7, b, c);
                }
            }
            else
            {
                for (int i = 0; i < iters; i++)
                {
                    a0 = a0 * b + c; a1 = a1 * b + c; a2 = a2 * b + c; a3 = a3 * b + c;
                    a4 = a4 * b + c; a5 = a5 * b + c; a6 = a6 * b + c; a7 = a7 * b + c;
                }
            }
            return Vector256.Sum(a0 + a1 + (a2 + a3) + (a4 + a5 + (a6 + a7)));
        }

        // ---------------- AVX-512 — Vector512 + FMA ----------------

        private static float Avx512Run(int iters)
        {
            var b = Vector512.Create(B);
            var c = Vector512.Create(C);
            var a0 = Seed512(1.0f);
            var a1 = Seed512(1.1f);
            var a2 = Seed512(1.2f);
            var a3 = Seed512(1.3f);
            var a4 = Seed512(1.4f);
            var a5 = Seed512(1.5f);
            var a6 = Seed512(1.6f);
            var a7 = Seed512(1.7f);
            for (int i = 0; i < iters; i++)
            {
                a0 = Avx512F.FusedMultiplyAdd(a0, b, c); a1 = Avx512F.FusedMultiplyAdd(a1, b, c);
                a2 = Avx512F.FusedMultiplyAdd(a2, b, c); a3 = Avx512F.FusedMultiplyAdd(a3, b, c);
                a4 = Avx512F.FusedMultiplyAdd(a4, b, c); a5 = Avx512F.FusedMultiplyAdd(a5, b, c);
                a6 = Avx512F.FusedMultiplyAdd(a6, b, c); a7 = Avx512F.FusedMultiplyAdd(a7, b, c);
            }
            return Vector512.Sum(a0 + a1 + (a2 + a3) + (a4 + a5 + (a6 + a7)));
        }

        private static Vector256<float> Seed256(float s) =>
            Vector256.Create(s, s + 0.01f, s + 0.02f, s + 0.03f, s + 0.04f, s + 0.05f, s + 0.06f, s + 0.07f);

        private static Vector512<float> Seed512(float s) =>
            Vector512.Create(Seed256(s), Seed256(s + 0.08f));
    }
}
