namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Um valor de registro e o que conta como ajustado.</summary>
/// <remarks>IsOk fica disponível para checagem que não é valor exato.</remarks>
public sealed record RegSetting(RegHive Hive, string Path, string Name, RegKind Kind, object Value, Func<object?, bool>? IsOk = null)
{
    public string Key => $"{Hive}|{Path}|{Name}";
    /// <summary>
    /// When IsOk is set, it replaces the default comparison entirely. A DWord is compared as
    /// unsigned bits, anything else as text ignoring case. A missing value never matches.
    /// </summary>
    public bool Matches(object? actual) =>
        IsOk is not null ? IsOk(actual) :
        actual is not null && (Kind == RegKind.DWord
            ? TryUInt(actual, out var a) && a == Convert.ToUInt32(Value)
            : string.Equals(Convert.ToString(actual), Convert.ToString(Value), StringComparison.OrdinalIgnoreCase));
    private static bool TryUInt(object o, out uint v) { try { v = (uint)Convert.ToInt32(o); return true; } catch { v = 0; return false; } }
}
