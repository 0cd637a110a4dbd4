using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Blob = Vortice.Direct3D.Blob;

namespace ObvoTor.SuperPack.Core.Benchmark
{
    /// <summary>
    /// Benchmark de FPS por cena: renderiza um ray marching (SDF com dobras dependentes do tempo) numa textura, copia para a
    /// janela do app e mede o tempo de cada quadro. A cada <see cref="VerifyEveryFrames"/> quadros roda uma verificação de
    /// integridade bit a bit numa textura de 256×256 feita só para isso (hash inteiro iterado 48 vezes por pixel, calculado
    /// na GPU e comparado com o mesmo cálculo feito na CPU).
    /// </summary>
    public sealed class SceneBenchmark : IDisposable
    {
        public const int DefaultWidth = 1920;
        public const int DefaultHeight = 1080;
        public const int VerifySize = 256;
        public const int VerifyRounds = 48;      // rodadas do hash por pixel — as mesmas do shader de verificação
        public const int VerifyEveryFrames = 20; // a cada 20 quadros (~3x por segundo numa placa de 60 fps) — barato, mas não zero
        public const double WarmupSeconds = 2.5; // esquenta GPU/janela antes de começar a contar (clocks, primeiro quadro é sempre o mais lento)

        private const string SceneHlsl = @"
cbuffer C : register(b0) { float time; uint seed; float2 res; uint samples; uint3 pad; };
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VSMain(uint id : SV_VertexID)
{
    VSOut o;
    float2 uv = float2((id << 1) & 2, id & 2);
    o.pos = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
    o.uv = uv;
    return o;
}
float2x2 rot(float a) { float c = cos(a), s = sin(a); return float2x2(c, -s, s, c); }
float map(float3 p)
{
    p.xy = mul(rot(time * 0.30), p.xy);
    p.xz = mul(rot(time * 0.17), p.xz);
    float d = 1e9;
    float3 q = p;
    [unroll] for (int i = 0; i < 12; i++)
    {
        q = abs(q) - float3(0.62, 0.50, 0.42);
        q.xy = mul(rot(0.55 + 0.12 * sin(time * 0.5)), q.xy);
        q.xz = mul(rot(0.40), q.xz);
        d = min(d, length(q) - 0.26 / (1.0 + i * 0.45));
        d = min(d, length(max(abs(q) - float3(0.46, 0.05, 0.05), 0.0)));
    }
    return d;
}
float3 normalAt(float3 p)
{
    float2 e = float2(0.0015, 0);
    return normalize(float3(map(p + e.xyy) - map(p - e.xyy), map(p + e.yxy) - map(p - e.yxy), map(p + e.yyx) - map(p - e.yyx)));
}
float3 Shade(float2 uv)
{
    float2 p = (uv * 2.0 - 1.0) * float2(res.x / res.y, 1.0);
    float3 ro = float3(0, 0, -3.2), rd = normalize(float3(p, 1.6));
    float t = 0; float hit = 0; float steps = 0;
    [loop] for (int k = 0; k < 220; k++)
    {
        float d = map(ro + rd * t);
        if (d < 0.0008) { hit = 1; break; }
        t += d; steps += 1;
        if (t > 9.0) break;
    }
    float3 col = float3(0.02, 0.03, 0.05) + float3(0.04, 0.06, 0.09) * (1.0 - uv.y);
    if (hit > 0.5)
    {
        float3 pos = ro + rd * t;
        float3 n = normalAt(pos);
        float3 ld = normalize(float3(0.6, 0.8, -0.5));
        float diff = saturate(dot(n, ld));
        float sh = 1.0; float st = 0.02;
        [loop] for (int s = 0; s < 64; s++) { float d = map(pos + n * 0.003 + ld * st); sh = min(sh, 8.0 * d / st); st += clamp(d, 0.01, 0.3); if (sh < 0.01 || st > 4.0) break; }
        float ao = 1.0; [unroll] for (int a = 1; a <= 6; a++) { float h = 0.04 * a; ao -= (h - map(pos + n * h)) * (0.6 / a); }
        float3 baseCol = 0.5 + 0.5 * cos(6.2831 * (float3(0.0, 0.33, 0.67) + pos.z * 0.12 + time * 0.05));
        col = baseCol * (0.12 + 0.88 * diff * saturate(sh)) * saturate(ao) + pow(saturate(dot(reflect(-ld, n), -rd)), 24.0) * 0.4;
    }
    col += (steps / 220.0) * float3(0.10, 0.08, 0.14);   // brilho suave nas bordas
    return pow(saturate(col), 1.0 / 2.2);
}
float4 PSMain(VSOut i) : SV_Target
{
    float2 px = 0.25 / res;   // Média: duas amostras por pixel (suaviza as bordas e dobra o trabalho); Leve: uma; Pesada: quatro
    float3 acc;
    if (samples <= 1u) acc = Shade(i.uv);
    else if (samples == 2u) acc = 0.5 * (Shade(i.uv + px) + Shade(i.uv - px));
    else acc = 0.25 * (Shade(i.uv + px) + Shade(i.uv - px) + Shade(i.uv + float2(px.x, -px.y)) + Shade(i.uv + float2(-px.x, px.y)));
    return float4(acc, 1);
}
Texture2D Scene : register(t0);
SamplerState Samp : register(s0);
float4 PSBlit(VSOut i) : SV_Target { return Scene.Sample(Samp, i.uv); }
uint Hash(uint x) { x ^= x >> 16; x *= 0x7feb352dU; x ^= x >> 15; x *= 0x846ca68bU; x ^= x >> 16; return x; }
uint PSVerify(VSOut i) : SV_Target
{
    uint2 p = uint2(i.pos.xy);
    uint h = (p.x * 73856093u) ^ (p.y * 19349663u) ^ seed;
    [loop] for (uint r = 0; r < 48u; r++) h = Hash(h + r);
    return h;
}";

