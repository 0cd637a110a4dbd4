
namespace ObvoTor.SuperPack.Core.Games;

/// Mexer na Fullscreen Optimization do Windows para um programa.
/// A chave fica por usuario, com o caminho do EXE como nome do valor, e o valor pode ter mais de um
/// item separado por espaco, depois de um ~ no comeco.
public static class GameFso
{
    public const string Key = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    public const string Flag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    /// <summary>
    /// Drops the leading "~" marker so only real flags remain; a missing value gives an empty list.
    /// </summary>
    private static List<string> Tokens(object? value) =>
        [.. (Convert.ToString(value) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(t => t != "~")];

    public static bool IsOn(IRegistryAccess reg, string exePath) =>
        exePath.Length > 0 && Tokens(reg.Get(RegHive.CurrentUser, Key, exePath)).Contains(Flag, StringComparer.OrdinalIgnoreCase);

    public static void Set(IRegistryAccess reg, string exePath, bool on)
    {
        if (exePath.Length == 0)
            return;
        var tokens = Tokens(reg.Get(RegHive.CurrentUser, Key, exePath));
        // Removing before adding keeps the flag from being written twice, in any letter case.
        tokens.RemoveAll(x => x.Equals(Flag, StringComparison.OrdinalIgnoreCase));
        if (on)
            tokens.Add(Flag);
        // With no flags left the whole value is deleted rather than writing a bare "~".
        if (tokens.Count == 0)
        {
            reg.Delete(RegHive.CurrentUser, Key, exePath);
            return;
        }
        // The "~" prefix is always written back first, followed by the remaining flags.
        reg.Set(RegHive.CurrentUser, Key, exePath, RegKind.String, "~ " + string.Join(" ", tokens));
    }
}
