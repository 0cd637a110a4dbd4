namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// What the free build MAY do. This mirrors the membership's <c>limits</c> on
/// purpose: the server tells us the cap, and the client keeps a copy so the app
/// still behaves sensibly before and without the network.
/// </summary>
public static class FreePlan
{
    /// <summary>At most five tweaks, and only these.</summary>
    public static readonly IReadOnlySet<string> TweakIds = new HashSet<string>
    {
        "dvr", "gamemode", "game-bar-button", "background-apps", "menu-delay",
    };

    /// <summary>The boost tasks the free build may run.</summary>
    public static readonly IReadOnlySet<string> BoostTaskIds = new HashSet<string>
    {
        "junk", "thumbs", "logs", "recent", "fonts",
    };
}
