global using ObvoTor.SuperPack.App.Ui.Animation;

namespace ObvoTor.SuperPack.App.Ui.Animation;

/// <summary>Uma animação em andamento: termina sozinha ou é cancelada por quem a criou.</summary>
public sealed class AnimHandle
{
    internal readonly int Ms;
    internal readonly Action<double> Tick;
    internal readonly DateTime Start = DateTime.UtcNow;

    internal AnimHandle(int ms, Action<double> tick) { Ms = Math.Max(1, ms); Tick = tick; }

    public bool Finished { get; internal set; }
    public bool Cancelled { get; private set; }

    public void Cancel() => Cancelled = true;
}

/// <summary>
/// Animações da interface num só timer da thread da tela (~60 quadros por segundo). Cada quadro
/// entrega o progresso 0..1 já suavizado; desligadas, pulam direto para o fim.
/// </summary>
public static class UiAnimator
{
    /// <summary>Liga/desliga as animações (a opção de acessibilidade ou testes).</summary>
    public static bool Enabled { get; set; } = true;

    private static readonly List<AnimHandle> Running = new();
    private static System.Windows.Forms.Timer? _timer;

    public static double Lerp(double from, double to, double t) => from + (to - from) * t;

    /// <summary>Roda <paramref name="tick"/> por <paramref name="ms"/> milissegundos com o progresso suavizado.</summary>
    public static AnimHandle Run(int ms, Action<double> tick)
    {
        var h = new AnimHandle(ms, tick);
        if (!Enabled)
        {
            try { tick(1); } catch { }
            h.Finished = true;
            return h;
        }
        Running.Add(h);
        _timer ??= CreateTimer();
        _timer.Start();
        return h;
    }

    private static System.Windows.Forms.Timer CreateTimer()
    {
        var t = new System.Windows.Forms.Timer { Interval = 15 };
        t.Tick += (_, _) => Frame();
        return t;
    }

    private static void Frame()
    {
        var now = DateTime.UtcNow;
        foreach (var h in Running.ToArray())
        {
            if (h.Cancelled) { Running.Remove(h); continue; }
            var p = Math.Min(1.0, (now - h.Start).TotalMilliseconds / h.Ms);
            // ease-out cúbico: começa rápido e assenta devagar
            try { h.Tick(1 - Math.Pow(1 - p, 3)); } catch { }
            if (p >= 1) { h.Finished = true; Running.Remove(h); }
        }
        if (Running.Count == 0) _timer?.Stop();
    }
}
