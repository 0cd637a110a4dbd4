/*
 * Disables every enabled IPv6 and LLDP binding found by a PowerShell query, and keeps a
 * newline-separated list of "adapter|component" pairs in state. Apply adds the pairs it is about
 * to disable to that list before running the script, and Revert re-enables exactly the listed
 * pairs. The list is cleared only after the re-enable succeeds.
 */
using System.Linq;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Desliga o IPv6 e o LLDP nas placas de rede em que estão ligados. Guarda quais foram
/// desligados para, ao desfazer, ligar de novo só esses.
/// </summary>
public sealed class Ipv6Tweak : CommandTweak
{
    /// <summary>
    /// State key for the newline-separated list of disabled pairs.
    /// </summary>
    private const string Key = "ipv6.bindings";

    // "Nome|ComponentID" de cada enlace que segura uma placa ligada.
    // Caracteres fora de 20..7E e a barra invertida do nome saem como \uXXXX.
    private const string Query =
        @"function E($s){[regex]::Replace([string]$s,'[^\x20-\x7E]|\\',{param($m)'\u{0:x4}' -f [int][char]$m.Value})}; Get-NetAdapterBinding -ComponentID ms_tcpip6,ms_lldp -ErrorAction SilentlyContinue | Where-Object { $_.Enabled } | ForEach-Object { (E $_.Name) + '|' + $_.ComponentID }";

    /// <summary>
    /// Each returned entry is "adapterName|componentId"; lines without a '|' are dropped.
    /// </summary>
    private static System.Collections.Generic.List<string> On(CommandContext c)
        => CommandContext.Unesc(c.Ps(Query))
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Where(x => x.Contains('|')).ToList();

    /// <summary>
    /// On means no binding is still enabled; there is no Partial state.
    /// </summary>
    public override TweakStatus Status(CommandContext c)
        => On(c).Count == 0 ? TweakStatus.On : TweakStatus.Off;

    public override System.Collections.Generic.IReadOnlyList<string> Describe(CommandContext c)
    {
        var on = On(c);
        var list = new System.Collections.Generic.List<string>();
        if (on.Count == 0)
        {
            list.Add("já está certo: IPv6 e LLDP estão desligados em todas as placas de rede.");
        }
        else
        {
            list.Add("Vão ser desligados (placa  ›  recurso):");
            list.AddRange(on.Select(x => "      " + x.Replace("|", "  ›  ")
                .Replace("ms_tcpip6", "IPv6").Replace("ms_lldp", "LLDP")));
        }
        list.Add("Ao desligar o ajuste, o SuperPack liga de novo só o que ele desligou.");
        return list;
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    /// <summary>
    /// Each pair is quoted with CommandContext.Q and split back on '|' inside PowerShell. An
    /// ObjectNotFound error, such as a removed adapter, is ignored, while any other error is
    /// rethrown so the exit code shows the failure.
    /// </summary>
    private static string Script(System.Collections.Generic.IEnumerable<string> pairs, bool enable)
        => "foreach ($p in @(" + string.Join(",", pairs.Select(CommandContext.Q)) + ")) { " +
           "$a = $p.Split('|'); try { " + (enable ? "Enable" : "Disable") +
           "-NetAdapterBinding -Name $a[0] -ComponentID $a[1] -ErrorAction Stop } " +
           "catch { if ($_.CategoryInfo.Category -ne [System.Management.Automation.ErrorCategory]::ObjectNotFound) { throw } } }";

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var on = On(c);
        if (on.Count == 0) return;
        // Union merges new pairs with those saved by earlier runs and drops duplicates. For
        // example, saved "Wi-Fi|ms_lldp" plus new "Wi-Fi|ms_lldp" and "Eth|ms_tcpip6" gives two
        // lines.
        var saved = c.State.Get(Key) ?? "";
        c.State.Set(Key, string.Join("\n",
            saved.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Union(on)));
        var run = c.PsRun(Script(on, false));
        if (run.ExitCode != 0) r.Errors.Add("O Windows não deixou desligar: " + run.Output.Trim());
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var list = (c.State.Get(Key) ?? "")
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries).ToList();
        if (list.Count > 0)
        {
            var run = c.PsRun(Script(list, true));
            if (run.ExitCode != 0)
            {
                r.Errors.Add("O Windows não deixou voltar: " + run.Output.Trim());
                // The key is kept so a later Revert can retry.
                return;
            }
        }
        // Also clears a key that held an empty list.
        c.State.Remove(Key);
    }
}
