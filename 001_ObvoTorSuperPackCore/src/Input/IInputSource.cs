namespace ObvoTor.SuperPack.Core.Input;

/// <summary>
/// Where Response Test reads the mouse and the gamepad from.
/// </summary>
public interface IInputSource
{
    /// <summary>
    /// Collects mouse samples for the given number of seconds, reporting progress as it goes and
    /// stopping on cancellation.
    /// </summary>
    Task<IReadOnlyList<double>> CaptureMouseAsync(int seconds, Action<int> progress, CancellationToken ct);
    /// <summary>
    /// Check this before CaptureGamepadAsync, which has nothing to read without a pad.
    /// </summary>
    bool GamepadConnected();
    /// <summary>
    /// Same contract as the mouse capture, fed from the gamepad.
    /// </summary>
    Task<IReadOnlyList<double>> CaptureGamepadAsync(int seconds, Action<int> progress, CancellationToken ct);
}
