// Stand-in for the WinRT projection of Windows.Graphics.Capture (screen capture, a Windows device) and the few
// WinRT types around it that Core/Clips/WgcPreviewSource.cs and WgcInterop.cs call. Belongs to the Core assembly.
// This system has no Windows Graphics Capture: IsSupported() says so, and every capture member throws
// PlatformNotSupportedException, as the real projection does where the API is absent.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    /// <summary>
    /// Unlike the WinRT interface, which has Completed, Status and GetResults, this one has no
    /// members, so an operation can only be reached through AsTask, which throws here.
    /// </summary>
    public interface IAsyncOperation<TResult> { }
}

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width; public int Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : System.IDisposable { }
    public interface IDirect3DSurface : System.IDisposable { }
}

namespace Windows.Security.Authorization.AppCapabilityAccess
{
    public enum AppCapabilityAccessStatus { DeniedBySystem, NotDeclaredByApp, DeniedByUser, UserPromptRequired, Allowed }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;
    using Windows.Security.Authorization.AppCapabilityAccess;

    internal static class Absent
    {
        public static System.Exception Error() => new System.PlatformNotSupportedException("Windows.Graphics.Capture não existe neste sistema.");
    }

    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public static GraphicsCaptureItem FromAbi(nint thisPtr) => throw Absent.Error();
        public SizeInt32 Size => throw Absent.Error();
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed { add => throw Absent.Error(); remove { } }
    }

    public sealed class GraphicsCaptureSession : System.IDisposable
    {
        private GraphicsCaptureSession() { }
        public static bool IsSupported() => false;
        public bool IsCursorCaptureEnabled { get => throw Absent.Error(); set => throw Absent.Error(); }
        public bool IsBorderRequired { get => throw Absent.Error(); set => throw Absent.Error(); }
        public void StartCapture() => throw Absent.Error();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : System.IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public SizeInt32 ContentSize => throw Absent.Error();
        public IDirect3DSurface Surface => throw Absent.Error();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : System.IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) => throw Absent.Error();
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw Absent.Error();
        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived { add => throw Absent.Error(); remove { } }
        public Direct3D11CaptureFrame TryGetNextFrame() => throw Absent.Error();
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) => throw Absent.Error();
        public void Dispose() { }
    }

    public enum GraphicsCaptureAccessKind { Borderless, Programmatic }

    public static class GraphicsCaptureAccess
    {
        public static IAsyncOperation<AppCapabilityAccessStatus> RequestAccessAsync(GraphicsCaptureAccessKind kind) => throw Absent.Error();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { uint Capacity { get; } uint Length { get; set; } }

    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Data;
        public Buffer(uint capacity) => Data = new byte[capacity];
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : System.IDisposable
    {
        private SoftwareBitmap() { }
        public static Windows.Foundation.IAsyncOperation<SoftwareBitmap> CreateCopyFromSurfaceAsync(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface) => throw Windows.Graphics.Capture.Absent.Error();
        public int PixelWidth => throw Windows.Graphics.Capture.Absent.Error();
        public int PixelHeight => throw Windows.Graphics.Capture.Absent.Error();
        public void CopyToBuffer(Windows.Storage.Streams.IBuffer buffer) => throw Windows.Graphics.Capture.Absent.Error();
        public void Dispose() { }
    }
}

namespace WinRT
{
    public static class MarshalInterface<T>
    {
        /// <summary>
        /// This always throws, where the CsWinRT helper wraps the given ABI pointer in a projected
        /// object.
        /// </summary>
        public static T FromAbi(nint thisPtr) => throw Windows.Graphics.Capture.Absent.Error();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static System.Threading.Tasks.Task<T> AsTask<T>(this global::Windows.Foundation.IAsyncOperation<T> op) => throw global::Windows.Graphics.Capture.Absent.Error();
    }

    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// This casts to the stub's own Buffer, so any other IBuffer implementation throws
        /// InvalidCastException here, while the library's ToArray reads any IBuffer; the copy keeps
        /// the first Length bytes.
        /// </summary>
        public static byte[] ToArray(this global::Windows.Storage.Streams.IBuffer buffer) =>
            ((global::Windows.Storage.Streams.Buffer)buffer).Data.Take((int)buffer.Length).ToArray();
    }
}
