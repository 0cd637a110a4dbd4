/*
 * Maps each tweak goal to its short Portuguese label and lists the goals offered, in display
 * order.
 */
namespace ObvoTor.SuperPack.Core.Tweaks;

public static class TweakGoals
{
    /// <summary>
    /// Any goal not listed here gets an empty label.
    /// </summary>
    public static string Tag(TweakGoal g) => g switch
    {
        TweakGoal.Fps => "FPS",
        TweakGoal.InputLag => "Input lag",
        TweakGoal.Network => "Rede",
        TweakGoal.Clean => "Limpeza",
        TweakGoal.Privacy => "Privacidade",
        _ => "",
    };

    public static readonly IReadOnlyList<TweakGoal> Offered = new[] { TweakGoal.Fps, TweakGoal.InputLag, TweakGoal.Network, TweakGoal.Clean, TweakGoal.Privacy };
}
