namespace ObvoTor.SuperPack.Core.Licensing;

/// <summary>The licence or account server could not be reached.</summary>
public sealed class LicenseNetworkException : Exception
{
    /// <summary>
    /// Wraps transport failures so callers can tell "server unreachable" apart from a refusal by
    /// the server.
    /// </summary>
    public LicenseNetworkException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
