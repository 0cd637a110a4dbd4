/*
 * Formats registry values and locations as text, and builds the description shown before a tweak
 * is turned on. For each pending change it lists the key, the current value and the target value.
 */
using System.Text;

namespace ObvoTor.SuperPack.Core.Tweaks;

public static class TweakText
{
    // o valor do jeito de ler — DWORD vai sem aspas, o resto vai entre aspas
    public static string Value(object v, ObvoTor.SuperPack.Core.Games.RegKind kind)
    {
        if (v == null) return "não existe";
        // DWORDs and integers are shown as unsigned 32-bit numbers, so int -1 becomes 4294967295.
        // If the value cannot be converted, it is shown raw, without quotes.
        if (kind == ObvoTor.SuperPack.Core.Games.RegKind.DWord || v is int || v is uint || v is long)
        {
            try { return ((uint)Convert.ToInt64(v is int i ? (long)(uint)i : v)).ToString(); } catch { return Convert.ToString(v) ?? ""; }
        }
        var s = Convert.ToString(v) ?? "";
        return "\"" + s + "\"";
    }

    /// <summary>
    /// Any hive other than CurrentUser is labelled HKLM.
    /// </summary>
    public static string Where(ObvoTor.SuperPack.Core.Games.RegSetting s) => (s.Hive == ObvoTor.SuperPack.Core.Games.RegHive.CurrentUser ? "HKCU" : "HKLM") + "\\" + s.Path + "  ›  " + s.Name;

    // o que aparece na janela antes de ligar
    public static string Describe(SystemTweak t, IReadOnlyList<TweakChange> changes)
    {
        var sb = new StringBuilder();
        sb.AppendLine(t.Title).AppendLine();
        sb.AppendLine(t.Description).AppendLine();
        foreach (var c in changes)
        {
            sb.AppendLine(Where(c.Setting));
            var now = Value(c.Current, c.Setting.Kind);
            // A DWORD setting with an IsOk check is shown as an upper bound ("no máximo N") rather
            // than an exact value.
            var after = c.Setting.IsOk != null && c.Setting.Kind == ObvoTor.SuperPack.Core.Games.RegKind.DWord ? "no máximo " + Value(c.Setting.Value, c.Setting.Kind) : Value(c.Setting.Value, c.Setting.Kind);
            sb.AppendLine(c.AlreadyOk ? "    já está certo: " + now : "    agora: " + now + "   →   fica: " + after);
            sb.AppendLine();
        }
        sb.Append("Ao desligar o ajuste, o SuperPack devolve o valor que estava antes de ele ligar.");
        return sb.ToString();
    }
}
