namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>
/// Account tiers.
/// </summary>
public enum AccountTier { Free, Paid, Technician }

/// <summary>
/// Expiry reminder levels.
/// </summary>
public enum ExpiryLevel { Unknown, Ok, Soon, Expired }
