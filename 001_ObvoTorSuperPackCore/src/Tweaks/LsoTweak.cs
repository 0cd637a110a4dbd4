using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Desliga o Large Send Offload nas placas de rede.
///
/// LSO é quando o Windows junta vários pacotes enviados e manda um pacote
/// "gigante" na placa de rede, que separa do jeito dela. Serve para
/// download de filme, não para jogo.
/// </summary>
public sealed class LsoTweak : CommandTweak
{
    /// <summary>
    /// State holds "adapter|IPv4Enabled|IPv6Enabled" lines, only for adapters with LSO on for at
    /// least one protocol.
    /// </summary>
    private const string Key = "lso.names";

    private const string Query =
        "function E($s){[regex]::Replace([string]$s,'[^\\x20-\\x7E]|\\\\',{param($m)'\\u{0:x4}' -f [int][char]$m.Value})}; " +
        "foreach ($a in Get-NetAdapter -Physical -ErrorAction SilentlyContinue) { " +
        "$l = Get-NetAdapterLso -Name $a.Name -ErrorAction SilentlyContinue; " +
        "if ($l -and ($l.IPv4Enabled -or $l.IPv6Enabled)) { (E $a.Name) + '|' + $l.IPv4Enabled + '|' + $l.IPv6Enabled } }";

    /// <summary>
    /// Adapter names arrive escaped by E in the script and are decoded by Unesc before splitting on
    /// '|'.
    /// </summary>
    private static List<string> On(CommandContext c) =>
        CommandContext.Unesc(c.Ps(Query))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.Count(ch => ch == '|') == 2).ToList();

    private static string Script(IEnumerable<string> lines, bool enable)
    {
        return string.Join("; ", lines.Select(l =>
        {
            var p = l.Split('|');
            var (v4, v6) = (p[1].Equals("True", StringComparison.OrdinalIgnoreCase),
                            p[2].Equals("True", StringComparison.OrdinalIgnoreCase));
            // Only protocols that were True are named, so enable on revert turns back on exactly
            // what disable turned off.
            var args = (v4 ? " -IPv4" : "") + (v6 ? " -IPv6" : "");
            // Adapters that no longer exist under the saved name are skipped instead of stopping the script.
            return "if (@(Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq " + CommandContext.Q(p[0]) + " }).Count) { " +
                   (enable ? "Enable" : "Disable") + "-NetAdapterLso -Name " + CommandContext.Q(p[0]) + args + " -ErrorAction Stop }";
        }));
    }

    /// <summary>
    /// On means no physical adapter reports LSO enabled; no adapters also counts as On.
    /// </summary>
    public override TweakStatus Status(CommandContext c) => On(c).Count == 0 ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var on = On(c);
        var lines = new List<string>();
        if (on.Count == 0)
        {
            lines.Add("já está certo: o Large Send Offload está desligado em todas as placas de rede.");
        }
        else
        {
            lines.Add("Vai ser desligado (placa  ›  IPv4  ›  IPv6):");
            lines.AddRange(on.Select(l => "      " + l.Replace("|", "  ›  ")));
        }
        lines.Add("Ao desligar o ajuste, o SuperPack liga de novo só o que ele desligou.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var lines = On(c);
        if (lines.Count == 0) return;
        // guarda o que ainda não foi guardado (o ajuste pode ser aplicado de novo)
        var done = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Union merges with earlier saves so a repeated apply keeps lines from before, skipping
        // exact duplicates.
        c.State.Set(Key, string.Join("\n", done.Union(lines)));
        var x = c.PsRun(Script(lines, enable: false));
        if (x.ExitCode != 0) r.Errors.Add("A placa de rede não deixou desligar: " + x.Output.Trim());
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var lines = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (lines.Count > 0)
        {
            var x = c.PsRun(Script(lines, enable: true));
            // The key is kept on failure so a later revert can try again.
            if (x.ExitCode != 0) { r.Errors.Add("A placa de rede não deixou ligar: " + x.Output.Trim()); return; }
        }
        c.State.Remove(Key);
    }
}
