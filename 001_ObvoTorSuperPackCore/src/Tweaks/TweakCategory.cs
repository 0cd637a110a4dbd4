namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Ids are never reused or renumbered once shipped.
/// </summary>
public enum TweakCategory
{
    /// <summary>
    /// Explicit ids are stored, so new categories go at the end.
    /// </summary>
    Performance = 0,
    Games = 1,
    Privacy = 2,
    Visual = 3,
    System = 4,
    Comfort = 5,
    Network = 6,
    // Os nomes que os cartões usam.
    Gaming = Games, Interface = Visual,
}

/// <summary>
/// What restart a change needs.
/// </summary>
public enum RebootNeed { None, Explorer, Pc, Required = Pc }

/// <summary>
/// How risky a change is.
/// </summary>
public enum TweakRisk { Safe, Caution, Danger, Seguro = Safe, Cuidado = Caution, AltoRisco = Danger }

/// <summary>
/// The user's intent. Flags so one finding can serve several aims; new aims
/// get the next bit, never reordered.
/// </summary>
[Flags]
public enum TweakGoal
{
    /// <summary>
    /// Bit values are persisted; All must be extended whenever a goal is added.
    /// </summary>
    None = 0,
    Fps = 1 << 0,
    InputLag = 1 << 1,
    Network = 1 << 2,
    Clean = 1 << 3,
    Privacy = 1 << 4,
    All = Fps | InputLag | Network | Clean | Privacy,
}

/// <summary>
/// The service levels. The enum order is the ladder.
/// </summary>
public enum ServiceLevel
{
    /// <summary>
    /// Comparisons rely on this order, so Essential must stay the highest value.
    /// </summary>
    Safe = 0,
    Warning = 1,
    Careful = 2,
    Essential = 3,
    // Os nomes que a tela de serviços usa.
    Seguro = Safe, Atencao = Warning, Cuidado = Careful,
}
