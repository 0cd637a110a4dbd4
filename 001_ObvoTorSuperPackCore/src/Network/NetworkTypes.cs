namespace ObvoTor.SuperPack.Core.Network;

// Returns the exit code and captured output, so tests can swap in a fake.
public delegate (int exitCode, string output) CommandRunner(string file, string arguments);

/// <summary>Where a level stands. Unknown while nothing has been measured.</summary>
public enum NetworkQualityLevel { Unknown, Excellent, Good, Regular, Bad }

/// <summary>
/// Which part of a check a progress report came from.
/// </summary>
public enum SpeedPhase { Starting, Info, Latency, Download, Upload, Done }
