namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// The license states. NeedsInternet is the only client-side state.
/// </summary>
public enum LicenseState
{
    /// <summary>
    /// Values 0 to 5 are the server's states; renumbering them breaks decoding of its replies.
    /// </summary>
    NotActivated = 0,
    Valid = 1,
    GraceOffline = 2,
    Expired = 3,
    MachineMismatch = 4,
    Invalid = 5,
    /// <summary>
    /// Set only by the client, never sent by the server; it means the check needs a connection
    /// first.
    /// </summary>
    NeedsInternet = 6,
}

/// <summary>
/// Client side of the activate/validate protocol. Three methods, one per
/// server action.
/// </summary>
public interface ILicenseClient
{
    /// Binds a key to this machine.
    Task<LicenseServerResponse> ActivateAsync(string key, string machineId,
        string appVersion, CancellationToken ct = default);
    /// Returning launch: machine check + key state + access token, one request.
    Task<LicenseServerResponse> ValidateAsync(string key, string machineId,
        string token, string appVersion, CancellationToken ct = default);
    /// Unlinks this computer.
    Task<bool> DeactivateAsync(string key, string machineId,
        CancellationToken ct = default);
}
