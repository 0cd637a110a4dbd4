namespace ObvoTor.SuperPack.Core.Restore;

/// <summary>
/// The seam under Restore Points.
/// </summary>
public interface IRestoreBackend
{
    /// <summary>
    /// Returns the existing restore points; CreateAsync and RestoreAsync take and return their
    /// sequence numbers.
    /// </summary>
    Task<IReadOnlyList<RestorePoint>> ListAsync();
    Task EnableProtectionAsync();
    Task<int> CreateAsync(string description);
    Task<int> RestoreAsync(int sequenceNumber);
    /// <summary>
    /// Restarts the PC at once, so it must be the last step after a restore is queued.
    /// </summary>
    void RestartNow();
}
