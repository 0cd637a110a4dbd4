/*
 * Evaluates, applies and reverts the catalog's tweaks for one GameEntry, and shares one
 * TweakContext (registry, CPU priority, backup store, mouse callback) across every tweak call.
 * Apply walks the preset that ForType gives for the game's type and records each Id in
 * AppliedTweaks. Revert walks that recorded list instead, so it undoes what was recorded even if
 * the game's type has changed since. A failure in one tweak is added to the TweakResult and the
 * loop carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Changed counts the tweaks actually applied or reverted, and Errors holds one "Title: message"
/// line for each tweak that threw.
/// </summary>
public sealed class TweakResult
{
    public int Changed { get; set; }
    public List<string> Errors { get; } = [];
}

/// <summary>Avalia, aplica e reverte tweaks de jogo por jogo.</summary>
public sealed class GameTweakEngine
{
    private readonly TweakContext _ctx;

    public GameTweakEngine(IRegistryAccess? reg = null, ICpuPriority? cpu = null, BackupStore? backup = null,
        Action? afterMouseChange = null, bool liveMouse = true)
    {
        // With no callback given and liveMouse true, the callback reads the mouse values through
        // the injected registry, or a new RealRegistry if there is none, and pushes them live;
        // when liveMouse is false it stays null.
        _ctx = new TweakContext
        {
            Reg = reg ?? new RealRegistry(),
            Cpu = cpu ?? new RealCpuPriority(),
            Backup = backup ?? new BackupStore(null),
            AfterMouseChange = afterMouseChange ?? (liveMouse ? () => ApplyMouseNow(reg ?? new RealRegistry()) : null),
        };
    }

    public IReadOnlyList<(GameTweak tweak, TweakState state)> Evaluate(GameEntry game)
        => GameTweakCatalog.ForType(game.Type)
            .Select(t => (t, t.GetState(game, _ctx)))
            .ToList();

    public TweakState StateOf(string id, GameEntry game) => GameTweakCatalog.ById(id).GetState(game, _ctx);

    public void ApplyOne(string id, GameEntry game) => GameTweakCatalog.ById(id).Apply(game, _ctx);
    public void RevertOne(string id, GameEntry game) => GameTweakCatalog.ById(id).Revert(game, _ctx);

    public TweakResult Apply(GameEntry game)
    {
        var r = new TweakResult();
        foreach (var tweak in GameTweakCatalog.ForType(game.Type))
        {
            try
            {
                // Reaplicar o que já está Ativo sobrescreveria no backup o valor original do sistema -
                // e aí o Revert seguinte não voltaria ao começo.
                if (tweak.GetState(game, _ctx) != TweakState.Active)
                {
                    tweak.Apply(game, _ctx);
                    r.Changed++;
                }
                // The Id is recorded even when the tweak was already Active, so Revert later
                // treats it as this game's. If GetState or Apply throws, this line is skipped and
                // the Id is not recorded.
                if (!game.AppliedTweaks.Contains(tweak.Id)) game.AppliedTweaks.Add(tweak.Id);
            }
            catch (Exception e) { r.Errors.Add($"{tweak.Title}: {e.Message}"); }
        }
        return r;
    }

    public TweakResult Revert(GameEntry game, IEnumerable<GameEntry> library)
    {
        var r = new TweakResult();
        // ToList takes a snapshot because the loop removes Ids from the list it walks.
        foreach (var id in game.AppliedTweaks.ToList())
        {
            var tweak = GameTweakCatalog.ById(id);
            try
            {
                // A Global tweak that another game still has recorded is left in place: with two
                // games both holding "dvr", reverting the first one only drops its Id. PerGame
                // tweaks are always reverted.
                var stillNeeded = tweak.Scope == TweakScope.Global
                    && library.Any(o => o.Id != game.Id && o.AppliedTweaks.Contains(id));
                if (!stillNeeded) { tweak.Revert(game, _ctx); r.Changed++; }
                // This runs only after a successful check and revert, so on a throw the Id stays
                // recorded and a later Revert can try again.
                game.AppliedTweaks.Remove(id);
            }
            catch (Exception e) { r.Errors.Add($"{tweak.Title}: {e.Message}"); }
        }
        return r;
    }

    // Aplica na hora os valores de aceleração do mouse lidos do registro (SPI_SETMOUSE),
    // gravando-os e avisando os outros programas da mudança.
    internal static void ApplyMouseNow(IRegistryAccess reg)
    {
        // A missing or non-numeric value falls back to 6, 10 and 1 in turn, and the array keeps
        // the order threshold1, threshold2, speed.
        int Read(string name, int fallback)
            => int.TryParse(Convert.ToString(reg.Get(RegHive.CurrentUser, @"Control Panel\Mouse", name)), out var v) ? v : fallback;

        // Any exception, including a failed P/Invoke, is swallowed, so the live update never
        // throws to the caller that changed the mouse settings.
        try
        {
            var values = new[]
            {
                Read("MouseThreshold1", 6), Read("MouseThreshold2", 10), Read("MouseSpeed", 1),
            };
            _ = SystemParametersInfo(0x0004, 0, values, 0x0001 | 0x0002);
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int[] pvParam, uint fWinIni);
}
