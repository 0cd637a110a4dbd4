using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>Os monitores e a rampa de gama (brilho, contraste, gama) de cada um.</summary>
public interface IDisplayColorDevice
{
    IReadOnlyList<DisplayTarget> Displays();
    bool TryGetRamp(DisplayTarget d, out ushort[] ramp);
    bool SetRamp(DisplayTarget d, ushort[] ramp);
}

/// <summary>Um jeito de mudar a saturação de um monitor (driver da placa ou Windows).</summary>
public interface ISaturationBackend
{
    /// <summary>Id gravado no estado para restaurar depois.</summary>
    string Name { get; }
    /// <summary>Nome na tela.</summary>
    string Label { get; }
    /// <summary>Vale também em jogo de tela cheia exclusiva.</summary>
    bool CoversExclusiveFullscreen { get; }
    /// <summary>Faixa e nível atual naquele monitor; null = não funciona nele.</summary>
    SaturationInfo? Probe(DisplayTarget d);
    bool Set(DisplayTarget d, int level);
}

/// <summary>Vibração digital (DVC) do driver NVIDIA, pela nvapi.</summary>
public sealed class NvapiSaturation : ISaturationBackend
{
    public string Name => "nvapi";
    public string Label => "NVIDIA Vibração digital";
    public bool CoversExclusiveFullscreen => true;

    [StructLayout(LayoutKind.Sequential)]
    private struct DvcInfo { public uint Version; public int Current, Min, Max; }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int HandleFn([MarshalAs(UnmanagedType.LPStr)] string display, out IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetFn(IntPtr handle, uint output, ref DvcInfo info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetFn(IntPtr handle, uint output, int level);

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr QueryInterface(uint id);

    private static T Fn<T>(uint id) where T : class
    {
        var p = QueryInterface(id);
        return p == IntPtr.Zero ? throw new EntryPointNotFoundException() : (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
    }

    /// <summary>Placa NVIDIA ligada a este monitor; sem driver, exceção (o motor trata como "não funciona").</summary>
    private static IntPtr Handle(DisplayTarget d)
    {
        if (Fn<InitFn>(0x0150E828)() != 0) throw new InvalidOperationException();
        return Fn<HandleFn>(0x35C29134)(d.DeviceName, out var h) == 0 ? h : throw new InvalidOperationException();
    }

    public SaturationInfo? Probe(DisplayTarget d)
    {
        var info = new DvcInfo { Version = (uint)Marshal.SizeOf<DvcInfo>() | 0x10000 };
        return Fn<GetFn>(0x4085DE45)(Handle(d), 0, ref info) == 0 ? new SaturationInfo(info.Current, info.Min, info.Max) : null;
    }

    public bool Set(DisplayTarget d, int level) => Fn<SetFn>(0x172409B4)(Handle(d), 0, level) == 0;
}

/// <summary>Saturação do driver AMD (ADL), no adaptador que mostra o monitor.</summary>
public sealed class AdlSaturation : ISaturationBackend
{
    public string Name => "adl";
    public string Label => "AMD Saturação";
    public bool CoversExclusiveFullscreen => true;

    private const int Saturation = 4, InfoSize = 1572, DisplayNameOffset = 536;
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr Malloc(int size);
    private static readonly Malloc Alloc = Marshal.AllocHGlobal;   // campo: o driver guarda o ponteiro
    private static bool _ready;

    [DllImport("atiadlxx.dll")] private static extern int ADL_Main_Control_Create(Malloc cb, int connectedOnly);
    [DllImport("atiadlxx.dll")] private static extern int ADL_Adapter_NumberOfAdapters_Get(out int count);
    [DllImport("atiadlxx.dll")] private static extern int ADL_Adapter_AdapterInfo_Get(IntPtr info, int size);
    [DllImport("atiadlxx.dll")] private static extern int ADL_Display_Color_Get(int adapter, int display, int type, out int current, out int def, out int min, out int max, out int step);
    [DllImport("atiadlxx.dll")] private static extern int ADL_Display_Color_Set(int adapter, int display, int type, int value);

    /// <summary>Índice ADL do adaptador cujo nome de tela é o do monitor.</summary>
    private static int Adapter(DisplayTarget d)
    {
        if (!_ready) _ready = ADL_Main_Control_Create(Alloc, 1) == 0;
        if (!_ready || ADL_Adapter_NumberOfAdapters_Get(out var n) != 0 || n <= 0) throw new InvalidOperationException();
        var buf = Marshal.AllocHGlobal(InfoSize * n);
        try
        {
            for (var i = 0; i < InfoSize * n; i += 4) Marshal.WriteInt32(buf, i, 0);
            if (ADL_Adapter_AdapterInfo_Get(buf, InfoSize * n) != 0) throw new InvalidOperationException();
            for (var i = 0; i < n; i++)
                if (string.Equals(Marshal.PtrToStringAnsi(buf + i * InfoSize + DisplayNameOffset), d.DeviceName, StringComparison.OrdinalIgnoreCase))
                    return Marshal.ReadInt32(buf, i * InfoSize + 4);
        }
        finally { Marshal.FreeHGlobal(buf); }
        throw new InvalidOperationException();
    }

    public SaturationInfo? Probe(DisplayTarget d) =>
        ADL_Display_Color_Get(Adapter(d), 0, Saturation, out var cur, out _, out var min, out var max, out _) == 0
            ? new SaturationInfo(cur, min, max) : null;

    public bool Set(DisplayTarget d, int level) => ADL_Display_Color_Set(Adapter(d), 0, Saturation, level) == 0;
}

/// <summary>
/// Efeito de cor do Windows (Magnification API): vale para a área de trabalho toda, em qualquer
/// placa, mas não em jogo de tela cheia exclusiva. Nível 100 = cores originais.
/// </summary>
public sealed class WindowsColorEffect : ISaturationBackend
{
    public string Name => "windows";
    public string Label => "filtro de cor do Windows, não vale em tela cheia exclusiva";
    public bool CoversExclusiveFullscreen => false;

    private static bool _ready;
    private static int _level = 100;

    [DllImport("Magnification.dll")] private static extern bool MagInitialize();
    [DllImport("Magnification.dll")] private static extern bool MagSetFullscreenColorEffect(float[] effect);

    public SaturationInfo? Probe(DisplayTarget d)
    {
        if (!_ready) _ready = MagInitialize();
        return _ready ? new SaturationInfo(_level, 0, 200) : null;
    }

    public bool Set(DisplayTarget d, int level)
    {
        if (!_ready) _ready = MagInitialize();
        // Matriz 5x5 de saturação (pesos de luminância Rec. 709), aplicada como [r g b a 1] x M.
        var s = level / 100f;
        float[] lum = [0.2126f, 0.7152f, 0.0722f];
        var m = new float[25];
        for (var j = 0; j < 3; j++)
            for (var i = 0; i < 3; i++)
                m[j * 5 + i] = (1 - s) * lum[j] + (i == j ? s : 0);
        m[18] = m[24] = 1;
        if (!_ready || !MagSetFullscreenColorEffect(m)) return false;
        _level = level;
        return true;
    }
}
