/*
 * Switches the active power scheme to a plan with a fixed GUID. When powercfg does not list that
 * plan yet, it is imported from the template under that GUID. The scheme that was active before is
 * stored, and Revert reactivates it and forgets it once powercfg succeeds.
 */
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Cria o plano de energia SOLRITRA Ultra Low Latency a partir do modelo SOLRITRA.pow dos arquivos
/// preparados (powercfg /import, com um GUID fixo para reconhecer o plano depois) e o ativa. Nenhum
/// plano é apagado; ao desligar, volta o plano que estava ativo antes.
/// </summary>
public sealed class PowerPlanTweak : CommandTweak
{
    public const string PlanGuid = "5a1e7c3d-50c1-4a70-9d1e-000000000001";
    private const string Template = "SOLRITRA.pow";
    private const string Prior = "powerplan.prior";

    /// <summary>
    /// Takes the first GUID in the powercfg output. Active lowercases it so it compares equal to
    /// the lowercase PlanGuid.
    /// </summary>
    private static readonly Regex Guid = new(@"[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}", RegexOptions.Compiled);

    private static string? Active(CommandContext c)
    {
        var m = Guid.Match(c.Runner.Run("powercfg.exe", "/getactivescheme").Output);
        return m.Success ? m.Value.ToLowerInvariant() : null;
    }

    private static bool Exists(CommandContext c)
        => c.Runner.Run("powercfg.exe", "/list").Output.IndexOf(PlanGuid, StringComparison.OrdinalIgnoreCase) >= 0;

    public override string? Unavailable(CommandContext c)
    {
        if (Active(c) == null) return "Não consegui ler o plano de energia ativo (powercfg).";
        // Once the active scheme can be read, the tweak is usable if the plan already exists or
        // the template is there to import it.
        return Exists(c) || c.PayloadFile(Template) != null ? null
            : "Falta o modelo do plano de energia: os arquivos do SuperPack ainda não foram preparados neste PC.";
    }

    public override TweakStatus Status(CommandContext c) => Active(c) == PlanGuid ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var now = Active(c);
        return new[]
        {
            "Plano de energia ativo\n      " + (now == PlanGuid ? "já está certo: SOLRITRA Ultra Low Latency"
                : "agora: " + (now ?? "não consegui ler") + "   →   fica: SOLRITRA Ultra Low Latency"),
            "O plano é criado a partir do modelo que vem com o SuperPack e ativado. Ao desligar o ajuste, volta o plano que estava ativo antes.",
        };
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Prior);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var now = Active(c);
        if (now == null) { r.Errors.Add("Não consegui ler o plano de energia ativo."); return; }
        if (now == PlanGuid) return;
        if (!Exists(c))
        {
            var file = c.PayloadFile(Template);
            if (file == null) { r.Errors.Add(Unavailable(c) ?? "Falta o modelo do plano de energia."); return; }
            // The import assigns the fixed GUID, which is how Exists and Status recognise the plan
            // later.
            var imp = c.Runner.Run("powercfg.exe", $"/import \"{file}\" {PlanGuid}");
            if (imp.ExitCode != 0) { r.Errors.Add("O Windows não aceitou o plano de energia: " + imp.Output.Trim()); return; }
        }
        // Stored only after a successful import. Remember keeps the first value, so applying again
        // cannot replace the original scheme.
        c.State.Remember(Prior, now);
        c.Runner.Run("powercfg.exe", "/setactive " + PlanGuid);
        // Success is judged by reading the active scheme again, not by the exit code of
        // /setactive.
        if (Active(c) != PlanGuid) r.Errors.Add("O Windows não ativou o plano de energia.");
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var prior = c.State.Get(Prior);
        if (prior == null) return;
        var run = c.Runner.Run("powercfg.exe", "/setactive " + prior);
        // On failure the prior scheme stays stored, so Revert can be tried again.
        if (run.ExitCode != 0) { r.Errors.Add("O Windows não deixou voltar o plano de antes: " + run.Output.Trim()); return; }
        c.State.Remove(Prior);
    }
}
