/*
 * Sets the interrupt steering value of the active power plan to Locked, both plugged in (AC) and
 * on battery (DC), by running powercfg. It then reads the value back to confirm the change.
 * ActiveGuid finds the active plan's guid, and Read takes the AC and DC indexes from a /qh query;
 * Status, Describe and Apply all go through these two helpers. Apply saves the old AC|DC pair
 * under a key that holds the plan guid, then writes. Revert goes through every saved key, writes
 * the pair back to its plan and removes the key.
 */
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Muda o jeito que o Windows espalha as interrupções das placas pelos
/// núcleos.
///
/// A escolha fica no plano de energia, que é uma rede de caixinhas com
/// nome de guid. Este é dos raros tweaks que vivem fora do Registro: mexe
/// no plano que estiver ativo, só dele.
/// </summary>
public sealed class InterruptSteeringTweak : CommandTweak
{
    public const string SubGroup = "48672f38-7a9a-4bb2-8bf8-3d85be19de4e";
    public const string Setting  = "2bfc24f9-5ea2-4801-8213-3dbae01aa39d";
    /// <summary>
    /// This value is written to both AC and DC. Status reports On only when both equal it, and
    /// Partial when just one does.
    /// </summary>
    public const int Locked = 4;

    /// <summary>
    /// State keys are Prefix plus the lowercase plan guid. CanRevert and Revert find them by this
    /// prefix.
    /// </summary>
    private const string Prefix = "isteer.";

    /// <summary>
    /// The match is not anchored, so ActiveGuid takes the first guid-shaped text anywhere in the
    /// output.
    /// </summary>
    private static readonly Regex Guid = new(
        @"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}",
        RegexOptions.Compiled);
    private static readonly Regex Hex = new(@"0x[0-9a-fA-F]+", RegexOptions.Compiled);

    /// <summary>
    /// The array is indexed by the setting value, so it has labels for 0 to 6. Name falls back to
    /// the plain number for any other value.
    /// </summary>
    private static string[] Names =
    [
        "Padrão", "Qualquer processador", "Qualquer processador com estacionamento anulado em atraso",
        "Qualquer processador com estacionamento anulado", "Bloquear Roteamento de Interrupção",
        "Processador 0", "Processador 1"
    ];

    private static string? ActiveGuid(CommandContext c)
    {
        var m = Guid.Match(c.Runner.Run("powercfg.exe", "/getactivescheme").Output);
        // The guid is lowercased so it compares equal in Write and in stored keys, whatever case
        // powercfg prints.
        return m.Success ? m.Value.ToLowerInvariant() : null;
    }

    private static (int Ac, int Dc)? Read(CommandContext c, string plan)
    {
        var r = c.Runner.Run("powercfg.exe", $"/qh {plan} {SubGroup} {Setting}");
        if (r.ExitCode != 0) return null;
        // The text after "0x" is parsed as base 16. Only the last two matches are used, as AC then
        // DC. With output ending in 0x00000000 and 0x00000004, AC is 0 and DC is 4. Fewer than two
        // matches give null.
        var values = Hex.Matches(r.Output).Select(m => Convert.ToInt32(m.Value[2..], 16)).ToList();
        return values.Count < 2 ? null : (values[^2], values[^1]);
    }

    /// <summary>
    /// For example, Name(4) returns Names[4], and Name(9) returns "9".
    /// </summary>
    private static string Name(int v) => v >= 0 && v < Names.Length ? Names[v] : v.ToString();

    public override string? Unavailable(CommandContext c)
    {
        var p = ActiveGuid(c);
        // The tweak is available only when an active plan is found and the setting can be read
        // from it.
        return p != null && Read(c, p) != null
            ? null
            : "Este Windows não tem a opção de direcionamento de interrupções no plano de energia.";
    }

    public override TweakStatus Status(CommandContext c)
    {
        var p = ActiveGuid(c);
        var v = p == null ? null : Read(c, p);
        // An unreadable setting counts as Off. For example, AC 4 and DC 0 gives Partial.
        return v == null
            ? TweakStatus.Off
            : v.Value.Ac == Locked && v.Value.Dc == Locked ? TweakStatus.On
            : v.Value.Ac == Locked || v.Value.Dc == Locked ? TweakStatus.Partial
            : TweakStatus.Off;
    }

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var p = ActiveGuid(c); var v = p == null ? null : Read(c, p);
        return
        [
            $"Plano de energia ativo: {p ?? "desconhecido"}",
            "Modo de Interrupção de Direcionamento (na tomada):  " +
                (v == null ? "não consegui ler" :
                 v.Value.Ac == Locked ? $"já está certo: {Name(Locked)}" : $"agora: {Name(v.Value.Ac)}   →   fica: {Name(Locked)}"),
            "Modo de Interrupção de Direcionamento (na bateria):  " +
                (v == null ? "não consegui ler" :
                 v.Value.Dc == Locked ? $"já está certo: {Name(Locked)}" : $"agora: {Name(v.Value.Dc)}   →   fica: {Name(Locked)}"),
            "Vale só para o plano de energia ativo agora. Ao desligar, o SuperPack devolve o valor de antes nesse plano."
        ];
    }

    public override bool CanRevert(CommandContext c) => c.State.WithPrefix(Prefix).Count > 0;

    private static void Write(CommandContext c, string plan, int ac, int dc)
    {
        // The exit codes of these runs are not checked. Apply confirms the result by reading it
        // back.
        c.Runner.Run("powercfg.exe", $"-setacvalueindex {plan} {SubGroup} {Setting} {ac}");
        c.Runner.Run("powercfg.exe", $"-setdcvalueindex {plan} {SubGroup} {Setting} {dc}");
        // The plan is re-activated only if it is still the active one, so the new indexes are
        // applied to the running plan. An inactive plan only keeps the stored values.
        if (ActiveGuid(c) == plan) c.Runner.Run("powercfg.exe", $"/setactive {plan}");
    }

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var plan = ActiveGuid(c); var v = plan == null ? null : Read(c, plan);
        if (plan == null || v == null) { r.Errors.Add(Unavailable(c) ?? "Não consegui ler o plano de energia."); return; }
        // The old pair is stored as "AC|DC", for example "0|0", before anything is written.
        c.State.Remember(Prefix + plan, $"{v.Value.Ac}|{v.Value.Dc}");
        Write(c, plan, Locked, Locked);
        var check = Read(c, plan);
        if (check == null || check.Value.Ac != Locked || check.Value.Dc != Locked)
            r.Errors.Add("O Windows não aceitou a mudança no plano de energia.");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        // Every saved plan is restored, including plans that are no longer active. The text after
        // the prefix is the plan guid.
        foreach (var (key, value) in c.State.WithPrefix(Prefix))
        {
            // parts[0] holds the AC value and parts[1] holds the DC value, in the order Apply
            // stored them.
            var parts = value.Split('|');
            Write(c, key[Prefix.Length..], int.Parse(parts[0]), int.Parse(parts[1]));
            c.State.Remove(key);
        }
    }
}
