/*
 * Sets NetbiosOptions to 2 under every NetBT interface subkey and sets EnableLMHOSTS to 0. Before
 * each write it saves the old value under a "netbios." state key, using "-" when the value was
 * missing. Status counts how many of these settings already hold their target. Revert works from
 * the saved keys alone, so it restores only what Apply changed.
 */
using System.Linq;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Desliga o NetBIOS sobre TCP/IP em cada interface de rede (NetbiosOptions = 2) e a consulta ao
/// LMHOSTS (EnableLMHOSTS = 0). Os valores anteriores ficam guardados para desfazer.
/// </summary>
public sealed class NetBiosTweak : CommandTweak
{
    private const string Interfaces = @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces";
    private const string Params = @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters";
    /// <summary>
    /// Interface keys are stored as "netbios.if.&lt;subkey&gt;" and the LMHOSTS key as
    /// "netbios.lmhosts".
    /// </summary>
    private const string Prefix = "netbios.";

    /// <summary>
    /// A missing or non-numeric value becomes -1, which the callers treat as "does not exist".
    /// </summary>
    private static long N(object v)
    {
        try { return v == null ? -1 : System.Convert.ToInt64(v); } catch { return -1; }
    }

    /// <summary>
    /// Pairs each interface subkey name with its current NetbiosOptions.
    /// </summary>
    private static System.Collections.Generic.List<(string Key, long Value)> Ifaces(CommandContext c)
        => c.Reg.SubKeys(RegHive.LocalMachine, Interfaces)
            .Select(k => (k, N(c.Reg.Get(RegHive.LocalMachine, Interfaces + "\\" + k, "NetbiosOptions"))))
            .ToList();

    /// <summary>
    /// The number of settings needed is the interface count plus one for LMHOSTS. For example,
    /// three interfaces with two at 2 and LMHOSTS at 0 give 3 of 4, which is Partial. With no
    /// interfaces, LMHOSTS at 0 alone means On.
    /// </summary>
    public override TweakStatus Status(CommandContext c)
    {
        var ifaces = Ifaces(c);
        var lmOff = N(c.Reg.Get(RegHive.LocalMachine, Params, "EnableLMHOSTS")) == 0;
        var ok = ifaces.Count(i => i.Value == 2) + (lmOff ? 1 : 0);
        if (ok == ifaces.Count + 1) return TweakStatus.On;
        return ok != 0 ? TweakStatus.Partial : TweakStatus.Off;
    }

    public override System.Collections.Generic.IReadOnlyList<string> Describe(CommandContext c)
    {
        var list = new System.Collections.Generic.List<string>();
        foreach (var (k, cur) in Ifaces(c))
        {
            list.Add($"HKLM\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces\\{k}\n      NetbiosOptions:  {(cur == 2 ? "já está certo: 2" : $"agora: {(cur < 0 ? "não existe" : cur.ToString())}   →   fica: 2")}");
        }
        var lm = N(c.Reg.Get(RegHive.LocalMachine, Params, "EnableLMHOSTS"));
        list.Add($"HKLM\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\n      EnableLMHOSTS:  {(lm == 0 ? "já está certo: 0" : $"agora: {(lm < 0 ? "não existe" : lm.ToString())}   →   fica: 0")}");
        return list;
    }

    public override bool CanRevert(CommandContext c) => c.State.WithPrefix(Prefix).Count > 0;

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        foreach (var (k, cur) in Ifaces(c))
        {
            // An interface already at 2 is skipped, so no value is saved for it.
            if (cur == 2) continue;
            // "-" records that the value did not exist, so Revert deletes it instead of writing a
            // number.
            c.State.Remember(Prefix + "if." + k, cur < 0 ? "-" : cur.ToString());
            c.Reg.Set(RegHive.LocalMachine, Interfaces + "\\" + k, "NetbiosOptions", RegKind.DWord, 2U);
        }
        var lm = N(c.Reg.Get(RegHive.LocalMachine, Params, "EnableLMHOSTS"));
        if (lm != 0)
        {
            c.State.Remember(Prefix + "lmhosts", lm < 0 ? "-" : lm.ToString());
            c.Reg.Set(RegHive.LocalMachine, Params, "EnableLMHOSTS", RegKind.DWord, 0U);
        }
    }

    /// <summary>
    /// The key name picks the registry location: an "if." key strips the prefix to recover the
    /// subkey name, and any other key maps to EnableLMHOSTS.
    /// </summary>
    public override void Revert(CommandContext c, TweakRunResult r)
    {
        foreach (var (name, raw) in c.State.WithPrefix(Prefix))
        {
            var isIf = name.StartsWith(Prefix + "if.", System.StringComparison.Ordinal);
            var path = isIf ? Interfaces + "\\" + name[(Prefix + "if.").Length..] : Params;
            var value = isIf ? "NetbiosOptions" : "EnableLMHOSTS";
            if (raw == "-") c.Reg.Delete(RegHive.LocalMachine, path, value);
            else c.Reg.Set(RegHive.LocalMachine, path, value, RegKind.DWord, uint.Parse(raw));
            // Each key is removed right after its registry write, regardless of the other keys.
            c.State.Remove(name);
        }
    }
}
