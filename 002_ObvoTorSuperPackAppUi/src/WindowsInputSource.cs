using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Input;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// OS input capture for the PC. Gamepad via XInput; mouse via a hidden
/// RIDEV_INPUTSINK message window (receives WM_INPUT for every move
/// regardless of which window is focused).
/// </summary>
public sealed class WindowsInputSource : IInputSource
{
    public bool GamepadConnected() => XInputSampler.FirstConnected() >= 0;

    /// <summary>
    /// The token only stops the task before it starts; once running, the capture loop observes it
    /// itself.
    /// </summary>
    public Task<IReadOnlyList<double>> CaptureGamepadAsync(
        int seconds, Action<int>? progress, CancellationToken ct) =>
        Task.Run<IReadOnlyList<double>>(() => XInputSampler.Capture(seconds, progress, ct), ct);

    public Task<IReadOnlyList<double>> CaptureMouseAsync(
        int seconds, Action<int>? progress, CancellationToken ct) =>
        Task.Run<IReadOnlyList<double>>(() => RawMouse.Capture(seconds, progress, ct), ct);

    /// <summary>
    /// Owns its native window, its message pump and its timestamp log on a
    /// dedicated STA thread. Created, used and destroyed on that thread only.
    /// The public Capture method is the single entry point and blocks until the
    /// capture thread has torn down.
    /// </summary>
    private sealed class RawMouse : NativeWindow
    {
        private const int WmInput = 0x00FF;
        private const int WmUserStop = 0x8001;      // WM_APP + 1
        private const int RidInput = 0x10000003;
        private const int RidevInputSink = 0x00000100;
        // Documented host-message window handle: CreateWindowEx(HWND_MESSAGE).
        private static readonly nint HwndMessage = -3;

        [StructLayout(LayoutKind.Sequential)]
        private struct RawInputDevice
        {
            public ushort UsagePage;
            public ushort Usage;
            public uint Flags;
            public nint Target;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RawInputHeader
        {
            public uint Type;
            public uint Size;
            public nint Device;
            /// <summary>
            /// Kept so the header's size matches the native layout; the offsets of the mouse fields
            /// depend on it.
            /// </summary>
            public nint WParam;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(
            [In] RawInputDevice[] devices, uint count, uint size);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(
            nint raw, uint command, nint data, ref uint size, uint headerSize);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

        private readonly List<double> _stamps = new();
        private readonly System.Diagnostics.Stopwatch _clock =
            System.Diagnostics.Stopwatch.StartNew();
        private readonly Action<int>? _progress;
        private int _reported;

        private RawMouse(Action<int>? progress) => _progress = progress;

        public static IReadOnlyList<double> Capture(
            int seconds, Action<int>? progress, CancellationToken ct)
        {
            RawMouse? win = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Sem janela de mensagens (Mono não cria filha de HWND_MESSAGE) a captura só fica vazia:
                // uma exceção aqui, numa thread de fundo, derrubaria o app inteiro.
                try {
                var w = new RawMouse(progress);
                w.CreateHandle(new CreateParams { Parent = HwndMessage });
                // RIDEV_INPUTSINK receives WM_INPUT while another window has
                // focus, so the answer never depends on having been clicked.
                RegisterRawInputDevices(new[]
                {
                    new RawInputDevice
                    {
                        UsagePage = 1, Usage = 2,
                        Flags = RidevInputSink, Target = w.Handle,
                    },
                }, 1, (uint)Marshal.SizeOf<RawInputDevice>());
                win = w;
                ready.Set();
                Application.Run();
                // Reached only after ExitThread ends the loop, so the handle is destroyed on the
                // thread that created it.
                w.DestroyHandle();
                } catch { }
            })
            { IsBackground = true, Name = "SOLRITRA raw mouse" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // If the thread has not signalled within three seconds, an empty list is returned and
            // nothing is posted to the window.
            if (!ready.Wait(3000) || win is null)
                return new List<double>();

            // The wait counts from here, after the window and registration exist, so startup time
            // is not taken out of the requested seconds.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // ct is observed between sleeps. PostMessage lands on the same
            // queue as WM_INPUT, so whatever was already queued at stop time
            // is what gets counted.
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
                Thread.Sleep(20);
            // Stopping by message keeps Application.ExitThread on the pump thread; calling it from
            // this thread would not end that loop.
            PostMessage(win.Handle, WmUserStop, 0, 0);
            thread.Join(2000);
            // The copy is taken under the lock because the capture thread may still be running if
            // Join timed out after two seconds.
            lock (win._stamps) return new List<double>(win._stamps);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmInput)
            {
                // The time is read before the data is fetched so the stamp reflects when the
                // message was handled, not the cost of reading it.
                double t = _clock.Elapsed.TotalMilliseconds;
                uint size = 0;
                uint hdr = (uint)Marshal.SizeOf<RawInputHeader>();
                // The first call passes a null buffer and only fills size with the bytes needed;
                // the second call copies the data.
                GetRawInputData(m.LParam, RidInput, 0, ref size, hdr);
                // Only mice are registered, so anything this large is ignored.
                if (size > 0 && size < 1024)
                {
                    nint buf = Marshal.AllocHGlobal((int)size);
                    try
                    {
                        // The second call must return exactly the size from the first; a short or
                        // failed read is dropped, not counted.
                        if (GetRawInputData(m.LParam, RidInput, buf, ref size, hdr) == size
                            && Marshal.ReadInt32(buf) == 0 /* RIM_TYPEMOUSE */)
                        {
                            // RAWMOUSE.lLastX/lLastY sit at +12/+16 after the header.
                            int dx = Marshal.ReadInt32(buf, (int)hdr + 12);
                            int dy = Marshal.ReadInt32(buf, (int)hdr + 16);
                            // Zero deltas are not movement and are not counted as frames.
                            if (dx != 0 || dy != 0)
                            {
                                int n;
                                lock (_stamps) { _stamps.Add(t); n = _stamps.Count; }
                                // Progress is reported every 25 frames.
                                if (_progress is not null && n - _reported >= 25)
                                {
                                    // With frames arriving one at a time, this fires at 25, 50, 75
                                    // and so on; _reported is only touched on this thread.
                                    _reported = n;
                                    _progress(n);
                                }
                            }
                        }
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
            }
            else if (m.Msg == WmUserStop)
            {
                Application.ExitThread();
                return;
            }
            // The default handling still runs for WM_INPUT, which lets the system do its own
            // cleanup of the input data.
            base.WndProc(ref m);
        }
    }
}
