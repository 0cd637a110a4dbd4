using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Localiza a janela do jogo por PID usando a API do Windows. Janelas minimizadas ficam em -30000
/// no eixo X e não contam como limites válidos.
/// </summary>
public static class GameWindows
{
    /// <summary>
    /// Both sides must reach this many pixels; smaller windows are treated as not being the game
    /// window by Bounds, Normal and the client-size check.
    /// </summary>
    private const int MinSide = 200;
    private delegate bool EnumProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc proc, nint lParam);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out Rect rect);
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }
    /// <summary>
    /// Mirrors the Win32 WINDOWPLACEMENT layout field for field; System.Drawing Point is two ints,
    /// matching POINT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Placement
    {
        public int Length, Flags, ShowCmd;
        public Point MinPosition, MaxPosition;
        public Rect Normal;
    }
    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(nint hWnd, ref Placement placement);
    /// <summary>A janela ocupa (quase) o ecrã inteiro onde está (margem de 2%).</summary>
    public static bool IsFullscreen(nint hwnd)
    {
        try
        {
            if (Bounds(hwnd) is not { } r) return false;
            // Screen.FromRectangle picks the monitor holding most of the window, so the test is
            // per monitor.
            var s = Screen.FromRectangle(r).Bounds;
            // With the 98% tolerance, a 1920x1080 screen needs a window of at least 1882x1059
            // (1881.6 and 1058.4 rounded up).
            return r.Width >= s.Width * 0.98 && r.Height >= s.Height * 0.98;
        }
        catch { return false; }
    }

    /// <summary>Processos do shell do Windows que não contam como jogo em primeiro plano.</summary>
    private static readonly HashSet<string> ShellProcesses = new(StringComparer.OrdinalIgnoreCase)
    { "explorer", "applicationframehost", "textinputhost", "searchhost", "startmenuexperiencehost",
      "shellexperiencehost", "taskmgr", "dwm", "lockapp", "systemsettings" };

    /// <summary>Todas as janelas de topo visíveis (handle + PID), numa única enumeração.</summary>
    public static List<(nint Hwnd, uint Pid)> TopLevelWindows()
    {
        var list = new List<(nint, uint)>();
        EnumWindows((h, _) =>
        {
            // The callback always returns true so every top-level window is visited.
            if (IsWindowVisible(h)) { GetWindowThreadProcessId(h, out var pid); list.Add((h, pid)); }
            return true;
        }, nint.Zero);
        return list;
    }

    /// <summary>Resolução da área cliente da janela do jogo ("LxA"). Ordem: janela preferida, a janela
    /// de primeiro plano se for do jogo, e depois as janelas do jogo da maior para a menor.
    /// Null se nenhuma tiver o tamanho mínimo. Não toca em settings/INI/DLL do jogo.</summary>
    public static string? ResolutionText(string? processExe, nint preferred = 0)
    {
        try
        {
            var candidates = new List<nint>();
            // The preferred handle goes first so it wins whenever its client area is large enough.
            if (preferred != 0) candidates.Add(preferred);

            var pids = new HashSet<uint>();
            // With no exe name the PID set stays empty, so only the preferred handle can qualify.
            if (!string.IsNullOrWhiteSpace(processExe))
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processExe)))
                    using (p) { try { pids.Add((uint)p.Id); } catch { } }

            var fg = GetForegroundWindow();
            if (fg != 0)
            {
                GetWindowThreadProcessId(fg, out var fgPid);
                if (pids.Contains(fgPid)) candidates.Add(fg);
            }
            var found = new List<(nint hwnd, long area)>();
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out var pid);
                // Area is computed as long so the product of two ints cannot overflow.
                if (pids.Contains(pid) && Bounds(h) is { } b) found.Add((h, (long)b.Width * b.Height));
                return true;
            }, nint.Zero);
            candidates.AddRange(found.OrderByDescending(f => f.area).Select(f => f.hwnd));

            // Bounds is rechecked so a preferred or foreground handle that is hidden, minimized or
            // too small is skipped.
            foreach (var h in candidates)
                if (Bounds(h) != null
                    && GetClientRect(h, out var c)
                    && c.Right >= MinSide && c.Bottom >= MinSide)
                    return c.Right + "x" + c.Bottom;
        }
        catch { }
        // Any exception ends the search with null, the same result as no match.
        return null;
    }

    /// <summary>
    /// Nome do executável de primeiro plano (ex.: "mafiadefinitiveedition_r.exe"), fora do shell
    /// do Windows e do próprio processo, ou null.
    /// </summary>
    public static string? ForegroundExe()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == 0) return null;
            GetWindowThreadProcessId(hwnd, out var pid);
            // PID zero and this tool's own process are excluded so the tool never reports itself.
            if (pid == 0 || pid == Environment.ProcessId) return null;
            using var p = Process.GetProcessById((int)pid);
            // ProcessName has no extension, so ".exe" is appended; shell names match ignoring
            // case.
            return ShellProcesses.Contains(p.ProcessName) ? null : p.ProcessName + ".exe";
        }
        catch { return null; }
    }

    /// <summary>A janela de primeiro plano pertence a um processo com o nome dessa exe?
    /// Compara com o ProcessName, que não inclui o «.exe».</summary>
    public static bool IsForeground(string processExe)
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == 0) return false;
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return false;
            using var p = Process.GetProcessById((int)pid);
            // Both sides lack the extension and case is ignored, so "Game.EXE" matches a process
            // named "game".
            return string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension(processExe), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Limites da janela do jogo. Prioridade: janela preferida → janela de primeiro plano do jogo →
    /// maior janela visível do jogo → limites restaurados de uma janela minimizada.
    /// Null se nada foi resolvido.</summary>
    public static Rectangle? FindBounds(string? processExe, nint preferred = 0)
    {
        try
        {
            // A usable preferred window returns at once, before any process lookup.
            if (preferred != 0 && Bounds(preferred) is { } pr) return pr;

            var pids = new HashSet<uint>();
            if (!string.IsNullOrWhiteSpace(processExe))
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processExe)))
                    using (p) { try { pids.Add((uint)p.Id); } catch { } }
            if (pids.Count == 0) return null;

            var fg = GetForegroundWindow();
            if (fg != 0)
            {
                GetWindowThreadProcessId(fg, out var fgPid);
                if (pids.Contains(fgPid) && Bounds(fg) is { } fr) return fr;
            }
            Rectangle? best = null; long bestArea = 0; Rectangle? minimized = null;
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out var pid);
                // A visible but minimized window passes this test and reaches the else branch,
                // because Bounds rejects iconic windows.
                if (!pids.Contains(pid) || !IsWindowVisible(h)) return true;
                // Strictly greater keeps the first of equally large windows.
                if (Bounds(h) is { } b) { long a = (long)b.Width * b.Height; if (a > bestArea) { best = b; bestArea = a; } }
                else if (minimized == null && IsIconic(h) && Normal(h) is { } n) minimized = n;
                return true;
            }, nint.Zero);
            return best ?? minimized;
        }
        catch { return null; }
    }
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out Rect rect);

    /// <summary>Limites de uma janela visível e não minimizada. Null se for menor que MinSide
    /// ou estiver fora do ecrã (-30000).</summary>
    private static Rectangle? Bounds(nint hwnd)
    {
        // GetWindowRect is reached only for visible, non-minimized windows.
        if (!IsWindowVisible(hwnd) || IsIconic(hwnd) || !GetWindowRect(hwnd, out var r)) return null;
        var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        // The -30000 test also rejects windows parked off-screen that IsIconic did not report.
        return rect.Width < MinSide || rect.Height < MinSide || rect.Left <= -30000 ? null : rect;
    }

    /// <summary>Limites restaurados (posição normal) de uma janela; null se for menor que MinSide.</summary>
    private static Rectangle? Normal(nint hwnd)
    {
        // Length must hold the struct size before GetWindowPlacement is called.
        var placement = new Placement { Length = Marshal.SizeOf<Placement>() };
        if (!GetWindowPlacement(hwnd, ref placement)) return null;
        // Normal is the restored rectangle, so a minimized window yields the size it will have
        // once restored.
        var rect = Rectangle.FromLTRB(placement.Normal.Left, placement.Normal.Top, placement.Normal.Right, placement.Normal.Bottom);
        return rect.Width < MinSide || rect.Height < MinSide ? null : rect;
    }
}
