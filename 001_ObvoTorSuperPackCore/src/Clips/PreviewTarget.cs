namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Um quadro do que o gravador enxergou: largura, altura e os pixels em BGRA.</summary>
public sealed record PreviewFrame(int Width, int Height, byte[] Bgra);

/// <summary>O alvo que o gravador olha: uma janela (hwnd) ou o monitor inteiro na posição dada.</summary>
public sealed record PreviewTarget(long Hwnd, int MonitorX, int MonitorY)
{
    /// <summary>É uma janela (hwnd diferente de 0), não o monitor inteiro.</summary>
    public bool IsWindow => Hwnd != 0;

    /// <summary>Uma janela específica (hwnd).</summary>
    public static PreviewTarget Window(long hwnd) => new(hwnd, 0, 0);

    /// <summary>O monitor inteiro que contém o ponto x, y.</summary>
    public static PreviewTarget Monitor(int x, int y) => new(0, x, y);
}
