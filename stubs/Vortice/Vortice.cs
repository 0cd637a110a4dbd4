// Stand-in for the Vortice Direct3D 11 / DXGI / D3DCompiler / Mathematics bindings and SharpGen.Runtime: only the members
// SuperPack calls. It is a small software renderer on the CPU: one adapter, textures and buffers in memory, a
// full-screen triangle rasterised with the pixel shaders of the 3D test scene carried out in C# (PSMain draws the scene
// background, PSBlit scales the scene into the window, PSVerify the integer hash), and Present copying the frame to the
// window (and noting it for the PresentMon stand-in, stubs/bin/PresentMon.exe). Compute shaders (cs_5_0) are not
// run: compiling them fails, as on a card without compute.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace SharpGen.Runtime
{
    public readonly struct Result
    {
        public Result(int code) => Code = code;
        public int Code { get; }
        public bool Success => Code >= 0;
        public static readonly Result Ok = new(0);
        public void CheckError() { if (!Success) throw new SharpGenException(this); }
    }

    public class SharpGenException : Exception
    {
        public SharpGenException(Result r) : base($"HRESULT 0x{r.Code:X8}") => Result = r;
        public Result Result { get; }
    }

    public abstract class ComObject : IDisposable
    {
        public virtual void Dispose() { }
    }
}

namespace Vortice.Mathematics
{
    public readonly struct Box
    {
        public Box(int left, int top, int front, int right, int bottom, int back) { Left = left; Right = right; }
        public int Left { get; }
        public int Right { get; }
    }

    public readonly struct Int4
    {
        public Int4(int x, int y, int z, int w) { X = x; Y = y; Z = z; W = w; }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int W { get; }
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown }
    public enum FeatureLevel { Level_11_0 = 0xb000 }
    public enum PrimitiveTopology { TriangleList = 4 }

    public sealed class Blob : ComObject
    {
        private readonly byte[] _bytes;
        public Blob(byte[] bytes) => _bytes = bytes;
        public byte[] AsBytes() => _bytes;
        public string AsString() => Encoding.UTF8.GetString(_bytes);
    }
}

namespace Vortice.D3DCompiler
{
    public static class Compiler
    {
        /// <summary>"Compiles" an entry point: the blob names the entry, which the software renderer carries out.</summary>
        public static Result Compile(string source, string entryPoint, string sourceName, string profile, out Blob? code, out Blob? errors)
        {
            code = errors = null;
            string? error = !profile.StartsWith("vs_") && !profile.StartsWith("ps_") ? $"{sourceName}: perfil {profile} sem suporte no renderizador por software."
                : !source.Contains(" " + entryPoint + "(") ? $"{sourceName}: ponto de entrada {entryPoint} não encontrado."
                : null;
            if (error != null) { errors = new Blob(Encoding.UTF8.GetBytes(error)); return new Result(unchecked((int)0x80004005)); }
            code = new Blob(Encoding.UTF8.GetBytes(entryPoint));
            return Result.Ok;
        }
    }
}

namespace Vortice.DXGI
{
    [Flags] public enum AdapterFlags { None = 0, Software = 2 }
    public enum MemorySegmentGroup { Local }
    public enum Format { Unknown = 0, R8G8B8A8_UNorm = 28, R32_UInt = 42, B8G8R8A8_UNorm = 87 }
    public enum Usage { RenderTargetOutput = 0x20 }
    public enum Scaling { Stretch }
    public enum SwapEffect { FlipDiscard = 4 }
    public enum AlphaMode { Ignore = 3 }
    [Flags] public enum SwapChainFlags { None = 0 }
    [Flags] public enum PresentFlags { None = 0 }

    public readonly struct SampleDescription
    {
        public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
        public uint Count { get; }
        public uint Quality { get; }
    }

    public struct SwapChainDescription1
    {
        public uint Width, Height, BufferCount;
        public Format Format;
        public bool Stereo;
        public SampleDescription SampleDescription;
        public Usage BufferUsage;
        public Scaling Scaling;
        public SwapEffect SwapEffect;
        public AlphaMode AlphaMode;
        public SwapChainFlags Flags;
    }

    public struct AdapterDescription1
    {
        public string Description;
        public AdapterFlags Flags;
        public ulong DedicatedVideoMemory;
    }

