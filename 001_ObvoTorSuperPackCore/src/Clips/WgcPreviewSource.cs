/*
 * Produces a low-resolution live preview of a window or monitor through Windows Graphics Capture.
 * Start builds the capture item, a Direct3D device, a free-threaded frame pool and a session. Each
 * arriving frame is throttled to the interval, copied to a SoftwareBitmap and shrunk by Reduce. It
 * is then either passed to onFrame or, if IsBlack, counted toward a one-time warning. Stop tears
 * everything down; it is also called at the start of Start and on failure, so the instance can be
 * restarted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Preview em baixa resolução do que está sendo capturado (janela ou monitor), usando o <see cref="WgcInterop"/>.</summary>
public sealed class WgcPreviewSource : IPreviewSource, IDisposable
{
    /// <summary>Largura de referência: o quadro é reduzido em blocos inteiros de largura / 640 pixels.</summary>
    private const int MaxWidth = 640;

    /// <summary>Quadros pretos seguidos que geram o aviso (uma vez só por exibição).</summary>
    private const int BlackFramesToWarn = 8;

    private Windows.Graphics.Capture.GraphicsCaptureItem? _item;
    private IDirect3DDevice? _device;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private Action<PreviewFrame>? _onFrame;
    private Action<string>? _onProblem;
    private int _intervalMs = 350;
    /// <summary>
    /// Timestamp of the last frame handled. Zero means none yet, so the first frame always passes
    /// the interval check.
    /// </summary>
    private long _lastTicks;
    /// <summary>
    /// Set to 1 while a frame is being copied and reduced, because the free-threaded pool raises
    /// FrameArrived on worker threads.
    /// </summary>
    private int _busy;
    private int _black;
    private int _warned;
    private volatile bool _stopped;
    private SizeInt32Box _size;

    public static bool Supported
    {
        get { try { return GraphicsCaptureSession.IsSupported(); } catch { return false; } }
    }

    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt, uint flags);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct SizeInt32Box { public int W, H; }

    public void Start(PreviewTarget target, Action<PreviewFrame> onFrame, Action<string> onProblem, int intervalMs = 350)
    {
        // Releases any earlier session first, so a second Start switches targets instead of
        // keeping the old pool and device.
        Stop();
        _stopped = false;
        _onFrame = onFrame; _onProblem = onProblem;
        _intervalMs = Math.Max(100, intervalMs);
        _black = 0; _warned = 0; _lastTicks = 0;
        if (!Supported) { onProblem("Esta versão do Windows não deixa mostrar o preview."); return; }
        try
        {
            _item = target.IsWindow ? WgcInterop.CreateItem((nint)target.Hwnd) : WgcInterop.CreateItemForMonitor(MonitorFromPoint(new POINT { X = target.MonitorX, Y = target.MonitorY }, 2));
            _device = WgcInterop.CreateDevice();
            var s = _item.Size;
            _size = new SizeInt32Box { W = s.Width, H = s.Height };
            // The pool holds two BGRA8 buffers at the item's starting size; size changes are
            // handled in OnFrameArrived.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, s);
            _session = _pool.CreateCaptureSession(_item);
            try { _session.IsCursorCaptureEnabled = false; } catch { }
            try
            {
                // Hiding the capture border needs borderless access. If that access is denied or
                // the request throws, the border stays.
                if (GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().GetAwaiter().GetResult()
                    == Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus.Allowed)
                    _session.IsBorderRequired = false;
            }
            catch { }
            // A close after Stop is not reported, because Stop sets _stopped first.
            _item.Closed += (_, _) => { if (!_stopped) onProblem("A janela fechou."); };
            _pool.FrameArrived += OnFrameArrived;
            _session.StartCapture();
        }
        catch (Exception ex) { Stop(); onProblem("Não deu para capturar a imagem: " + ex.Message); }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            using var frame = sender.TryGetNextFrame();
            if (frame is null || _stopped) return;
            var now = Stopwatch.GetTimestamp();
            // With the default 350 ms, a frame arriving sooner after the last handled one is
            // disposed unused.
            if (_lastTicks != 0 && Stopwatch.GetElapsedTime(_lastTicks, now).TotalMilliseconds < _intervalMs) return;
            if (Interlocked.Exchange(ref _busy, 1) == 1) return; // o anterior ainda está sendo copiado
            _lastTicks = now;
            try
            {
                // After a resize the pool is recreated at the new content size and this frame is
                // skipped. A zero width or height only updates _size.
                if (frame.ContentSize.Width != _size.W || frame.ContentSize.Height != _size.H)
                {
                    _size = new SizeInt32Box { W = frame.ContentSize.Width, H = frame.ContentSize.Height };
                    if (_size.W > 0 && _size.H > 0 && _device is not null) sender.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, frame.ContentSize);
                    return;
                }
                using var bmp = SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface).AsTask().GetAwaiter().GetResult();
                var small = Reduce(bmp);
                if (small is null) return;
                if (IsBlack(small))
                {
                    // Warns when exactly eight black frames arrive in a row. Any non-black frame
                    // resets the run, and _warned limits the message to one per Start.
                    if (++_black == BlackFramesToWarn && Interlocked.Exchange(ref _warned, 1) == 0)
                        _onProblem?.Invoke("O Windows entregou só tela preta. Jogo em tela cheia exclusiva não pode ser mostrado aqui (a gravação pode funcionar mesmo assim).");
                    return;
                }
                _black = 0;
                _onFrame?.Invoke(small);
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
        catch { }
    }

    /// <summary>Reduz o quadro BGRA8 pela média de blocos step×step, mantendo a ordem BGRA.</summary>
    private static PreviewFrame? Reduce(SoftwareBitmap bmp)
    {
        var w = bmp.PixelWidth; var h = bmp.PixelHeight;
        if (w < 2 || h < 2) return null;
        var buf = new global::Windows.Storage.Streams.Buffer((uint)(w * h * 4));
        bmp.CopyToBuffer(buf);
        var src = buf.ToArray();
        // Integer block size. A width of 1920 gives step 3, and 1080 rows become 640×360; anything
        // under 1280 wide keeps step 1 and full size. Columns and rows left over after the last
        // full block are dropped.
        var step = Math.Max(1, w / MaxWidth);
        var nw = w / step; var nh = h / step;
        var dst = new byte[nw * nh * 4];
        var n = step * step;
        for (var y = 0; y < nh; y++)
            for (var x = 0; x < nw; x++)
            {
                int r = 0, g = 0, b = 0;
                for (var yy = 0; yy < step; yy++)
                {
                    // Byte offset of the block's first pixel in row yy, reading source rows as
                    // packed w × 4 bytes.
                    var i = ((y * step + yy) * w + x * step) * 4;
                    for (var xx = 0; xx < step; xx++, i += 4) { b += src[i]; g += src[i + 1]; r += src[i + 2]; }
                }
                var o = (y * nw + x) * 4;
                dst[o] = (byte)(b / n); dst[o + 1] = (byte)(g / n); dst[o + 2] = (byte)(r / n); dst[o + 3] = 255;
            }
        return new PreviewFrame(nw, nh, dst);
    }

    /// <summary>Menos de 1% dos pontos com soma B+G+R acima de 24: tela preta de verdade, não jogo escuro.</summary>
    public static bool IsBlack(PreviewFrame f)
    {
        var pixels = f.Width * f.Height;
        // Samples every step-th pixel: 640×360 = 230400 pixels gives step 576 and 400 samples.
        var step = Math.Max(1, pixels / 400); // uns 400 pontos
        int dark = 0, total = 0;
        for (var i = 0; i < pixels; i += step)
        {
            total++;
            // dark counts samples whose B+G+R is above 24.
            if (f.Bgra[i * 4] + f.Bgra[i * 4 + 1] + f.Bgra[i * 4 + 2] > 24) dark++;
        }
        // With 400 samples, fewer than 4 such samples means black; a frame with no samples is
        // never black.
        return total > 0 && dark * 100 < total;
    }

    public void Stop()
    {
        // Set before disposal so a FrameArrived or Closed handler that is already running stops
        // reporting.
        _stopped = true;
        try { _session?.Dispose(); } catch { }
        // Each release has its own try, so one failure does not skip the rest.
        try { if (_pool is not null) _pool.FrameArrived -= OnFrameArrived; _pool?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        _session = null; _pool = null; _device = null; _item = null;
    }

    public void Dispose() => Stop();
}
