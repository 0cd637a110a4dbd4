/*
 * Lists the display adapters attached to the desktop and reads or writes each one's gamma ramp
 * through Win32. Each DisplayTarget carries the adapter device name, the first monitor's
 * description (or empty), the adapter description and ID, and a primary flag. TryGetRamp and
 * SetRamp open a display DC for the adapter name on every call and delete it in a finally block,
 * so no handle is kept between calls.
 */
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>
/// O dispositivo real: EnumDisplayDevices + CreateDC por monitor + Get/SetDeviceGammaRamp.
///
/// O ramp da GPU é por MONITOR (é uma propriedade do driver), então FLUIDEZ altera
/// no máximo a tela inteira que o monitor mostra — isso vale em qualquer modo e não
/// incomoda o que está aberto ao lado.
/// </summary>
public sealed class Win32ColorDevice : IDisplayColorDevice
{
    /// <summary>
    /// Bits tested in DISPLAY_DEVICE.StateFlags: attached to the desktop, and primary display.
    /// </summary>
    private const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string? lpszDriver, string? lpszDevice, string? lpszOutput, IntPtr lpInitData);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    private static extern bool GetDeviceGammaRamp(IntPtr hdc, [Out] ushort[] ramp);
    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(IntPtr hdc, [In] ushort[] ramp);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    public IReadOnlyList<DisplayTarget> Displays()
    {
        var list = new List<DisplayTarget>();
        try
        {
            uint i = 0;
            // cb must hold the struct size before each call. The loop ends when EnumDisplayDevices
            // returns false for an index past the last adapter.
            DISPLAY_DEVICE dd = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            while (EnumDisplayDevices(null, i, ref dd, 0))
            {
                if ((dd.StateFlags & AttachedToDesktop) != 0)
                {
                    DISPLAY_DEVICE mon = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                    // Querying with the adapter's name and index 0 returns the first monitor on
                    // it; if that fails the monitor name stays empty.
                    var name = EnumDisplayDevices(dd.DeviceName, 0, ref mon, 0) ? mon.DeviceString : "";
                    list.Add(new DisplayTarget(dd.DeviceName, name, dd.DeviceString, dd.DeviceID,
                        (dd.StateFlags & PrimaryDevice) != 0));
                }
                i++;
                // A fresh struct per index keeps earlier adapter data from carrying over into the
                // next call.
                dd = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            }
        }
        catch { }
        // If an exception is thrown, the adapters collected before it are still returned.
        return list;
    }

    public bool TryGetRamp(DisplayTarget d, out ushort[] ramp)
    {
        // The gamma ramp is 3 channels × 256 entries = 768 values.
        ramp = new ushort[768];
        var hdc = CreateDC("DISPLAY", d.DeviceName, null, IntPtr.Zero);
        if (hdc == IntPtr.Zero) return false;
        try { return GetDeviceGammaRamp(hdc, ramp); }
        finally { DeleteDC(hdc); }
    }

    public bool SetRamp(DisplayTarget d, ushort[] ramp)
    {
        // Any other length is refused before a DC is opened.
        if (ramp.Length != 768) return false;
        var hdc = CreateDC("DISPLAY", d.DeviceName, null, IntPtr.Zero);
        if (hdc == IntPtr.Zero) return false;
        try { return SetDeviceGammaRamp(hdc, ramp); }
        finally { DeleteDC(hdc); }
    }
}
