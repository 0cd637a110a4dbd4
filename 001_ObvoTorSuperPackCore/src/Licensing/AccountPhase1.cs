namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Account tiers.
/// </summary>
public enum AccountTier { Free, Paid, Technician }

/// <summary>
/// Expiry reminder levels.
/// </summary>
public enum ExpiryLevel { Unknown, Ok, Soon, Expired }

/// <summary>
/// Client side of the account protocol: six methods, one per endpoint.
/// </summary>
public interface IAccountClient
{
    /// Step 1 of sign-in: send a one-time code to the email.
    Task<AccountResponse> RequestCodeAsync(string email, CancellationToken ct = default);
    /// New account: email + password (+ marketing opt-in).
    Task<AccountResponse> SignUpAsync(string email, string password,
        bool marketing, CancellationToken ct = default);
    /// Returning user with a password.
    Task<AccountResponse> LoginAsync(string email, string password, string machineId,
        string appVersion, CancellationToken ct = default);
    /// Step 2: check the code and link this device.
    Task<AccountResponse> VerifyAsync(string email, string code, string machineId,
        string appVersion, CancellationToken ct = default);
    /// Token check.
    Task<AccountResponse> SessionAsync(string token, string machineId,
        string appVersion, CancellationToken ct = default);
    /// Logout; release=true also unlinks this device.
    Task<AccountResponse> SignOutAsync(string token, string machineId,
        bool release, CancellationToken ct = default);
}