        /// <summary>
        /// Mirrors the HLSL cbuffer C field for field: time, seed, res.x, res.y, samples, then
        /// three pad uints, 32 bytes in all. Reordering or dropping a field shifts every value the
        /// shaders read, and the three pad fields keep the buffer size a multiple of 16 bytes as
        /// constant buffers require.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 16)]
        private struct Constants
        {
            public float Time;
            public uint Seed;
            public float ResX;
            public float ResY;
            /// <summary>
            /// Filled from the weight option, and the pixel shader averages one Shade call when
            /// this is 1 or less, two when it is 2 and four otherwise, so a weight of 3 costs the
            /// same as 4.
            /// </summary>
            public uint Samples;
            public uint Pad1;
            public uint Pad2;
            public uint Pad3;
        }

        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _ctx;
        private readonly IDXGISwapChain1 _swap;
        private readonly ID3D11RenderTargetView _backRtv;
        private readonly ID3D11Texture2D _sceneTex;
        private readonly ID3D11Texture2D _verifyTex;
        private readonly ID3D11Texture2D _verifyStaging;
        private readonly ID3D11RenderTargetView _sceneRtv;
        private readonly ID3D11RenderTargetView _verifyRtv;
        private readonly ID3D11ShaderResourceView _sceneSrv;
        private readonly ID3D11VertexShader _vs;
        private readonly ID3D11PixelShader _psScene;
        private readonly ID3D11PixelShader _psBlit;
        private readonly ID3D11PixelShader _psVerify;
        private readonly ID3D11Buffer _cb;
        private readonly ID3D11Buffer _syncSrc, _syncStaging;
        private readonly ID3D11SamplerState _sampler;
        private readonly int _winW, _winH;
        private readonly SceneOptions _opt;

        public int Width => _opt.Width;
        public int Height => _opt.Height;
        public SceneOptions Options => _opt;
        public string AdapterName { get; }

        public SceneBenchmark(nint hwnd, int windowWidth, int windowHeight, SceneOptions? options = null)
        {
            _opt = options ?? SceneOptions.Default;
            _winW = Math.Max(16, windowWidth);
            _winH = Math.Max(16, windowHeight);

            // Escolhe a placa com mais VRAM dedicada, ignorando o renderizador de software — a janela e a cena ficam na mesma placa.
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            IDXGIAdapter1? best = null;
            ulong bestVram = 0;
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                var desc = adapter.Description1;
                if ((desc.Flags & AdapterFlags.Software) != 0) { adapter.Dispose(); continue; }
                // The comparison is strict, so an adapter with equal dedicated memory replaces the
                // earlier one: on a tie the last one enumerated wins. Every adapter that is passed
                // over is disposed here, and the previous best is disposed below.
                if (desc.DedicatedVideoMemory < bestVram) { adapter.Dispose(); continue; }
                best?.Dispose();
                best = adapter;
                bestVram = desc.DedicatedVideoMemory;
            }
            if (best is null) throw new InvalidOperationException("Nenhuma placa de vídeo com Direct3D 11 foi encontrada.");
            // The adapter description is a fixed-size buffer, so trailing NUL characters and
            // spaces are trimmed before the name is shown or saved.
            AdapterName = best.Description1.Description.Trim('\0', ' ');
            using (best)
            {
                // The adapter is passed explicitly, so the driver type must be Unknown, since the
                // API rejects an adapter paired with the hardware type. Only feature level 11_0 is
                // requested, to match the vs_5_0 and ps_5_0 profiles below.
                D3D11.D3D11CreateDevice(best, Vortice.Direct3D.DriverType.Unknown, DeviceCreationFlags.None, new[] { FeatureLevel.Level_11_0 }, out _device!, out _ctx!).CheckError();
            }

