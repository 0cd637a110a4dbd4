using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Stress e benchmark de GPU em compute shader — caminho exclusivo da PLACA DE VÍDEO. Compila HLSL com D3DCompiler e roda direto na GPU via D3D11: uma matemática (ALU/FMA) que estressa os multiprocessadores com poucos acessos à memória, e uma leitura+escrita de buffer que satura o barramento de memória/VRAM. A CPU só lê de volta 16 bytes do resultado por lote, para a carga nunca travar na transferência.
/// </summary>
public static class GpuBenchmark
{
    /// <summary>
    /// Each thread runs 2048 iterations of 6 mad operations, counted as 12 FLOP per iteration in
    /// AluOpsPerLoop. The result is written to Out so the compiler cannot drop the loop as dead
    /// code.
    /// </summary>
    private const string AluShader = @"
RWStructuredBuffer<float> Out : register(u0);
[numthreads(256,1,1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    float a = id.x * 0.0001f + 1.0f, b = 0.5f, c = 1.5f;
    [loop] for (int i = 0; i < 2048; i++)
    {
        a = mad(a, 0.999f, b); b = mad(b, 0.998f, c); c = mad(c, 0.997f, a * 0.001f);
        a = mad(a, 0.999f, b); b = mad(b, 0.998f, c); c = mad(c, 0.997f, a * 0.001f);
    }
    Out[id.x] = a + b + c;
}";

    /// <summary>
    /// The row stride 4096*256 matches one row of the Dispatch(4096, groupsY, 1) grid, so every
    /// thread gets a distinct float4. The buffers need exactly elements = 1024*1024*groupsY
    /// entries.
    /// </summary>
    private const string MemShader = @"
StructuredBuffer<float4> In : register(t0);
RWStructuredBuffer<float4> Out : register(u0);
[numthreads(256,1,1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    uint i = id.y * (4096u * 256u) + id.x;
    Out[i] = In[i] * 1.0001f;
}";

    // Grade fixa para as baterias: 4096 grupos de 256 threads por linha. Cada dispatch de ALU soma 25,77 GFLOP.
    private const int AluGroups = 4096;
    /// <summary>
    /// AluLoops must equal the loop count in AluShader, or the GFLOPS figure will be wrong. Per
    /// dispatch: 2048 * 12 * 256 threads * 4096 groups = 25,769,803,776 FLOP, about 25.77 GFLOP.
    /// </summary>
    private const int AluLoops = 2048;
    private const int AluOpsPerLoop = 12;
    private const double SecondsPerTest = 1.4;
    /// <summary>
    /// Shifted by 20 this gives a byte size: 128 &lt;&lt; 20 = 134,217,728 bytes, which is
    /// 8,388,608 float4 elements per block.
    /// </summary>
    private const uint VramChunkMb = 128;

    /// <summary>Roda as duas cargas de GPU e devolve o nome da placa e as taxas. <c>null</c> se nenhuma GPU Direct3D 11 estiver disponível.</summary>
    public static GpuResult? Run(CancellationToken ct = default)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            IDXGIAdapter1? best = null;
            ulong bestVram = 0;
            string name;
            // Enumeration stops at the first index that fails, which is how DXGI signals the end
            // of the adapter list.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                var d = adapter.Description1;
                if ((d.Flags & AdapterFlags.Software) != 0) { adapter.Dispose(); continue; }
                // With ">=", a later adapter wins a tie. Every adapter that is not kept is
                // disposed here, so only `best` remains alive.
                if (d.DedicatedVideoMemory >= bestVram)
                {
                    best?.Dispose();
                    best = adapter;
                    bestVram = d.DedicatedVideoMemory;
                }
                else adapter.Dispose();
            }
            if (best is null) return null;
            name = best.Description1.Description.Trim('\0', ' ');
            using (best)
            {
                // Feature level 11_0: exigido pelos shaders cs_5_0. Sem depuração nem vídeo — contexto imediato puro.
                D3D11.D3D11CreateDevice(best, DriverType.Unknown, DeviceCreationFlags.None,
                    new[] { FeatureLevel.Level_11_0 }, out var device, out var ctx).CheckError();
                using (device)
                using (ctx)
                {
                    double gflops = RunAlu(device, ctx, ct);
                    // 3UL << 30 is 3 GiB. Above that, 16 rows means 16M float4 = 256 MiB per
                    // buffer, 512 MiB for in plus out. Otherwise 4 rows means 64 MiB per buffer.
                    double mem = RunMemory(device, ctx, groupsY: bestVram >= 3UL << 30 ? 16u : 4u, ct);
                    return new GpuResult { Name = name, Gflops = gflops, MemoryGBs = mem };
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; } // driver sem suporte: sem resultado de GPU.
    }

    private static ID3D11ComputeShader Compile(ID3D11Device device, string source)
    {
        // cs_5_0 requires feature level 11_0, which is the only level requested when the device is
        // created.
        Vortice.D3DCompiler.Compiler.Compile(source, "CSMain", "bench.hlsl", "cs_5_0", out var blob, out var err);
        if (blob is null) throw new InvalidOperationException(err?.AsString() ?? "shader");
        using (blob) return device.CreateComputeShader(blob.AsBytes());
    }

    /// <summary>
    /// Copia 16 bytes do buffer de saída para o staging e espera o mapeamento. Como o contexto imediato executa na ordem, esse mapeamento só completa depois dos dispatches já enfileirados — funciona como um fence.
    /// </summary>
    private static void Sync(ID3D11DeviceContext ctx, ID3D11Buffer staging, ID3D11Buffer source)
    {
        // Only 16 bytes are copied, so the readback cost stays negligible next to the workload
        // being measured.
        ctx.CopySubresourceRegion(staging, 0, 0, 0, 0, source, 0, new Box(0, 0, 0, 16, 1, 1));
        // Map with Read blocks until the copy, and every dispatch queued before it, has finished.
        // Unmap follows at once because the data itself is never read.
        ctx.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        ctx.Unmap(staging, 0);
    }

    /// <summary>Calibra quantos dispatches cabem em ~80 ms, repete lotes pelo tempo pedido sincronizando a cada lote e devolve os segundos de clock de parede, com o total de dispatches em <paramref name="runs"/>.</summary>
    private static double Timed(Action dispatch, Action sync, double seconds, CancellationToken ct, out int runs)
    {
        // The first pass absorbs one-off costs such as shader and driver setup, so they stay out
        // of the calibration.
        dispatch(); sync(); // aquecimento
        var cal = Stopwatch.StartNew();
        dispatch(); sync();
        // The 1e-4 s floor keeps a near-zero measurement from producing an enormous batch; the
        // Clamp still caps it at 16.
        double each = Math.Max(cal.Elapsed.TotalSeconds, 1e-4);
        // Example: 10 ms per dispatch gives a batch of 8, and 200 ms per dispatch gives 1. A
        // duration of zero or less skips the loop, leaving runs = 0 and a rate of 0.
        int batch = (int)Math.Clamp(0.08 / each, 1, 16); // ~80 ms de GPU por dreno
        var sw = Stopwatch.StartNew();
        runs = 0;
        // The check happens only between batches, so the real time can run up to one batch past
        // `seconds`. That is why the measured time is returned instead of `seconds`.
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i < batch; i++) dispatch();
            sync();
            runs += batch;
        }
        return sw.Elapsed.TotalSeconds;
    }

    private static double RunAlu(ID3D11Device device, ID3D11DeviceContext ctx, CancellationToken ct)
    {
        using var shader = Compile(device, AluShader);
        using var buf = device.CreateBuffer(new BufferDescription(4 * 1024 * 1024,
            BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 4));
        using var staging = device.CreateBuffer(new BufferDescription(16,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        using var uav = device.CreateUnorderedAccessView(buf, new UnorderedAccessViewDescription
        {
            Format = Format.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
            Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = 1024 * 1024 }
        });
        ctx.CSSetShader(shader);
        ctx.CSSetUnorderedAccessView(0, uav);
        // The UAV stays bound on the context after this returns; Run creates a fresh device for
        // each call.
        double seconds = Timed(() => ctx.Dispatch(AluGroups, 1, 1), () => Sync(ctx, staging, buf), SecondsPerTest, ct, out int runs);
        double flopsPerThread = (double)AluLoops * AluOpsPerLoop;
        // Uses the same per-dispatch FLOP count described at AluLoops, multiplied by runs and
        // divided by wall-clock seconds.
        return flopsPerThread * 256 * AluGroups * runs / seconds / 1e9;
    }

    private static double RunMemory(ID3D11Device device, ID3D11DeviceContext ctx, uint groupsY, CancellationToken ct)
    {
        long elements = 1024L * 1024 * groupsY; // 4096 grupos x 256 threads por linha de grupos -> cada thread lê e escreve um float4
        using var shader = Compile(device, MemShader);
        // The uint cast holds while elements * 16 fits in 32 bits; with 16 rows it is 268,435,456
        // bytes.
        using var inBuf = device.CreateBuffer(new BufferDescription((uint)(elements * 16),
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 16));
        using var outBuf = device.CreateBuffer(new BufferDescription((uint)(elements * 16),
            BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 16));
        using var staging = device.CreateBuffer(new BufferDescription(16,
            BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        using var srv = device.CreateShaderResourceView(inBuf, new ShaderResourceViewDescription
        {
            Format = Format.Unknown, ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)elements }
        });
        using var uav = device.CreateUnorderedAccessView(outBuf, new UnorderedAccessViewDescription
        {
            Format = Format.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
            Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (uint)elements }
        });
        ctx.CSSetShader(shader);
        ctx.CSSetShaderResource(0, srv);
        ctx.CSSetUnorderedAccessView(0, uav);
        double seconds = Timed(() => ctx.Dispatch(AluGroups, groupsY, 1), () => Sync(ctx, staging, outBuf), SecondsPerTest, ct, out int runs);
        // Each element is read once and written once, 16 bytes each. With 16 rows that is
        // 536,870,912 bytes per dispatch.
        return elements * 16.0 * 2 * runs / seconds / 1e9; // ler + escrever
    }

    // ------------------------------------------------------------- VRAM

    /// <summary>Memória dedicada da placa escolhida, em MB (0 se não houver placa). O valor fica em cache.</summary>
    public static double TotalDedicatedMb()
    {
        // -1 means "not computed yet". A failure stores 0, which is also cached, so it is never
        // retried.
        if (_totalVramMb >= 0) return _totalVramMb;
        try
        {
            var adapter = PickAdapter(out ulong vram);
            // 1048576 is bytes per MiB, so 8 GiB of dedicated memory gives 8192.
            _totalVramMb = adapter is null ? 0 : vram / 1048576.0;
            adapter?.Dispose();
        }
        catch { _totalVramMb = 0; }
        return _totalVramMb;
    }
    private static double _totalVramMb = -1;

    /// <summary>O adaptador de hardware com mais memória dedicada; adaptadores de software ficam de fora.</summary>
    private static IDXGIAdapter1? PickAdapter(out ulong vram)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? best = null;
        vram = 0;
        for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
        {
            var d = a.Description1;
            if ((d.Flags & AdapterFlags.Software) != 0) { a.Dispose(); continue; }
            // Same selection rule as in Run: ties go to the later adapter, and the caller owns and
            // must dispose the adapter it gets back.
            if (d.DedicatedVideoMemory >= vram) { best?.Dispose(); best = a; vram = d.DedicatedVideoMemory; }
            else a.Dispose();
        }
        return best;
    }

    /// <summary>Repete o dispatch em lotes calibrados pelo tempo pedido e informa a taxa (<paramref name="giga"/> por dispatch, por segundo) a cada segundo.</summary>
    private static void Rate(Action dispatch, Action sync, double giga, int seconds, Action<double> onRate, CancellationToken ct)
    {
        dispatch(); sync(); // aquecimento
        var cal = Stopwatch.StartNew();
        dispatch(); sync();
        double each = Math.Max(cal.Elapsed.TotalSeconds, 1e-4);
        // Calibration works as in Timed: one warm-up, then one measured dispatch that sets a batch
        // of 1 to 16.
        int batch = (int)Math.Clamp(0.08 / each, 1, 16); // ~80 ms de GPU por drenada: sync barato e o medidor estável
        var sw = Stopwatch.StartNew();
        var win = Stopwatch.StartNew();
        int inWin = 0;
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i < batch; i++) dispatch();
            sync();
            inWin += batch;
            // A rate is reported only once a full second of batches has passed. A final partial
            // window, or a run shorter than one second, reports nothing.
            if (win.Elapsed.TotalSeconds >= 1.0)
            {
                // `giga` is the amount per dispatch, so inWin dispatches over the window's elapsed
                // time gives the rate per second.
                onRate(giga * inWin / win.Elapsed.TotalSeconds);
                inWin = 0;
                win.Restart();
            }
        }
    }

    /// <summary>Só a bateria de ALU pela duração pedida, reportando o GFLOPS a cada segundo. Devolve o nome da placa, ou <c>null</c> sem GPU.</summary>
    public static string? RunSustained(int seconds, Action<double> onGflops, CancellationToken ct = default)
    {
        IDXGIAdapter1? adapter;
        // Only adapter enumeration is guarded. A failure creating the device or compiling the
        // shader propagates to the caller.
        try { adapter = PickAdapter(out _); } catch { return null; }
        if (adapter is null) return null;
        string name = adapter.Description1.Description.Trim('\0', ' ');
        using (adapter)
        {
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None,
                new[] { FeatureLevel.Level_11_0 }, out var device, out var ctx).CheckError();
            using (device)
            using (ctx)
            {
                using var shader = Compile(device, AluShader);
                using var buf = device.CreateBuffer(new BufferDescription(4 * 1024 * 1024,
                    BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 4));
                using var staging = device.CreateBuffer(new BufferDescription(16,
                    BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                using var uav = device.CreateUnorderedAccessView(buf, new UnorderedAccessViewDescription
                {
                    Format = Format.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = 1024 * 1024 }
                });
                ctx.CSSetShader(shader);
                ctx.CSSetUnorderedAccessView(0, uav);
                // This is the same 25.77 GFLOP per dispatch used by RunAlu.
                double flopsEach = (double)AluLoops * AluOpsPerLoop * 256 * AluGroups;
                Rate(() => ctx.Dispatch(AluGroups, 1, 1), () => Sync(ctx, staging, buf), flopsEach / 1e9, seconds, onGflops, ct);
            }
        }
        return name;
    }

    /// <summary>
    /// Reserva a maior parte da VRAM livre em blocos de 128 MB e, com ela ocupada, mede a banda de memória pela duração pedida, reportando GB/s a cada segundo.
    /// Registra em <paramref name="result"/> o total da placa, o uso atual e o quanto foi reservado. Devolve o nome da placa, ou <c>null</c> sem GPU.
    /// </summary>
    public static string? RunVramTest(int seconds, Action<double> onGBs, StressWorkloadResult result, CancellationToken ct = default)
    {
        IDXGIAdapter1? adapter;
        ulong vram;
        try { adapter = PickAdapter(out vram); }
        catch { return null; }
        if (adapter is null) return null;
        string name = adapter.Description1.Description.Trim('\0', ' ');
        double totalMb = vram / 1048576.0;
        double budgetMb = 0, otherMb = 0;
        try
        {
            // Budget and usage come only from IDXGIAdapter3. Without it both stay 0 and the 80%
            // fallback is used.
            using var a3 = adapter.QueryInterface<IDXGIAdapter3>();
            // Orçamento e uso atual da memória local informados pelo driver.
            var mem = a3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
            budgetMb = mem.Budget / 1048576.0;
            otherMb = mem.CurrentUsage / 1048576.0;
        }
        catch { /* driver sem Adapter3: cai no chute de 80% do total abaixo */ }
        result.Extras["vramTotalMb"] = totalMb;
        result.Extras["vramOthersMb"] = otherMb;
        // Livre para o teste = orçamento menos o uso atual; sem orçamento, 80% do total.
        double free = budgetMb > 0 ? Math.Max(0, budgetMb - otherMb) : totalMb * 0.8;
        // Alvo: 85% do livre, no máximo 75% do total e no mínimo 256 MB.
        double targetMb = Math.Max(256, Math.Min(totalMb * 0.75, free * 0.85));

        using (adapter)
        {
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None,
                new[] { FeatureLevel.Level_11_0 }, out var device, out var ctx).CheckError();
            using (device)
            using (ctx)
            {
                var buffers = new List<ID3D11Buffer>();
                var uavs = new List<ID3D11UnorderedAccessView>();
                try
                {
                    // Reserva primeiro, teste depois: no bloco que o driver recusar, o laço para e vale o que foi reservado.
                    double allocMb = 0;
                    // Blocks are whole 128 MB units, so the total can pass the target by up to one
                    // block. With a 5100 MB target the loop stops at 5120.
                    while (allocMb < targetMb)
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // Each block is created and added before the next one, so the finally
                            // block can release whatever got reserved, even if the loop exits
                            // partway.
                            var b = device.CreateBuffer(new BufferDescription(VramChunkMb << 20,
                                BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None,
                                ResourceOptionFlags.BufferStructured, 16));
                            var u = device.CreateUnorderedAccessView(b, new UnorderedAccessViewDescription
                            {
                                Format = Format.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
                                Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (VramChunkMb << 20) / 16 }
                            });
                            buffers.Add(b);
                            uavs.Add(u);
                            // Clearing has the GPU write every block, so the reservation is
                            // actually touched rather than only created.
                            ctx.ClearUnorderedAccessView(u, new Int4(7, 7, 7, 7));
                            allocMb += VramChunkMb;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch
                        {
                            // Any failure while creating a block or its view ends the reservation,
                            // and the measured total covers only the blocks added so far.
                            result.Notes.Add("A placa recusou reservar mais memória depois de " + allocMb.ToString("0") + " MB.");
                            break;
                        }
                    }
                    // Espera a GPU terminar de preencher os blocos reservados.
                    if (buffers.Count > 0)
                    {
                        using var sync = device.CreateBuffer(new BufferDescription(16, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                        // The in-order context means that waiting on the last block's copy also
                        // waits for every earlier clear.
                        Sync(ctx, sync, buffers[^1]);
                    }
                    result.Extras["vramAllocatedMb"] = allocMb;

                    // Banda: cada dispatch (4096 x 8 grupos de 256 threads) lê e escreve um float4 por thread.
                    long elements = 1024L * 1024 * 8; // 128 MiB de saída + 128 MiB de leitura
                    using var shader = Compile(device, MemShader);
                    using var inBuf = device.CreateBuffer(new BufferDescription((uint)(elements * 16),
                        BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 16));
                    using var outBuf = device.CreateBuffer(new BufferDescription((uint)(elements * 16),
                        BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 16));
                    using var stg = device.CreateBuffer(new BufferDescription(16,
                        BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                    using var srv = device.CreateShaderResourceView(inBuf, new ShaderResourceViewDescription
                    {
                        Format = Format.Unknown, ViewDimension = ShaderResourceViewDimension.Buffer,
                        Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)elements }
                    });
                    using var srvOut = device.CreateUnorderedAccessView(outBuf, new UnorderedAccessViewDescription
                    {
                        Format = Format.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
                        Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (uint)elements }
                    });
                    ctx.CSSetShader(shader);
                    ctx.CSSetShaderResource(0, srv);
                    ctx.CSSetUnorderedAccessView(0, srvOut);
                    // Per dispatch: 8M elements * 16 bytes * 2 = 268,435,456 bytes, about 0.268
                    // GB.
                    Rate(() => ctx.Dispatch(AluGroups, 8, 1), () => Sync(ctx, stg, outBuf), elements * 16.0 * 2 / 1e9, seconds, onGBs, ct);
                }
                finally
                {
                    // The views are released before the buffers they reference.
                    foreach (var u in uavs) u.Dispose();
                    foreach (var b in buffers) b.Dispose();
                }
            }
        }
        return name;
    }
}
