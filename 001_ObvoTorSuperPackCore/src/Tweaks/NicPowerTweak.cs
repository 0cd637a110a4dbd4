using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Desliga os economizadores e o "espera juntar pacote" da placa de rede.
///
/// <para>
/// Além da moderação de interrupção, ele atrasa um pouco cada pacote para
/// juntar vários e chamar o Windows uma vez só. Isso economiza energia e
/// dá ping de criança. O EEE e o Green Ethernet são a mesma coisa com
/// outro nome: a placa dorme de vez em quando, e quem manda pacote num
/// instante errado espera ela acordar.
/// </para>
/// <para>
/// A gente procura pelo nome da opção dentro do driver, e não pela palavra
/// que aparece na tela: a palavra muda de um driver para o outro e muda de
/// país.
/// </para>
/// </summary>
public sealed class NicPowerTweak : CommandTweak
{
    /// <summary>
    /// State holds one "adapter|keyword|values" line per changed property, separated by newlines.
    /// </summary>
    private const string Key = "nic.adv";
    /// <summary>As palavras-chave, todo driver usa essas.</summary>
    public static readonly string[] Keywords =
    [
        "*InterruptModeration", "*EEE", "EnableGreenEthernet", "GreenEthernet", "AdvancedEEE",
        "PowerSavingMode", "ULPMode"
    ];

    /// <summary>Mostra Placa|palavra|valores atuais, só das que estão ligadas.</summary>
    private static string Query() =>
        "function E($s){[regex]::Replace([string]$s,'[^\\x20-\\x7E]|\\\\',{param($m)'\\u{0:x4}' -f [int][char]$m.Value})}; " +
        "foreach ($a in Get-NetAdapter -Physical -ErrorAction SilentlyContinue) { " +
        "foreach ($k in @(" + string.Join(",", Keywords.Select(CommandContext.Q)) + ")) { " +
        "$p = Get-NetAdapterAdvancedProperty -Name $a.Name -RegistryKeyword $k -ErrorAction SilentlyContinue; " +
        "if ($p -and $p.RegistryValue -and ($p.RegistryValue | Where-Object { $_ -ne '0' })) { " +
        "(E $a.Name) + '|' + $k + '|' + ($p.RegistryValue -join ',') } } }";

    private static List<string> On(CommandContext c) =>
        CommandContext.Unesc(c.Ps(Query()))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.Count(ch => ch == '|') == 2).ToList();

    /// <summary>
    /// Off writes "0"; restore writes the first of the saved comma-joined values, e.g. "1,0" gives
    /// "1".
    /// </summary>
    private static string Set(IEnumerable<string> lines, bool restore) =>
        string.Join("; ", lines.Select(l =>
        {
            var a = l.Split('|');
            // Adapters that no longer exist under the saved name are skipped instead of stopping the script.
            return "if (@(Get-NetAdapter -ErrorAction SilentlyContinue | Where-Object { $_.Name -eq " + CommandContext.Q(a[0]) + " }).Count) { " +
                   "Set-NetAdapterAdvancedProperty -Name " + CommandContext.Q(a[0]) +
                   " -RegistryKeyword " + CommandContext.Q(a[1]) +
                   " -RegistryValue " + CommandContext.Q(restore ? a[2].Split(',')[0] : "0") + " -ErrorAction Stop }";
        }));

    /// <summary>
    /// On means no listed keyword has a non-zero value on any physical adapter; no adapters or
    /// keywords also counts as On.
    /// </summary>
    public override TweakStatus Status(CommandContext c) => On(c).Count == 0 ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var on = On(c);
        var lines = new List<string>();
        if (on.Count == 0)
        {
            lines.Add("já está certo: a moderação de interrupção e a economia de energia (EEE, Ethernet Verde) estão desligadas nas placas de rede.");
        }
        else
        {
            lines.Add("Vão ser desligados (placa  ›  recurso  ›  valor de agora):");
            lines.AddRange(on.Select(x => "      " + x.Replace("|", "  ›  ")));
        }
        lines.Add("As palavras-chave são as padronizadas do driver (não dependem do idioma). Ao desligar o ajuste, o SuperPack devolve só o que ele mudou. A placa de rede pode ficar sem conexão por alguns segundos.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var lines = On(c);
        if (lines.Count == 0) return;
        // guarda o que ainda não foi guardado (o ajuste pode ser aplicado de novo)
        var done = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        c.State.Set(Key, string.Join("\n", done.Union(lines)));
        // Only currently on lines are sent, not the merged list, so properties already at 0 are
        // not written again.
        var x = c.PsRun(Set(lines, restore: false));
        if (x.ExitCode != 0) r.Errors.Add("O driver da placa de rede não deixou mudar: " + x.Output.Trim());
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var lines = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (lines.Count > 0)
        {
            // Restore uses every saved line, including ones from earlier applies.
            var x = c.PsRun(Set(lines, restore: true));
            // The key is kept on failure so revert can be retried; on success the whole state is
            // cleared.
            if (x.ExitCode != 0) { r.Errors.Add("O driver da placa de rede não deixou devolver: " + x.Output.Trim()); return; }
        }
        c.State.Remove(Key);
    }
}
