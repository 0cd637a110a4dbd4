/*
 * Result types for the game profile code. GameOptionsResult reports whether a profile was found
 * and the state of each option. GamePowerResult reports the outcome of one change. NvOption
 * describes one option by id, text, setting number and value.
 */
namespace ObvoTor.SuperPack.Core.Games;

public sealed class GameOptionsResult
{
    public bool Available { get; init; }
    public string Message { get; init; } = "";
    public string ProfileName { get; init; } = "";
    // Every NVIDIA toggle found on the profile, keyed by its NvOption.Id
    public Dictionary<string, GamePowerStatus> States { get; init; } = new();
}

public sealed record NvOption(string Id, string Title, string Description, uint Setting, uint Value);

public sealed class GamePowerResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public GamePowerStatus Status { get; init; }
    public string ProfileName { get; init; } = "";
}