            var sd = new SwapChainDescription1
            {
                Width = (uint)_winW,
                Height = (uint)_winH,
                Format = Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore,
                Flags = SwapChainFlags.None,
            };
            // The swap chain comes from the same factory that enumerated the adapter, so the
            // window and the scene stay on one card.
            _swap = factory.CreateSwapChainForHwnd(_device, hwnd, sd, null, null);

            using (var backBuffer = _swap.GetBuffer<ID3D11Texture2D>(0))
                _backRtv = _device.CreateRenderTargetView(backBuffer)!;

            // Textura que guarda a cena antes de copiar para a janela (a cena é renderizada uma vez por quadro na resolução
            // escolhida e esticada para o tamanho da janela).
            var texDesc = new Texture2DDescription
            {
                Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            };
            _sceneTex = _device.CreateTexture2D(texDesc)!;
            _sceneRtv = _device.CreateRenderTargetView(_sceneTex)!;
            _sceneSrv = _device.CreateShaderResourceView(_sceneTex)!;

            // Verificação de integridade: textura de 256×256 com um inteiro de 32 bits por pixel, e a cópia para leitura na CPU.
            var vFormat = Format.R32_UInt;
            var vDesc = new Texture2DDescription
            {
                Width = VerifySize, Height = VerifySize, MipLevels = 1, ArraySize = 1,
                Format = vFormat, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
            };
            _verifyTex = _device.CreateTexture2D(vDesc)!;
            _verifyRtv = _device.CreateRenderTargetView(_verifyTex)!;
            var stagingDesc = new Texture2DDescription
            {
                Width = VerifySize, Height = VerifySize, MipLevels = 1, ArraySize = 1,
                Format = vFormat, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
            };
            _verifyStaging = _device.CreateTexture2D(stagingDesc)!;

            _vs = _device.CreateVertexShader(CompileBytes("VSMain", "vs_5_0"))!;
            _psScene = _device.CreatePixelShader(CompileBytes("PSMain", "ps_5_0"))!;
            _psBlit = _device.CreatePixelShader(CompileBytes("PSBlit", "ps_5_0"))!;
            _psVerify = _device.CreatePixelShader(CompileBytes("PSVerify", "ps_5_0"))!;

