/*
 * Reads and writes the per-user Windows Game Mode flag under the Game Bar registry key.
 */
namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Game Mode do Windows por usuário (HKCU), nas chaves do Game Bar.</summary>
public sealed class WindowsGameMode
{
    private const string Key = @"Software\Microsoft\GameBar";
    private readonly IRegistryAccess _reg;

    public WindowsGameMode(IRegistryAccess? reg = null) => _reg = reg ?? new RealRegistry();

    private int? Num(string name)
    {
        var v = _reg.Get(RegHive.CurrentUser, Key, name);
        if (v is null) return null;
        // A value that cannot be converted to int counts as missing.
        try { return Convert.ToInt32(v); } catch { return null; }
    }

    /// <summary>
    /// AutoGameModeEnabled wins; AllowAutoGameMode is the fallback, and with neither set the mode
    /// counts as on.
    /// </summary>
    public bool IsOn() => (Num("AutoGameModeEnabled") ?? Num("AllowAutoGameMode") ?? 1) != 0;

    public void Set(bool on)
    {
        // Both values are written so IsOn gives the same answer whichever one it reads.
        _reg.Set(RegHive.CurrentUser, Key, "AutoGameModeEnabled", RegKind.DWord, on ? 1u : 0u);
        _reg.Set(RegHive.CurrentUser, Key, "AllowAutoGameMode", RegKind.DWord, on ? 1u : 0u);
    }
}
