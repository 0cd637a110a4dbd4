/*
 * A global hotkey value made of modifier flags and a virtual-key code, with an equality check.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.Benchmark;

// ---------------- Atalho global customizável ----------------
public sealed class HotKey
{
    /// <summary>
    /// Bit flags combined with OR, e.g. Control | Shift = 6.
    /// </summary>
    public const int Alt = 0x0001, Control = 0x0002, Shift = 0x0004;
    public int Modifiers { get; set; }
    public int VirtualKey { get; set; }
    public bool IsSet => VirtualKey != 0;

    public HotKey() { }
    public HotKey(int modifiers, int virtualKey) { Modifiers = modifiers; VirtualKey = virtualKey; }
    /// <summary>
    /// A null other returns false.
    /// </summary>
    public bool SameAs(HotKey? other) => other != null && other.IsSet == IsSet && other.Modifiers == Modifiers && other.VirtualKey == VirtualKey;
}
