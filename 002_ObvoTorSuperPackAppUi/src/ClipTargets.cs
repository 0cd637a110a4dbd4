/*
 * Builds ClipTarget values for capture: either the visible main window of a running process whose
 * name matches an executable's file name, or a whole monitor chosen by index or as the primary
 * screen. ForExe reads window sizes through user32 and maps the window centre to a monitor index.
 * WithChosenMonitor reuses ForMonitor to swap in a monitor from settings. Every method reads
 * Screen.AllScreens afresh.
 */
using System.Linq;
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.Core.Clips;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Acha os alvos de captura: o processo do jogo (janela + monitor)
/// ou a tela.</summary>
public static class ClipTargets
{
    public static ClipTarget? ForExe(string exePath, string name)
    {
        try
        {
            // Candidates are tried in order of largest working set first; a process whose working
            // set cannot be read sorts as 0, so it comes last.
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(
                         Path.GetFileNameWithoutExtension(exePath))
                         .OrderByDescending(p =>
                         {
                             try { return p.WorkingSet64; } catch { return 0L; }
                         }))
            {
                try
                {
                    var hwnd = proc.MainWindowHandle;
                    // A process with no visible main window is skipped and the next candidate is
                    // tried.
                    if (hwnd == IntPtr.Zero || !IsWindowVisible(hwnd)) continue;

                    // Size comes from the client area, without border or title bar, while the
                    // monitor comes from the centre of the outer window rectangle.
                    GetClientRect(hwnd, out var cr);
                    GetWindowRect(hwnd, out var wr);
                    int cx = (wr.Left + wr.Right) / 2, cy = (wr.Top + wr.Bottom) / 2;
                    var scr = System.Windows.Forms.Screen.AllScreens;
                    // FindIndex gives -1 when the centre lies on no screen, and Math.Max turns
                    // that into monitor 0.
                    int mon = Math.Max(0, Array.FindIndex(scr, s => s.Bounds.Contains(cx, cy)));

                    return new ClipTarget
                    {
                        Name = name, Hwnd = hwnd.ToInt64(), ProcessId = proc.Id,
                        SourceWidth = cr.Right - cr.Left, SourceHeight = cr.Bottom - cr.Top,
                        MonitorIndex = mon,
                    };
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Alvo de tela pelo índice do monitor, com a resolução dele.</summary>
    public static ClipTarget ForMonitor(int index, string name = "Tela")
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        // With two screens, index 5 becomes 1 and -1 becomes 0.
        int idx = Math.Clamp(index, 0, screens.Length - 1);
        var b = screens[idx].Bounds;
        return new ClipTarget { Name = name, Hwnd = 0, MonitorIndex = idx,
                                SourceWidth = b.Width, SourceHeight = b.Height };
    }

    /// <summary>Com a fonte "tela" e um monitor válido escolhido, o alvo passa
    /// a usar esse monitor e a resolução dele; senão, o mesmo alvo volta.</summary>
    public static ClipTarget WithChosenMonitor(ClipTarget t, ClipSettings s)
    {
        // Any other source, or an out-of-range index, returns the same t instance unchanged.
        if (s.Source != "tela" || s.MonitorIndex < 0
            || s.MonitorIndex >= System.Windows.Forms.Screen.AllScreens.Length) return t;
        var scr = ForMonitor(s.MonitorIndex, t.Name);
        // Hwnd and ProcessId are kept from t; only the monitor and the size are replaced.
        return new ClipTarget
        {
            Name = t.Name, Hwnd = t.Hwnd, ProcessId = t.ProcessId,
            MonitorIndex = scr.MonitorIndex, SourceWidth = scr.SourceWidth, SourceHeight = scr.SourceHeight,
        };
    }

    /// <summary>A tela primária do Windows, com o índice dela entre as telas
    /// e a sua resolução.</summary>
    public static ClipTarget PrimaryScreen(string name = "Tela")
    {
        var prim = System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];
        // IndexOf returning -1 falls back to index 0.
        int idx = Math.Max(0, Array.IndexOf(System.Windows.Forms.Screen.AllScreens, prim));
        return new ClipTarget { Name = name, Hwnd = 0, MonitorIndex = idx,
                                SourceWidth = prim.Bounds.Width, SourceHeight = prim.Bounds.Height };
    }

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(IntPtr hWnd, out Rect r);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out Rect r);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    /// <summary>
    /// Sequential layout keeps the Win32 RECT field order that the out parameters are filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }
}
