namespace ObvoTor.SuperPack.Core.Benchmark;

public enum FpsFailure
{
  Other,
  /// <summary>
  /// Distinguishes one failure cause from the general case. Other is the default when none is
  /// given.
  /// </summary>
  ChainDead,
  None,
}

public sealed class FpsCaptureException : Exception
{
  public FpsFailure Kind { get; }
  public FpsCaptureException(string message, FpsFailure kind = FpsFailure.Other) : base(message) { Kind = kind; }
}

/// <summary>
/// Where frame times come from while a game is being watched: calls
/// onFrame with the frame's time in seconds and its length in ms.
/// </summary>
public interface IFrameStream
{
  Task RunAsync(string processName, Action<double, double> onFrame, CancellationToken ct);
}