    public struct QueryVideoMemoryInfo
    {
        public ulong Budget, CurrentUsage;
    }

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1, new() => new();
    }

    public class IDXGIFactory1 : ComObject
    {
        /// <summary>One adapter: the software renderer of this stand-in.</summary>
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = index == 0 ? new IDXGIAdapter1() : null!;
            return index == 0 ? Result.Ok : new Result(unchecked((int)0x887A0002)); // DXGI_ERROR_NOT_FOUND
        }
    }

    public class IDXGIFactory2 : IDXGIFactory1
    {
        public IDXGISwapChain1 CreateSwapChainForHwnd(ID3D11Device device, nint hwnd, SwapChainDescription1 desc, object? fullscreen, object? restrictToOutput) =>
            new(hwnd, desc);
    }

    public class IDXGIAdapter : ComObject { }

    public class IDXGIAdapter1 : IDXGIAdapter
    {
        // Not flagged Software: the scene only runs on an adapter that is not the Windows software renderer.
        public AdapterDescription1 Description1 => new() { Description = "Renderizador por software (substituto do Direct3D 11)", Flags = AdapterFlags.None };
        public T QueryInterface<T>() where T : ComObject => throw new SharpGenException(new Result(unchecked((int)0x80004002))); // E_NOINTERFACE
    }

    public class IDXGIAdapter3 : IDXGIAdapter1
    {
        public QueryVideoMemoryInfo QueryVideoMemoryInfo(uint node, MemorySegmentGroup group) => default;
    }

    public sealed class IDXGISwapChain1 : ComObject
    {
        private readonly nint _hwnd;
        private readonly ID3D11Texture2D _back;
        private bool _noWindow;

        internal IDXGISwapChain1(nint hwnd, SwapChainDescription1 d)
        {
            _hwnd = hwnd;
            _back = new ID3D11Texture2D(new Texture2DDescription { Width = d.Width, Height = d.Height, Format = d.Format });
        }

        public T GetBuffer<T>(uint index) where T : ID3D11Texture2D => (T)_back;

        /// <summary>Where presents are noted ("exe,pid,seconds") while the PresentMon stand-in has the file open.</summary>
        private static string PresentLog => Environment.GetEnvironmentVariable("SUPERPACK_PRESENT_LOG")
                                             ?? Path.Combine(Path.GetTempPath(), "superpack-presents.csv");
        private static readonly string Me = Process.GetCurrentProcess().ProcessName + ".exe," + Process.GetCurrentProcess().Id + ",";

        /// <summary>Shows the back buffer in the window.</summary>
        public Result Present(uint syncInterval, PresentFlags flags)
        {
            try { if (File.Exists(PresentLog)) File.AppendAllText(PresentLog, Me + (Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency).ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "\n"); }
            catch { }
            if (_noWindow || _hwnd == 0) return Result.Ok;
            var h = GCHandle.Alloc(_back.Data, GCHandleType.Pinned);
            try
            {
                using var bmp = new Bitmap(_back.Width, _back.Height, _back.RowPitch, PixelFormat.Format32bppRgb, h.AddrOfPinnedObject());
                using var g = Graphics.FromHwnd(_hwnd);
                g.DrawImageUnscaled(bmp, 0, 0);
            }
            catch { _noWindow = true; }
            finally { h.Free(); }
            return Result.Ok;
        }
    }
}

