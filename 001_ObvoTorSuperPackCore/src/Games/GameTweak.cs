/*
 * Defines game tweaks that report whether they are in effect, apply themselves and undo themselves
 * through a shared TweakContext. The registry variant gets its settings from a per-game function,
 * backs up each current value before writing, and on revert restores or deletes only values that
 * have a backup. The CPU-priority variant hands the game's executable path to ctx.Cpu and turns a
 * failure into an exception.
 */
using System.Security.Principal;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Um ajuste de jogo: diz o estado atual, aplica e desfaz.</summary>
public abstract class GameTweak
{
    public abstract TweakState GetState(GameEntry game, TweakContext ctx);
    public abstract void Apply(GameEntry game, TweakContext ctx);
    public abstract void Revert(GameEntry game, TweakContext ctx);

    public required string Id { get; init; }
    public required TweakGroup Group { get; init; }
    public required TweakScope Scope { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
}

/// <summary>Ajuste que mexe em registro: ou tudo o que ele pede bate, ou falta. Sem meio-termo.</summary>
public class RegistryTweak : GameTweak
{
    public required Func<GameEntry, IReadOnlyList<RegSetting>> Settings { get; init; }
    public bool TouchesMouse { get; init; }

    /// <summary>
    /// Ok only if every setting matches the live value; an empty list yields Ok.
    /// </summary>
    public override TweakState GetState(GameEntry game, TweakContext ctx) =>
        Settings(game).All(s => s.Matches(ctx.Reg.Get(s.Hive, s.Path, s.Name)))
            ? TweakState.Ok
            : TweakState.NeedsAdjust;

    public override void Apply(GameEntry game, TweakContext ctx)
    {
        foreach (var s in Settings(game))
        {
            // Saving the old value before each write is what lets Revert restore it.
            ctx.Backup.Remember(Id, s, ctx.Reg.Get(s.Hive, s.Path, s.Name));
            ctx.Reg.Set(s.Hive, s.Path, s.Name, s.Kind, s.Value);
        }
        // Runs once after all writes, and is skipped when no callback is set.
        if (TouchesMouse) ctx.AfterMouseChange?.Invoke();
    }

    public override void Revert(GameEntry game, TweakContext ctx)
    {
        // Settings runs again here, so it must return the same settings as during Apply for Recall
        // to find their backups.
        foreach (var s in Settings(game))
        {
            var b = ctx.Backup.Recall(Id, s);
            if (b is null) continue;       // sem backup, mexer seria chutar o que era do jogador
            // Only a saved DWord kind is restored as DWord; anything else is written as a string,
            // with null text written as empty.
            if (b.Existed) ctx.Reg.Set(s.Hive, s.Path, s.Name, b.Kind == nameof(RegKind.DWord) ? RegKind.DWord : RegKind.String,
                                  b.Kind == nameof(RegKind.DWord) ? (object)(uint)b.Number : (object?)b.Text ?? "");
            else ctx.Reg.Delete(s.Hive, s.Path, s.Name);
            // Dropping the backup makes a repeated Revert skip this setting.
            ctx.Backup.Forget(Id, s);
        }
        if (TouchesMouse) ctx.AfterMouseChange?.Invoke();
    }
}

/// <summary>Prioridade da CPU do jogo, sem backup (PermanentGamePriorityManager).</summary>
public sealed class CpuPriorityTweak : GameTweak
{
    public override TweakState GetState(GameEntry game, TweakContext ctx) =>
        ctx.Cpu.IsOn(game.ExePath) ? TweakState.Ok : TweakState.NeedsAdjust;

    public override void Apply(GameEntry game, TweakContext ctx)
    {
        // The failure message from ctx.Cpu becomes the exception text.
        if (!ctx.Cpu.Enable(game.ExePath, out var msg)) throw new InvalidOperationException(msg);
    }

    public override void Revert(GameEntry game, TweakContext ctx)
    {
        if (!ctx.Cpu.Disable(game.ExePath, out var msg)) throw new InvalidOperationException(msg);
    }
}
