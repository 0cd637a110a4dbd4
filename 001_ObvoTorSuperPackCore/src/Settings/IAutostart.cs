namespace ObvoTor.SuperPack.Core.Settings;

/// <summary>
/// The Windows start-on-login entry.
/// </summary>
public interface IAutostart
{
    /// <summary>
    /// Reports whether the start-on-login entry exists now.
    /// </summary>
    bool IsEnabled();
    /// Registers start-on-login. Returns false (with error) on failure.
    bool Enable(out string error);
    /// <summary>
    /// Same contract as Enable: false with the error text on failure.
    /// </summary>
    bool Disable(out string error);
}
