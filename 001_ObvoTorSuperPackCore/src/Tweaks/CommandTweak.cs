namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Um ajuste que RODA algo (bcdedit, powercfg, PowerShell...) em vez de só gravar chaves, e guarda
/// no estado o que precisa para desfazer.
/// </summary>
public abstract class CommandTweak
{
    /// <summary>Por que não dá para usar neste PC, ou null.</summary>
    public virtual string? Unavailable(CommandContext c) => null;
    public abstract TweakStatus Status(CommandContext c);
    public abstract IReadOnlyList<string> Describe(CommandContext c);
    public abstract bool CanRevert(CommandContext c);
    public abstract void Apply(CommandContext c, TweakRunResult r);
    public abstract void Revert(CommandContext c, TweakRunResult r);
}