            // The size comes from Marshal.SizeOf of Constants, which is 32 bytes, a multiple of 16
            // as constant buffers require.
            _cb = _device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<Constants>(), BindFlags.ConstantBuffer, ResourceUsage.Default))!;
            _sampler = _device.CreateSamplerState(SamplerDescription.LinearClamp)!;

            // Par de buffers de 16 bytes que só serve para esperar a GPU terminar o quadro (cópia + Map de leitura).
            _syncSrc = _device.CreateBuffer(new BufferDescription(16, BindFlags.ShaderResource, ResourceUsage.Default))!;
            _syncStaging = _device.CreateBuffer(new BufferDescription(16, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read))!;
        }

        /// <summary>
        /// This must stay identical to Hash and PSVerify in the HLSL: the same two multipliers, the
        /// same shifts, the same position mix and VerifyRounds equal to the 48u written into the
        /// shader. Any drift makes every pixel count as bad. Both sides wrap on overflow, since
        /// uint arithmetic is unchecked by default.
        /// </summary>
        public static uint ExpectedHash(uint x, uint y, uint seedBits)
        {
            uint Hash(uint v) { v ^= v >> 16; v *= 0x7feb352d; v ^= v >> 15; v *= 0x846ca68b; v ^= v >> 16; return v; }
            uint h = (x * 73856093u) ^ (y * 19349663u) ^ seedBits;
            for (uint r = 0; r < VerifyRounds; r++) h = Hash(h + r);
            return h;
        }

        private static byte[] CompileBytes(string entry, string profile)
        {
            // One HLSL string holds all four entry points, so a syntax error anywhere in it fails
            // every shader. The return code is ignored, and a null code blob is what counts as
            // failure.
            var r = Compiler.Compile(SceneHlsl, entry, "cena.hlsl", profile, out Blob? code, out Blob? errors);
            if (code is null) throw new InvalidOperationException($"Shader {entry}: {errors?.AsString() ?? "erro"}");
            using (code)
            {
                return code.AsBytes().ToArray();
            }
        }

        private void Draw(ID3D11RenderTargetView target, int w, int h, ID3D11PixelShader ps, Constants c, bool useScene)
        {
            _ctx.UpdateSubresource(c, _cb);
            _ctx.OMSetRenderTargets(target);
            // The viewport is set on every draw because the scene texture, the window and the
            // verify texture all differ in size.
            _ctx.RSSetViewport(0, 0, w, h);
            // Three vertices with no vertex buffer: VSMain builds a single oversized triangle from
            // SV_VertexID that covers the whole target.
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _ctx.VSSetShader(_vs);
            _ctx.PSSetShader(ps);
            _ctx.PSSetConstantBuffer(0, _cb);
            _ctx.VSSetConstantBuffer(0, _cb);
            if (useScene) { _ctx.PSSetShaderResource(0, _sceneSrv); _ctx.PSSetSampler(0, _sampler); }
            _ctx.Draw(3, 0);
            // The scene texture is unbound after the blit because the next frame binds it again as
            // a render target. While it is still bound as a shader input, the runtime would clear
            // that binding and complain.
            if (useScene) _ctx.PSSetShaderResource(0, null);   // desenha sem ler o que acabou de escrever na mesma etapa
        }

        /// <summary>Espera a GPU terminar os comandos já enviados: copia um buffer pequeno para a cópia de leitura e mapeia —
        /// o Map de leitura só volta quando a cópia (e tudo o que veio antes dela) terminou.</summary>
        private void WaitForGpu()
        {
            // The copy is queued after all earlier work, so the Map below blocks until the frame
            // has really finished. Because of this, the Stopwatch in Run measures GPU time and not
            // just the time taken to submit commands.
            _ctx.CopySubresourceRegion(_syncStaging, 0, 0, 0, 0, _syncSrc, 0, new Box(0, 0, 0, 16, 1, 1));
            _ctx.Map(_syncStaging, 0, MapMode.Read, MapFlags.None);
            _ctx.Unmap(_syncStaging, 0);
        }

        public void RenderFrame(double seconds, bool present = true)
        {
            // Seed stays 0 here because PSMain never reads it; only PSVerify uses it.
            var c = new Constants { Time = (float)seconds, Seed = 0, ResX = Width, ResY = Height, Samples = (uint)_opt.Weight };
            Draw(_sceneRtv, Width, Height, _psScene, c, false);
            Draw(_backRtv, _winW, _winH, _psBlit, c, true);
            // A sync interval of 0 means vsync does not cap the measured FPS.
            if (present) _swap.Present(0, PresentFlags.None);
            WaitForGpu();
        }

        /// <summary>Verificação de integridade: renderiza a textura de 256×256 inteira, copia de volta e compara pixel a pixel
        /// contra o hash que o próprio código calcula — o hash é um inteiro de 32 bits, então a comparação é exata
        /// (sem folga de arredondamento de floating point, bit a bit: ou é, ou não é). Devolve quantos pixels divergiram.</summary>
        public int VerifyOnce(uint seedBits)
        {
            // ResX and ResY are filled in but unused here, because PSVerify takes its coordinates
            // straight from SV_Position.
            var c = new Constants { Time = 0, Seed = seedBits, ResX = VerifySize, ResY = VerifySize };
            Draw(_verifyRtv, VerifySize, VerifySize, _psVerify, c, false);
            _ctx.CopyResource(_verifyStaging, _verifyTex);
            var mapped = _ctx.Map(_verifyStaging, 0, MapMode.Read, MapFlags.None);
            int bad = 0;
            try
            {
                for (int y = 0; y < VerifySize; y++)
                {
                    // Each row starts at RowPitch, which can be larger than 256×4 bytes because of
                    // driver padding, so offsets must go through it rather than through x + y*256.
                    nint row = mapped.DataPointer + y * (int)mapped.RowPitch;
                    for (int x = 0; x < VerifySize; x++)
                    {
                        uint got = (uint)Marshal.ReadInt32(row + x * 4);
                        uint exp = ExpectedHash((uint)x, (uint)y, seedBits);
                        if (got != exp) bad++;
                    }
                }
            }
            finally { _ctx.Unmap(_verifyStaging, 0); }
            return bad;
        }

        /// <summary>Roda a cena por <paramref name="seconds"/> segundos medindo o tempo de cada quadro (Stopwatch) e rodando a
        /// verificação a cada <see cref="VerifyEveryFrames"/> quadros — depois de um aquecimento de <see cref="WarmupSeconds"/>
        /// segundos que não entra na conta (clocks e primeiro quadro frio pesam nos 0,1% baixos se contados desde o começo).</summary>
        public SceneResult Run(int seconds, CancellationToken ct, Action<double, int>? progress = null)
        {
            // The capacity assumes about 200 fps. The lists still grow past that, and seconds must
            // not be negative or the constructor throws.
            var frameTimes = new List<double>(seconds * 200);
            var frameStarts = new List<double>(seconds * 200);
            int artifacts = 0, verifyRounds = 0;
            bool error = false;

            try
            {
                var warmupSw = Stopwatch.StartNew();
                while (warmupSw.Elapsed.TotalSeconds < WarmupSeconds)
                {
                    ct.ThrowIfCancellationRequested();
                    RenderFrame(warmupSw.Elapsed.TotalSeconds, present: true);
                }

                var sw = Stopwatch.StartNew();
                int frame = 0;
                double lastLogSec = 0; int frameCount = 0;
                while (sw.Elapsed.TotalSeconds < seconds)
                {
                    ct.ThrowIfCancellationRequested();
                    double t = sw.Elapsed.TotalSeconds;
                    RenderFrame(t, present: true);
                    // dt is in milliseconds and covers only RenderFrame, including its GPU wait.
                    // The verification work that follows is kept out of the frame time.
                    double dt = (sw.Elapsed.TotalSeconds - t) * 1000;

                    // Frame 0 is always verified, so a run with at least one frame has
                    // verifyRounds ≥ 1.
                    if (frame % VerifyEveryFrames == 0)
                    {
                        verifyRounds++;
                        // The seed is spread out by the golden-ratio constant, and the
                        // multiplication wraps in unchecked int. For example, frame 0 gives seed
                        // 12345.
                        uint seedBits = (uint)(frame * unchecked((int)0x9e3779b1) + 12345);
                        int bad = VerifyOnce(seedBits);
                        // This counts verification rounds that had any mismatch, not mismatched
                        // pixels.
                        if (bad > 0) artifacts++;
                    }

                    double now = sw.Elapsed.TotalSeconds;
                    frameTimes.Add(dt);
                    frameStarts.Add(t);
                    frame++;
                    frameCount++;
                    if (now - lastLogSec >= 0.5)
                    {
                        double fps = frameCount / (now - lastLogSec);
                        lastLogSec = now; frameCount = 0;
                        // For example, with seconds=30 and now=12.7 the value is 30−12=18.
                        // Truncation rounds the remaining time up.
                        int remaining = Math.Max(0, seconds - (int)now);
                        progress?.Invoke(fps, remaining);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (SharpGen.Runtime.SharpGenException) { error = true; }
            catch (Exception) { error = true; }

            var res = SceneResult.Compute(frameTimes, frameStarts, seconds, artifacts, verifyRounds, error);
            res.Adapter = AdapterName;
            res.Resolution = _opt.ResolutionText;
            res.Weight = _opt.WeightLabel;
            return res;
        }

        public void Dispose()
        {
            // The order is children first and the device last. Each Dispose is isolated so that
            // one failure does not leak the rest.
            foreach (var d in new IDisposable?[] { _syncStaging, _syncSrc, _sampler, _cb, _psVerify, _psBlit, _psScene, _vs, _verifyStaging, _verifyRtv, _verifyTex, _sceneSrv, _sceneRtv, _sceneTex, _backRtv, _swap, _ctx, _device })
            {
                try { d?.Dispose(); } catch { }
            }
        }
    }
}
