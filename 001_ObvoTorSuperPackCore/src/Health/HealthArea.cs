namespace ObvoTor.SuperPack.Core.Health;

/// The five health areas, ordered for display. Values are the persisted ids;
/// never reuse or renumber.
public enum HealthArea
{
    /// <summary>
    /// Explicit values are the stored ids, so inserting a new area in the middle would shift every
    /// stored grade.
    /// </summary>
    Optimizations = 0,
    Storage = 1,
    Stability = 2,
    Startup = 3,
    Temperature = 4,
}
