using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Hotkey global (RegisterHotKey) entregue numa janela de mensagem: funciona
/// mesmo com outro processo em primeiro plano, e só captura a combinação
/// escolhida.</summary>
public sealed class HotKeyWindow : NativeWindow, IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const int MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// HWND_MESSAGE: the window is message-only, so it is never shown and only receives WM_HOTKEY.
    /// </summary>
    static readonly nint HwndMessage = (nint)(-3);

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hWnd, int id);

    readonly HashSet<int> _registered = new();

    /// <summary>Disparou a hotkey <paramref name="id"/>.</summary>
    public event Action<int>? Pressed;

    public HotKeyWindow() => CreateHandle(new CreateParams { Parent = HwndMessage });

    /// <summary>Registra <paramref name="key"/> sob <paramref name="id"/> (substitui a
    /// combinação anterior desse id). False se outro app já ocupa a combinação.</summary>
    public bool Register(int id, HotKey key)
    {
        // Unregistering first lets the same id be reassigned to a new combination.
        Unregister(id);
        // An unset key leaves the id free and counts as success.
        if (!key.IsSet) return true;
        if (Handle == nint.Zero || !RegisterHotKey(Handle, id,
                (uint)(key.Modifiers | MOD_NOREPEAT), (uint)key.VirtualKey)) return false;
        // Only ids that registered successfully are tracked, so Unregister and Dispose never
        // release a combination this window does not hold.
        _registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        if (_registered.Remove(id) && Handle != nint.Zero) UnregisterHotKey(Handle, id);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            // A handler exception is swallowed so it never escapes the window procedure.
            try { Pressed?.Invoke(m.WParam.ToInt32()); } catch { /* evento de UI */ }
            return;
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // Iterates over a copy because Unregister removes from the set.
        foreach (var id in new List<int>(_registered)) Unregister(id);
        if (Handle != nint.Zero) DestroyHandle();
    }
}

/// <summary>Texto legível de um <see cref="HotKey"/> para os campos e a tarja (ex.: "Ctrl + Shift + F5").</summary>
public static class HotKeyText
{
    public static string Format(HotKey key)
    {
        if (!key.IsSet) return "Sem atalho";
        var parts = new List<string>();
        // Bit values follow the RegisterHotKey modifiers: 1 Alt, 2 Ctrl, 4 Shift. The label is
        // always ordered Ctrl, Alt, Shift.
        if ((key.Modifiers & 2) != 0) parts.Add("Ctrl");
        if ((key.Modifiers & 1) != 0) parts.Add("Alt");
        if ((key.Modifiers & 4) != 0) parts.Add("Shift");
        parts.Add(KeyName((Keys)key.VirtualKey));
        return string.Join(" + ", parts);
    }

    static string KeyName(Keys k)
    {
        // Top-row digits show as the plain digit instead of the enum names D0 through D9.
        if (k >= Keys.D0 && k <= Keys.D9) return ((int)k - (int)Keys.D0).ToString();
        if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Num " + ((int)k - (int)Keys.NumPad0);
        return k switch
        {
            Keys.PageUp => "Page Up",
            Keys.PageDown => "Page Down",
            Keys.Back => "Backspace",
            Keys.Scroll => "Scroll Lock",
            _ => k.ToString(),
        };
    }

    /// <summary>Teclas que dispensam modificador (F1-F24, teclado numérico e navegação) — as demais precisam de Ctrl/Alt/Shift.</summary>
    public static bool AllowedWithoutModifier(Keys code) =>
        code is >= Keys.F1 and <= Keys.F24 or >= Keys.NumPad0 and <= Keys.NumPad9
             or Keys.Pause or Keys.PageUp or Keys.PageDown or Keys.End or Keys.Home
             or Keys.Insert or Keys.Scroll;
}
