using System.Diagnostics;
using System.Threading;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Tecla de liga/desliga do filtro para o jogo focado. Duas vias na mesma app:
///
///   1) <see cref="HotKeyWindow"/> — atalho global registrado numa janela de mensagens.
///   2) <see cref="ClipKeyPoller"/> — poll leve da tecla como rede para quando o atalho
///      registrado não chega.
///
/// Os dois caminhos chamam <c>toggle</c> no thread de UI; um debounce curto evita disparo duplo
/// quando ambos detectam o mesmo pressionamento.
/// </summary>
public sealed class FilterHotKey : IDisposable
{
    private const int Id = 1;
    private readonly HotKeyWindow? _win;
    private readonly ClipKeyPoller? _poller;
    private readonly SynchronizationContext _ui;
    private readonly Action _toggle;
    private Core.Benchmark.HotKey _key;
    private volatile bool _paused;
    private long _last;

    public FilterHotKey(Core.Benchmark.HotKey key, Action toggle)
    {
        _key = key;
        _toggle = toggle;
        // Without a UI context, the default context's Post runs Fire on the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();

        try
        {
            _win = new HotKeyWindow();
            _win.Pressed += _ => Fire();
            _win.Register(Id, _key);
        }
        catch
        {
            // Failure to create or register the window is not fatal.
            _win = null; // sem janela de mensagens: o poll cobre este modo.
        }
        try
        {
            // While paused, the poller is given the default key and so matches nothing. Its hits
            // are marshalled to the UI context.
            _poller = new ClipKeyPoller(() => (_paused ? default : _key, default), _ => _ui.Post(_ => Fire(), null));
            _poller.Start();
        }
        catch
        {
            _poller = null;
        }
    }

    public Core.Benchmark.HotKey Key => _key;

    /// <summary>Aplica o atalho novo; falsa se o registro falhar (preserva o antigo). Se aceita, os DOIS caminhos usam a tecla nova já.</summary>
    public bool Register(Core.Benchmark.HotKey key)
    {
        if (_win is not null && !_win.Register(Id, key))
        {
            // Re-registering the previous key keeps the registered path working after a rejected
            // change.
            _win.Register(Id, _key); // volta à tecla antiga.
            return false;
        }
        _key = key;
        return true; // o poller lê _key a cada volta: pega a nova sozinho.
    }

    /// <summary>Pausado: nenhum dos dois caminhos dispara.</summary>
    public void Pause(bool on)
    {
        _paused = on;
        // Unregistering while paused frees the key combination for other applications.
        if (on) _win?.Unregister(Id);
        else _win?.Register(Id, _key);
    }

    private void Fire()
    {
        var now = Stopwatch.GetTimestamp();
        // Debounce: o atalho registrado e o poller podem dar o mesmo toque; 700 ms ainda
        // permite tapear rápido de propósito.
        if (_last != 0 && Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds < 700) return;
        _last = now;
        // Exceptions from the toggle are swallowed so one failure does not stop later presses.
        try { _toggle(); } catch { }
    }

    public void Dispose()
    {
        _poller?.Dispose();
        _win?.Dispose();
    }
}
