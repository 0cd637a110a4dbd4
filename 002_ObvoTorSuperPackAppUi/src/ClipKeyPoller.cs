using System.Runtime.InteropServices;
using System.Threading;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Poll leve de até dois atalhos (GetAsyncKeyState a cada 30 ms), para quando o atalho registrado
/// não chega (jogo em tela cheia exclusiva). Avisa o índice do atalho (0 ou 1) na hora em que ele é apertado.
/// </summary>
public sealed class ClipKeyPoller : IDisposable
{
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;
    private readonly Func<(HotKey? First, HotKey? Second)> _keys;
    private readonly Action<int> _hit;
    private volatile bool _stop;

    public ClipKeyPoller(Func<(HotKey? First, HotKey? Second)> keys, Action<int> hit)
    {
        _keys = keys;
        _hit = hit;
    }

    public void Start() => new Thread(Loop) { IsBackground = true, Name = "ClipKeyPoller" }.Start();

    private void Loop()
    {
        var down = new bool[2];
        try
        {
            while (!_stop)
            {
                var (first, second) = _keys();
                Check(0, first);
                Check(1, second);
                Thread.Sleep(30);
            }
        }
        catch { /* sem leitura do teclado: o poll para e o atalho registrado segue valendo */ }

        void Check(int i, HotKey? key)
        {
            var now = key is { IsSet: true } && Pressed(key);
            if (now && !down[i]) _hit(i);
            down[i] = now;
        }
    }

    private static bool Pressed(HotKey k) =>
        Down(k.VirtualKey)
        && Down(VkMenu) == ((k.Modifiers & HotKey.Alt) != 0)
        && Down(VkControl) == ((k.Modifiers & HotKey.Control) != 0)
        && Down(VkShift) == ((k.Modifiers & HotKey.Shift) != 0);

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    public void Dispose() => _stop = true;
}