namespace Vortice.Direct3D11
{
    [Flags] public enum BindFlags { None = 0, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 0x20, UnorderedAccess = 0x80 }
    public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
    [Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags { None = 0, BufferStructured = 0x40 }
    [Flags] public enum DeviceCreationFlags { None = 0 }
    public enum UnorderedAccessViewDimension { Unknown, Buffer }
    public enum ShaderResourceViewDimension { Unknown, Buffer }
    public enum MapMode { Read = 1 }
    [Flags] public enum MapFlags { None = 0 }

    public readonly struct BufferDescription
    {
        public BufferDescription(uint byteWidth, BindFlags bindFlags, ResourceUsage usage = ResourceUsage.Default,
            CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None, ResourceOptionFlags miscFlags = ResourceOptionFlags.None, uint structureByteStride = 0)
        { ByteWidth = byteWidth; }
        public uint ByteWidth { get; }
    }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct BufferUnorderedAccessView { public uint FirstElement, NumElements; }
    public struct BufferShaderResourceView { public uint FirstElement, NumElements; }

    public struct UnorderedAccessViewDescription
    {
        public Format Format;
        public UnorderedAccessViewDimension ViewDimension;
        public BufferUnorderedAccessView Buffer;
    }

    public struct ShaderResourceViewDescription
    {
        public Format Format;
        public ShaderResourceViewDimension ViewDimension;
        public BufferShaderResourceView Buffer;
    }

    public struct SamplerDescription
    {
        public static readonly SamplerDescription LinearClamp = new();
    }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch;
    }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext context)
        {
            device = new ID3D11Device();
            context = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    /// <summary>Memory of a buffer or texture, rows of <see cref="RowPitch"/> bytes.</summary>
    public class ID3D11Resource : ComObject
    {
        internal byte[] Data;
        internal int Width, Height, RowPitch;
        internal GCHandle Pin;

        internal ID3D11Resource(int width, int height, int bytesPerPixel)
        {
            Width = width; Height = height; RowPitch = width * bytesPerPixel;
            Data = new byte[(long)RowPitch * height];
        }

        // Like a COM release of one reference: views and the swap chain may still use the memory.
        public override void Dispose() { if (Pin.IsAllocated) Pin.Free(); }
    }

    public sealed class ID3D11Buffer : ID3D11Resource
    {
        internal ID3D11Buffer(BufferDescription d) : base((int)d.ByteWidth, 1, 1) { }
    }

    public class ID3D11Texture2D : ID3D11Resource
    {
        internal ID3D11Texture2D(Texture2DDescription d) : base((int)d.Width, (int)d.Height, 4) { }
    }

    public sealed class ID3D11RenderTargetView : ComObject { internal ID3D11Resource Resource = null!; }
    public sealed class ID3D11ShaderResourceView : ComObject { internal ID3D11Resource Resource = null!; }
    public sealed class ID3D11UnorderedAccessView : ComObject { internal ID3D11Resource Resource = null!; }
    public sealed class ID3D11SamplerState : ComObject { }
    public sealed class ID3D11VertexShader : ComObject { }
    public sealed class ID3D11PixelShader : ComObject { internal string Entry = ""; }
    public sealed class ID3D11ComputeShader : ComObject { }

    public sealed class ID3D11Device : ComObject
    {
        public ID3D11ComputeShader CreateComputeShader(byte[] code) => throw new SharpGenException(new Result(unchecked((int)0x80070057)));
        public ID3D11VertexShader CreateVertexShader(byte[] code) => new();
        public ID3D11PixelShader CreatePixelShader(byte[] code) => new() { Entry = Encoding.UTF8.GetString(code) };
        public ID3D11Buffer CreateBuffer(BufferDescription desc) => new(desc);
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription desc) => new(desc);
        public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => new() { Resource = resource };
        public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource) => new() { Resource = resource };
        public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource, ShaderResourceViewDescription desc) => new() { Resource = resource };
        public ID3D11UnorderedAccessView CreateUnorderedAccessView(ID3D11Resource resource, UnorderedAccessViewDescription desc) => new() { Resource = resource };
        public ID3D11SamplerState CreateSamplerState(SamplerDescription desc) => new();
    }

    /// <summary>Immediate context: every call runs at once on the calling thread.</summary>
    public sealed class ID3D11DeviceContext : ComObject
    {
        private ID3D11RenderTargetView? _target;
        private ID3D11PixelShader? _ps;
        private ID3D11Buffer? _cb;
        private ID3D11ShaderResourceView? _srv;
        private int _vw, _vh;
        private static readonly double[] Sky = { 0.02, 0.03, 0.05 }, SkyFade = { 0.04, 0.06, 0.09 };

        public void CSSetShader(ID3D11ComputeShader shader) { }
        public void CSSetUnorderedAccessView(uint slot, ID3D11UnorderedAccessView uav) { }
        public void CSSetShaderResource(uint slot, ID3D11ShaderResourceView srv) { }
        public void Dispatch(uint x, uint y, uint z) => throw new SharpGenException(new Result(unchecked((int)0x887A0001)));

        public void ClearUnorderedAccessView(ID3D11UnorderedAccessView uav, Int4 values)
        {
            var d = uav.Resource.Data;
            for (int i = 0; i + 16 <= d.Length; i += 16)
            {
                BitConverter.GetBytes(values.X).CopyTo(d, i); BitConverter.GetBytes(values.Y).CopyTo(d, i + 4);
                BitConverter.GetBytes(values.Z).CopyTo(d, i + 8); BitConverter.GetBytes(values.W).CopyTo(d, i + 12);
            }
        }

        public void CopySubresourceRegion(ID3D11Resource dst, uint dstSub, uint x, uint y, uint z, ID3D11Resource src, uint srcSub, Box? box)
        {
            int from = box?.Left ?? 0, n = Math.Min((box?.Right ?? src.Data.Length) - from, dst.Data.Length - (int)x);
            Buffer.BlockCopy(src.Data, from, dst.Data, (int)x, Math.Max(0, n));
        }

        public void CopyResource(ID3D11Resource dst, ID3D11Resource src) =>
            Buffer.BlockCopy(src.Data, 0, dst.Data, 0, Math.Min(src.Data.Length, dst.Data.Length));

        public MappedSubresource Map(ID3D11Resource res, uint sub, MapMode mode, MapFlags flags)
        {
            if (!res.Pin.IsAllocated) res.Pin = GCHandle.Alloc(res.Data, GCHandleType.Pinned);
            return new MappedSubresource { DataPointer = res.Pin.AddrOfPinnedObject(), RowPitch = (uint)res.RowPitch };
        }

        public void Unmap(ID3D11Resource res, uint sub) { if (res.Pin.IsAllocated) res.Pin.Free(); }

        public void UpdateSubresource<T>(T value, ID3D11Resource res) where T : struct
        {
            var h = GCHandle.Alloc(res.Data, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, h.AddrOfPinnedObject(), false); } finally { h.Free(); }
        }

        public void OMSetRenderTargets(ID3D11RenderTargetView target) => _target = target;
        public void RSSetViewport(float x, float y, float width, float height) { _vw = (int)width; _vh = (int)height; }
        public void IASetPrimitiveTopology(PrimitiveTopology topology) { }
        public void VSSetShader(ID3D11VertexShader shader) { }
        public void PSSetShader(ID3D11PixelShader shader) => _ps = shader;
        public void PSSetConstantBuffer(uint slot, ID3D11Buffer buffer) => _cb = buffer;
        public void VSSetConstantBuffer(uint slot, ID3D11Buffer buffer) { }
        public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? srv) => _srv = srv;
        public void PSSetSampler(uint slot, ID3D11SamplerState sampler) { }

        /// <summary>The full-screen triangle: runs the bound pixel shader over the viewport.</summary>
        public void Draw(uint vertexCount, uint startVertex)
        {
            var t = _target!.Resource;
            int w = Math.Min(_vw, t.Width), h = Math.Min(_vh, t.Height);
            var cb = _cb!.Data;
            uint seed = BitConverter.ToUInt32(cb, 4), samples = BitConverter.ToUInt32(cb, 16);
            switch (_ps!.Entry)
            {
                case "PSVerify":
                    for (uint y = 0; y < h; y++)
                        for (uint x = 0; x < w; x++)
                        {
                            uint v = (x * 73856093u) ^ (y * 19349663u) ^ seed;
                            for (uint r = 0; r < 48u; r++) { v += r; v ^= v >> 16; v *= 0x7feb352d; v ^= v >> 15; v *= 0x846ca68b; v ^= v >> 16; }
                            BitConverter.GetBytes(v).CopyTo(t.Data, (int)(y * t.RowPitch + x * 4));
                        }
                    break;
                case "PSMain":
                    // The scene's background (where the rays miss): a vertical gradient, gamma-corrected, averaged over
                    // the weight's samples per pixel.
                    for (int y = 0; y < h; y++)
                    {
                        double vy = 1.0 - (y + 0.5) / h;
                        var px = new byte[3];
                        for (int c = 0; c < 3; c++)
                        {
                            double acc = 0;
                            for (uint s = 0; s < Math.Max(1u, samples); s++) acc += Math.Pow(Math.Min(1, Sky[c] + SkyFade[c] * vy), 1 / 2.2);
                            px[c] = (byte)(acc / Math.Max(1u, samples) * 255);
                        }
                        for (int x = 0, i = y * t.RowPitch; x < w; x++, i += 4) { t.Data[i] = px[0]; t.Data[i + 1] = px[1]; t.Data[i + 2] = px[2]; t.Data[i + 3] = 255; }
                    }
                    break;
                case "PSBlit":
                    // Stretches the scene texture (RGBA) into the window (BGRA), nearest sample.
                    var s0 = _srv!.Resource;
                    for (int y = 0; y < h; y++)
                    {
                        int sy = Math.Min(s0.Height - 1, y * s0.Height / h);
                        for (int x = 0; x < w; x++)
                        {
                            int si = sy * s0.RowPitch + Math.Min(s0.Width - 1, x * s0.Width / w) * 4, di = y * t.RowPitch + x * 4;
                            t.Data[di] = s0.Data[si + 2]; t.Data[di + 1] = s0.Data[si + 1]; t.Data[di + 2] = s0.Data[si]; t.Data[di + 3] = 255;
                        }
                    }
                    break;
            }
        }
    }
}
